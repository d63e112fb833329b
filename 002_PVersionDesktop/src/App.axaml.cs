/*
 * Starts the desktop UI. When the framework is ready it logs UI-thread exceptions, reads the
 * command line through Launch, can show a splash screen, and then has Start build the settings,
 * clients, view model and main window. Start makes tray clicks, notification clicks, reopen
 * activation and the single-instance bell all bring the window back on the UI thread. It also
 * starts the bridge and a background add-on update. The window and view model are kept in fields
 * so the tray handlers can reach them, and those handlers do nothing until Start has run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using PVersion.Desktop.Views;

namespace PVersion.Desktop;

public class App : Application
{
    /// <summary>
    /// Null until Start runs, which is why every tray handler uses null-conditional calls.
    /// </summary>
    private MainWindow? _window;
    private MainViewModel? _vm;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    // Uygulama açılırken çalıştırılacak.
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                AppLog.Write("arayüzde yakalanmayan hata (uygulama açık kaldı): "
                             + e.Exception?.ToString());
                // Marking the exception handled keeps the app running. The error is only written
                // to the log.
                e.Handled = true;
            };
            // Closing the last window does not end the process. The app stays in the tray until
            // Shutdown is called.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // alreadyRunning is false because Main reaches the UI only when it created the
            // single-instance mutex. The splash is shown exactly when the window is, that is
            // without --tray or with --updated.
            var launch = Launch.From(desktop.Args ?? [], alreadyRunning: false);

            SplashWindow? splash = null;
            if (launch.Splash)
            {
                splash = new SplashWindow();
                splash.Show();
            }

            // With a splash, the 60 ms delay lets the splash render before Start does its
            // synchronous setup on the UI thread.
            if (splash is null) Start(desktop, launch, null);
            else DispatcherTimer.RunOnce(() => Start(desktop, launch, splash),
                                         TimeSpan.FromMilliseconds(60));
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void Start(IClassicDesktopStyleApplicationLifetime desktop, Launch launch,
                       SplashWindow? splash)
    {
        var settings = AppSettings.Load();
        var api = new ConsoleClient(settings);
        var p4 = new P4Service(settings);
        var vm = new MainViewModel(settings, api, p4, new Updater(api, settings));
        // Work is posted to the UI thread. "update" and "send" also run the matching command, and
        // any other action only records that the notification was clicked.
        Notifier.Listen(action => Dispatcher.UIThread.Post(() =>
        {
            _window?.ShowFromTray();
            vm.Note(action switch
            {
                "update" => L.T("Bildirimden: Şimdi güncelle."),
                "send" => L.T("Bildirimden: Şimdi gönder."),
                _ => L.T("Bildirime tıklandı."),
            });
            if (action == "update") vm.ApplyUpdateCommand.Execute(null);
            if (action == "send") vm.SendCommand.Execute(null);
        }));
        var window = new MainWindow { DataContext = vm };
        _window = window;
        _vm = vm;
        // AllowClose comes before Shutdown so the window lets itself close during shutdown.
        // ShutdownRequested does the same for shutdowns started elsewhere.
        vm.ExitRequested += () => Dispatcher.UIThread.Post(() =>
        {
            window.AllowClose();
            desktop.Shutdown();
        });
        desktop.ShutdownRequested += (_, _) => window.AllowClose();

        // Only the two counts change the tooltip. For example, OfflineCount 2 and BehindCount 0
        // give "PVersion" plus the unsent-files suffix for 2. Only the first tray icon is updated,
        // and nothing happens if there is none.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(MainViewModel.OfflineCount)
                                      or nameof(MainViewModel.BehindCount))) return;
            var tip = "PVersion";
            if (vm.OfflineCount > 0) tip += L.T(" · gönderilmemiş {0} dosya", vm.OfflineCount);
            if (vm.BehindCount > 0) tip += L.T(" · sunucuda {0} yeni", vm.BehindCount);
            if (TrayIcon.GetIcons(this) is { Count: > 0 } icons) icons[0].ToolTipText = tip;
        };
        window.Hidden += () =>
        {
            if (vm.OfflineCount > 0) Notifier.UnsentWork(vm.OfflineCount);
        };
        if (OperatingSystem.IsWindows())
            Microsoft.Win32.SystemEvents.SessionEnding += (_, _) =>
            {
                if (vm.OfflineCount > 0) Notifier.UnsentWork(vm.OfflineCount);
            };

        // Reopen activation, such as a dock icon click, brings the hidden window back.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
            lifetime.Activated += (_, e) =>
            {
                if (e.Kind == ActivationKind.Reopen) Dispatcher.UIThread.Post(window.ShowFromTray);
            };
        vm.FocusRequested += () => window.BringToFront();

        // If the bridge fails to start, this is only logged and the app runs without it. A bridge
        // that did start is disposed on exit.
        try
        {
            var bridge = Bridge.Start(new MainViewModel.BridgeHost(vm));
            desktop.Exit += (_, _) => bridge.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Write("Unreal köprüsü açılamadı: " + ex.Message);
        }

        // Runs off the UI thread, and any failure is logged rather than thrown.
        _ = Task.Run(() =>
        {
            try { BlenderAddon.UpdateInstalled(); }
            catch (Exception ex) { AppLog.Write("Blender eklentisi güncellenemedi: " + ex.Message); }
        });

        if (launch.Updated) vm.ShowUpdated(Updater.CurrentText);

        // With a splash, the window appears after vm.Ready completes. Without one, it is brought
        // forward only when the launch asked to show it.
        if (splash is not null) _ = RevealAfterSplash(window, splash, vm.Ready);
        else if (launch.ShowWindow) window.BringToFront();

        // Bell is null off Windows. The thread waits forever on the auto-reset event that a second
        // instance sets, and it is a background thread so it does not keep the process alive.
        var bell = Program.Bell;
        if (bell is not null)
            new Thread(() =>
            {
                while (true)
                {
                    bell.WaitOne();
                    Dispatcher.UIThread.Post(() => window.ShowFromTray());
                }
            }) { IsBackground = true, Name = "single-instance" }.Start();
    }

    // Açılış ekranını kapatmadan önce pencereyi gösterir.
    private static async Task RevealAfterSplash(MainWindow window, SplashWindow splash, Task ready)
    {
        // A splash failure is only logged. The window is shown and the splash closed either way.
        try
        {
            await splash.WaitAndFadeAsync(ready);
        }
        catch (Exception ex) { AppLog.Write("açılış ekranı: " + ex.Message); }
        window.BringToFront();
        splash.Close();
    }

    // Panel simgesinden: pencereyi getirir
    private void TrayClicked(object? sender, EventArgs e) => _window?.ShowFromTray();
    /// <summary>
    /// Tray menu item: shows the window, then runs the send command.
    /// </summary>
    private void TraySend(object? sender, EventArgs e)
    {
        _window?.ShowFromTray();
        _vm?.SendCommand.Execute(null);
    }
    private void TrayOpen(object? sender, EventArgs e)
    {
        _window?.ShowFromTray();
        _vm?.OpenCommand.Execute(null);
    }

    // Kapatınca: uygulama tamamen kapanır
    private void TrayExit(object? sender, EventArgs e)
    {
        // The app shuts down only under the classic desktop lifetime, and the window is allowed to
        // close first.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            _window?.AllowClose();
            d.Shutdown();
        }
    }
}
