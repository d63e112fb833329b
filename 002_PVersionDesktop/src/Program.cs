/*
 * Entry point. It installs process-wide exception logging and picks the UI language, then either
 * runs one console command and returns or starts the single-instance desktop app. Console modes
 * are matched in order by the exact shape of the arguments, and their async service calls are
 * blocked on with GetAwaiter().GetResult(). A named mutex decides which instance is first. A later
 * instance sets Bell so the running one shows its window, then exits. The mutex lives in a static
 * field and is kept referenced until the UI loop ends.
 */
using Avalonia;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop;

internal static class Program
{
    /// Çalışan örneği uyandırmak için çalan zil.
    public static EventWaitHandle? Bell { get; } = OperatingSystem.IsWindows()
        ? new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PVersion.Desktop.Show")
        : null;

    /// <summary>
    /// The UI thread runs in a single-threaded apartment, which Windows COM-based features such as
    /// the clipboard and drag-drop require.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Unhandled exceptions are only logged here, with a note when the process is terminating.
        // Termination is not prevented.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Write("yakalanmayan hata" + (e.IsTerminating ? " (uygulama kapanıyor)" : "") + ": "
                         + e.ExceptionObject);
        // SetObserved marks faults in unawaited tasks, such as the discarded Task.Run calls, as
        // observed after logging them.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Write("gözlenmeyen görev hatası: " + e.Exception);
            e.SetObserved();
        };

        // The language is set before any mode runs, so console output passed through L.T is
        // localized as well.
        L.Lang = L.Pick(AppSettings.Load().Language, System.Globalization.CultureInfo.CurrentUICulture);

        // List patterns need an exact argument count. Here that is four, and any extra argument
        // makes this mode fall through to the later checks.
        if (args is [ "--p4v-config", var port, var user, var ws ])
        {
            Console.WriteLine(new P4Service(AppSettings.Load()).ConfigureP4V(new ProjectSetting
            {
                Port = port, User = user, Workspace = ws,
            }));
            return;
        }

        if (args is [ "--ask", var question ])
        {
            var guide = new Guide(new ConsoleClient(AppSettings.Load()));
            // Asks for at most three matches. The score is printed with two decimals, so 0.8734
            // shows as 0.87. When there are hits, an empty line comes first.
            var hits = guide.Match(question, 3);
            Console.WriteLine(hits.Count == 0 ? "(eşleşme yok)" : "");
            foreach (var h in hits)
                Console.WriteLine($"{h.Score:0.00}  {h.Entry.Title}  [{h.Entry.Action ?? "-"}: {guide.LabelFor(h.Entry)}]");
            return;
        }

        // elle: PVersion.Desktop --try <proje-kimliği> engine|writable|shelve|shelves|unshelve <sayı>|history <dosya>|restore <dosya> <sayı>|tidy|dropadds|reset
        //      fixnames  — gönderilemeyecek adları onarır
        if (args.Length >= 3 && args[0] == "--try")
        {
            var s = AppSettings.Load();
            // An unknown project id throws, which reaches the unhandled-exception logger and ends
            // the process.
            var pr = s.Projects.GetValueOrDefault(args[1])
                     ?? throw new Exception("proje bu bilgisayarda kayıtlı değil: " + args[1]);
            var p4 = new P4Service(s);
            // The default token is never cancelled, so these calls run to completion.
            CancellationToken ct = default;
            switch (args[2])
            {
                case "engine":
                    Console.WriteLine(Engine.Detect(pr.LocalRoot));
                    foreach (var line in Engine.UnityAdvice(pr.LocalRoot)) Console.WriteLine(line);
                    break;
                case "writable":
                    Console.WriteLine(p4.MakeWritable(pr, ct).GetAwaiter().GetResult());
                    break;
                case "shelve":
                    var files = p4.MyOpened(pr, ct).GetAwaiter().GetResult();
                    var r = p4.Shelve(pr, files.Select(f => f.DepotPath), ct).GetAwaiter().GetResult();
                    Console.WriteLine((r.Ok ? "tamam" : "hata") + ": " + r.Text);
                    break;
                case "shelves":
                    foreach (var sh in p4.MyShelves(pr, ct).GetAwaiter().GetResult())
                        Console.WriteLine($"{sh.Change} {sh.Workspace} {sh.Machine} {sh.When} {sh.Files} dosya");
                    break;
                case "unshelve":
                    // unshelve needs a numeric fourth argument. A missing argument throws
                    // IndexOutOfRangeException, and text that is not a number throws
                    // FormatException.
                    var u = p4.Unshelve(pr, int.Parse(args[3]), ct).GetAwaiter().GetResult();
                    Console.WriteLine((u.Ok ? "tamam" : "hata") + ": " + u.Text);
                    break;
                case "history":
                    foreach (var rv in p4.History(pr, args[3], ct).GetAwaiter().GetResult())
                        Console.WriteLine($"#{rv.Rev} ch{rv.Change} {rv.ActionText} {rv.User} {rv.When} {rv.Short}");
                    break;
                case "restore":
                    // restore needs both a file and a revision number, as args[3] and args[4].
                    var rr = p4.RestoreVersion(pr, args[3], int.Parse(args[4]), ct).GetAwaiter().GetResult();
                    Console.WriteLine((rr.Ok ? "tamam" : "hata") + ": " + rr.Text);
                    break;
                case "tidy":
                    p4.TidyShelf(pr, null, ct).GetAwaiter().GetResult();
                    Console.WriteLine("raf temizlendi");
                    break;
                case "dropadds":
                    Console.WriteLine(p4.DropMissingAdds(pr, ct).GetAwaiter().GetResult() + " kayıt çıkarıldı");
                    break;
                case "reset":
                    var rs = p4.ResetList(pr, ct).GetAwaiter().GetResult();
                    Console.WriteLine((rs.Ok ? "tamam" : "hata") + ": " + rs.Text);
                    break;
                case "fixnames":
                    // Longest paths are renamed first, so children are handled before their parent
                    // folders change name.
                    // What the app may not rename here (Unreal assets) is left to Unreal, as the window's fix-all does.
                    foreach (var x in NameCheck.Scan(pr.LocalRoot).OrderByDescending(x => x.FullPath.Length))
                        Console.WriteLine($"{x.Relative} → {x.Suggested}: {(x.CanRenameHere ? NameCheck.Rename(x) ?? "tamam" : L.T("Unreal'da: İçerik Tarayıcısı → sağ tık → Rename"))}");
                    break;
                default:
                    Console.WriteLine("bilinmeyen işlem");
                    break;
            }
            return;
        }

        // Needs only a folder, not a registered project. Each entry is labelled as an asset, a
        // folder or a file.
        if (args is [ "--scan-names", var root ])
        {
            foreach (var x in NameCheck.Scan(root))
                Console.WriteLine($"{(x.IsAsset ? "varlık " : x.IsDir ? "klasör " : "dosya  ")} {x.Relative}  →  {x.Suggested}");
            return;
        }

        // Elle: PVersion.Desktop --status <project-id>
        // Arayüz üzerinden tam bir gidiş dönüş yapıp ne gördüğünü yazar.
        if (args is [ "--status", var pid ])
        {
            // Builds the full view model without a window, waits for Ready, selects the project,
            // then runs check and server refresh in that order before printing what the view model
            // holds.
            var s = AppSettings.Load();
            var api = new ConsoleClient(s);
            var vm = new MainViewModel(s, api, new P4Service(s), new Updater(api, s));
            vm.Ready.GetAwaiter().GetResult();
            vm.Selected = vm.Projects.FirstOrDefault(x => x.Setting.ProjectId == pid)
                          ?? throw new Exception("proje bulunamadı: " + pid);
            vm.CheckCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            vm.RefreshServerCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Console.WriteLine("durum: " + vm.Status);
            Console.WriteLine("-- " + vm.MyFilesHeader);
            foreach (var f in vm.MyFiles)
                Console.WriteLine($"  {f.ActionText,-8} {f.DepotPath}  {(f.CanSend ? "gönderilebilir" : f.Reason)}");
            Console.WriteLine("-- " + vm.ServerHeader + ": " + vm.ServerNote);
            // Only the five most recent-listed server changes are printed.
            foreach (var c in vm.ServerChanges.Take(5))
                Console.WriteLine($"  {c.Number} {c.User} {c.When} {c.Short}");
            Console.WriteLine("-- " + vm.TeamHeader);
            foreach (var f in vm.TeamFiles)
                Console.WriteLine($"  {f.ActionText,-8} {f.DepotPath}  {f.Who}");
            return;
        }

        // Elle: PVersion.Desktop --install-project <proje-kimliği> <klasör> [şifre]
        if (args.Length >= 3 && args[0] == "--install-project")
        {
            var s = AppSettings.Load();
            var api = new ConsoleClient(s);
            var vm = new MainViewModel(s, api, new P4Service(s), new Updater(api, s));
            // Subscribed before Ready so that early log entries are echoed too. Only the first new
            // item of each change is printed.
            vm.Log.CollectionChanged += (_, e) =>
            {
                if (e.NewItems is { Count: > 0 }) Console.WriteLine(e.NewItems[0]);
            };
            vm.Ready.GetAwaiter().GetResult();
            vm.Selected = vm.Projects.FirstOrDefault(x => x.Setting.ProjectId == args[1])
                          ?? throw new Exception("proje bulunamadı: " + args[1]);
            vm.LocalRoot = args[2];
            // The password is optional as a fourth argument.
            if (args.Length > 3) vm.Password = args[3];
            vm.InstallProjectCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Console.WriteLine("durum: " + vm.Status);
            // The exit code is 1 when StatusTone is "bad" and 0 otherwise. Environment.Exit ends
            // the process even if foreground threads remain.
            Environment.Exit(vm.StatusTone == "bad" ? 1 : 0);
        }

        // firstInstance is true only when this call created the mutex, and it is then owned by
        // this thread. The Local prefix scopes the mutex to the current session.
        _owner = new Mutex(true, @"Local\PVersion.Desktop.Single", out var firstInstance);
        // When another instance already exists, Launch returns RunsHere false whatever the
        // arguments.
        if (!Launch.From(args, alreadyRunning: !firstInstance).RunsHere)
        {
            // Off Windows Bell is null, so a second instance just exits.
            Bell?.Set();
            return;
        }
        // Blocks until the app shuts down.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Keeps _owner referenced until the UI loop returns, so the mutex is held for the whole
        // run.
        GC.KeepAlive(_owner);
    }

    /// <summary>
    /// Configures App with platform detection and the Inter font, and sends Avalonia's log to
    /// Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Holds the single-instance mutex taken in Main.
    /// </summary>
    private static Mutex? _owner;
}
