/*
 * Code-behind for the main window: it wires template parts, data templates and keyboard, pointer
 * and double-tap handlers to the MainViewModel found in DataContext, turning input into view-model
 * calls and commands. The view model drives the secondary windows through boolean properties. A
 * PropertyChanged handler creates each of those windows once, lazily, and shows or hides it as its
 * flag flips. A close request is cancelled and turned into a hide plus the Hidden event unless
 * AllowClose ran first, so the tray can restore the window with ShowFromTray or BringToFront. One
 * shared border follows the pointer over the navigation rows as a hover highlight.
 */
using System;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using Avalonia.Input;
using Avalonia;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by AllowClose; while it is false the Closing handler cancels every close.
    /// </summary>
    bool _reallyClose;
    /// <summary>
    /// These child windows are created on first use and then kept, so hiding and reshowing reuses
    /// the same instance and the same view model.
    /// </summary>
    HelpWindow? _help;
    HistoryWindow? _history;
    CompareWindow? _compare;
    SettingsWindow? _settings;

    void WireNavHover()
    {
        // Named template parts exist only once the template is applied, so they are looked up here
        // rather than in the constructor.
        Nav.TemplateApplied += static (sender, e) =>
        {
            // If the template lacks either named part, no hover handling is wired at all.
            if (sender is not TabControl nav ||
                e.NameScope.Find<Border>("NavHover") is not { } hover ||
                e.NameScope.Find<Visual>("NavRows") is not { } rows) return;
            hover.Opacity = 0;

            // Listening on both tunnel and bubble with handledEventsToo set means pointer moves
            // still arrive when a child marks them handled; pointer over a gap between rows hides
            // the hover.
            nav.AddHandler(InputElement.PointerMovedEvent, (_, p) =>
            {
                if ((p.Source as Visual)?.FindAncestorOfType<TabItem>(true) is { } row)
                    PlaceNavHover(hover, row, rows);
                else
                    hover.Opacity = 0;
            }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
            nav.PointerExited += (_, _) => hover.Opacity = 0;
        };
    }

    /// Slides the hover to the hovered row and reveals it. The size is set before the reveal, and the
    /// first placement (while the hover is still hidden) lands instantly instead of animating in.
    /// `rows` is the tab strip the position is measured against.
    static void PlaceNavHover(Border hover, TabItem row, Avalonia.Visual rows)
    {
        // When the row cannot be translated into the strip's coordinates, the hover is left
        // exactly as it was.
        if (row.TranslatePoint(new Point(), rows) is not { } p) return;
        var fly = hover.Transitions;
        if (hover.Opacity == 0) hover.Transitions = null; // first placement lands; no diagonal fly-in
        // The size is set on every move, so rows of different sizes each get a matching highlight.
        hover.Width = row.Bounds.Width; hover.Height = row.Bounds.Height;
        // Invariant formatting keeps a dot as the decimal separator, for example translate(0px,
        // 48.5px), whatever the UI culture.
        hover.RenderTransform = TransformOperations.Parse(
            FormattableString.Invariant($"translate({p.X}px, {p.Y}px)"));
        // The saved transitions come back before the Opacity change, so the reveal and later moves
        // animate again.
        hover.Transitions = fly;
        hover.Opacity = 1;
    }

    /// Passes the picked file entries to the view model. Folder tiles are dropped from a multi-selection.
    void FilesPicksChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A hidden list is skipped, because the constructor clears its selection on hide and that
        // clearing would otherwise reach the view model as an empty pick.
        if (sender is not ListBox { IsVisible: true } list ||
            DataContext is not MainViewModel vm) return;
        var picked = list.SelectedItems?.OfType<MainViewModel.FilesEntry>().ToList()
                     ?? new System.Collections.Generic.List<MainViewModel.FilesEntry>();
        // Example: a pick of one folder and two files sends only the two files on; a single folder
        // on its own passes through unchanged.
        if (picked.Count > 1 && picked.OfType<MainViewModel.FolderTile>().ToList() is { Count: > 0 } folders)
        {
            // Deselect the folder tiles once the current selection change has finished.
            Dispatcher.UIThread.Post(() =>
            {
                // The deselection is posted so that it runs after the current selection change has
                // finished; it then raises a fresh SelectionChanged with only the files.
                foreach (var tile in folders) list.Selection.Deselect(list.Items.IndexOf(tile));
            });
            picked = picked.Except(folders).ToList();
            // When the pick held only folders, the view model is not called at all.
            if (picked.Count == 0) return;
        }
        vm.FilesSelectionIs(picked);
    }

    void FilesListKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || DataContext is not MainViewModel vm) return;
        vm.AskDeleteSelectedCommand.Execute(null);
        e.Handled = true;
    }

    void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Only F5 and Ctrl+B are marked handled; HasFlag also matches Ctrl+B with extra modifiers
        // such as Shift.
        if (e.Key == Key.F5) vm.RefreshCommand.Execute(null);
        else if (e.Key == Key.B && e.KeyModifiers.HasFlag(KeyModifiers.Control)) vm.ToggleNavCommand.Execute(null);
        else return;
        e.Handled = true;
    }

    /// Double-click on a Files entry: a folder is entered, a file is opened.
    void FilesEntryOpen(object? sender, TappedEventArgs e)
    {
        // The nearest ListBoxItem, counting the source itself, supplies the entry; taps outside an
        // item do nothing.
        if (DataContext is not MainViewModel vm ||
            (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not { } entry) return;
        if (entry is MainViewModel.FolderTile folder) vm.OpenFolderCommand.Execute(folder.Rel);
        else if (entry is MainViewModel.FileTile file) vm.OpenFileCommand.Execute(file);
    }

    void ProjectPicker_Closed(object? sender, System.EventArgs e) =>
        (DataContext as MainViewModel)?.ProjectPicked();

    async void ChooseProjectFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Cancelling the picker yields an empty list, and a folder with no local filesystem path
        // is ignored.
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L.T("Proje klas\u00f6r\u00fc"),
            AllowMultiple = false
        });
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
            vm.ChooseProjectFolder(path);
    }

    /// <summary>
    /// Show(this) runs only while the window is hidden, keeping this window as its owner; Activate
    /// raises one that is already shown.
    /// </summary>
    void ShowChild(Window w)
    {
        if (!w.IsVisible) w.Show(this);
        w.Activate();
    }

    public MainWindow()
    {
        InitializeComponent();
        WireNavHover();
        ProjectPicker.ItemTemplate = IconEntryTemplate;
        ((DataGridTemplateColumn)MyFilesGrid.Columns[0]).CellTemplate = new FuncDataTemplate<object>((_, _) => MakeThumb());
        // Property names come from nameof, so renaming a MainViewModel member keeps these
        // arguments in step.
        StatusBar.Content = MakeWarnIndicator(nameof(MainViewModel.Status), nameof(MainViewModel.ServerDown),
            nameof(MainViewModel.Status), nameof(MainViewModel.UpdateReady));
        TeamEngineText.Content = MakeTipBlock(nameof(MainViewModel.TeamEngineNote));
        FilesTiles.DataTemplates.Add(FolderTileTemplate);
        FilesTiles.DataTemplates.Add(FileTileTemplate);
        FilesRows.DataTemplates.Add(FileRowTemplate);
        foreach (var list in new[] { FilesTiles, FilesRows })
        {
            list.PropertyChanged += (_, a) =>
            {
                // Clear the selection whenever the list is hidden.
                if (a.Property == Visual.IsVisibleProperty && !list.IsVisible) list.UnselectAll();
            };
        }
        // A close request hides the window to the tray and raises Hidden; only after AllowClose
        // does the close go through.
        Closing += (_, e) =>
        {
            if (_reallyClose) return;
            e.Cancel = true;
            Hide();
            Hidden?.Invoke();
        };
        Activated += (_, _) => (DataContext as MainViewModel)?.CheckUpdatesSoon();
        Activated += (_, _) =>
            (DataContext as MainViewModel)?.CheckProjectsSoon();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            // A new ReviewWindow is created on each event; unlike the other child windows it is
            // not cached.
            vm.ReviewOpened += rvm =>
            {
                var rw = new ReviewWindow { DataContext = rvm };
                rw.Show(this);
            };
            vm.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(MainViewModel.HelpOpen):
                        if (vm.HelpOpen) ShowHelp(vm); else _help?.Hide();
                        break;
                    case nameof(MainViewModel.HistoryOpen):
                        if (vm.HistoryOpen)
                        {
                            // The window is created on the first true value, and a false value
                            // only hides it.
                            _history ??= new HistoryWindow { DataContext = vm };
                            ShowChild(_history);
                        }
                        else _history?.Hide();
                        break;
                    case nameof(MainViewModel.CompareOpen):
                        if (vm.CompareOpen)
                        {
                            _compare ??= new CompareWindow { DataContext = vm };
                            ShowChild(_compare);
                        }
                        else _compare?.Hide();
                        break;
                    case nameof(MainViewModel.SettingsOpen):
                        if (vm.SettingsOpen)
                        {
                            _settings ??= new SettingsWindow { DataContext = vm };
                            ShowChild(_settings);
                        }
                        else _settings?.Hide();
                        break;
                }
            };
        };
    }

    /// Opens the help window beside the main window: to its right where the screen has room,
    /// otherwise overlapping the main window's right edge.
    void ShowHelp(MainViewModel vm)
    {
        _help ??= new HelpWindow { DataContext = vm };
        if (!_help.IsVisible)
        {
            // Example: X=100, width 800, help width 400, working-area right edge 1920 gives 1312 ≤
            // 1920, so left=912. With X=1000 the sum is 2212, so left=max(wa.X, 1400)=1400. With
            // no screen found, the help window goes to the right.
            var left = Screens.ScreenFromWindow(this)?.WorkingArea is { } wa
                       && Position.X + (int)Width + 12 + _help.Width > wa.Right
                ? Math.Max(wa.X, Position.X + (int)Width - (int)_help.Width)
                : Position.X + (int)Width + 12;
            _help.Position = new PixelPoint(left, Position.Y);
            _help.Show(this);
        }
        _help.Activate();
    }

    /// Show, unminimize and raise the main window from the tray.
    public void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// Bring the window to the front even when it's already visible; the Topmost toggle covers
    /// the case where activation alone doesn't raise it.
    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // IsActive is still false when activation did not take effect, so the window is raised
        // once by toggling Topmost and then activated again.
        if (!IsActive)
        {
            Topmost = true;
            Topmost = false;
            Activate();
        }
    }

    /// Exit from the tray menu — actually close this time.
    public void AllowClose() => _reallyClose = true;

    /// Raised when closing the window hides it to the tray.
    public event System.Action? Hidden;
}
