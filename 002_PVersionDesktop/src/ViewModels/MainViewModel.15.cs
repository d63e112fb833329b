using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Models;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

/// <summary>MVVM view‑model.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Looked up on every read, so this is null when no application is running or the resource key
    /// is absent; binding sites must accept a null theme.
    /// </summary>
    public ControlTheme? InvertedThinButtonTheme =>
        Avalonia.Application.Current?.FindResource("InvertedThinButtonTheme") as ControlTheme;
    public ControlTheme? ThinButtonTheme =>
        Avalonia.Application.Current?.FindResource("ThinButtonTheme") as ControlTheme;
    /// <summary>
    /// Set to null-forgiving; any member that uses Ops before it is assigned will throw.
    /// </summary>
    private POpsService Ops = null!;
    private SyncLogService? _syncLog;
    /// <summary>
    /// Replaces any log already attached; there is no detach, so the last call wins.
    /// </summary>
    public void AttachSyncLog(SyncLogService svc) => _syncLog = svc;
    private GitService? Git;

    // Timers
    private System.Timers.Timer? _tick, _palette, _confirmTimer, _scan;

    // Notifications
    private readonly TrayNotifier _notifier = new();
    /// <summary>
    /// These private flags sit beside the observable NotificationsOn property; changing that
    /// property does not update these fields.
    /// </summary>
    private bool _notificationsOn = true, _otherShelvesNotified;

    // ── observable state ──
    [ObservableProperty] private string teamEngineNote = "";
    [ObservableProperty] private string engineName = "";
    [ObservableProperty] private string shelfText = "";
    [ObservableProperty] private bool hasOtherShelves;
    [ObservableProperty] private bool historyOpen;
    [ObservableProperty] private string historyTitle = "";
    [ObservableProperty] private string historyPath = "";
    [ObservableProperty] private bool settingsOpen;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool notificationsOn = true;
    [ObservableProperty] private bool autoShelve = true;
    [ObservableProperty] private int languageIndex;
    [ObservableProperty] private string languageHint = "";
    [ObservableProperty] private string languageNote = "";
    [ObservableProperty] private string updatedNote = "";
    [ObservableProperty] private string onlineText = "";
    [ObservableProperty] private int navIndex;
    [ObservableProperty] private bool auditOpen;
    [ObservableProperty] private string auditNote = "";
    [ObservableProperty] private string auditDetail = "";
    [ObservableProperty] private bool auditNamesVisible;
    [ObservableProperty] private bool auditChangesVisible;
    [ObservableProperty] private bool forceArmed;
    [ObservableProperty] private string forceQuestion = "";
    [ObservableProperty] private string syncProblemNote = "";
    [ObservableProperty] private bool undoArmed;
    [ObservableProperty] private string undoQuestion = "";
    /// <summary>
    /// Setting the selected change raises change notification, so views bound to it refresh; null
    /// means nothing is selected.
    /// </summary>
    [ObservableProperty] private PVersion.Desktop.Services.P4Service.ChangeRow? selectedChange;
    [ObservableProperty] private bool dropArmed;
    [ObservableProperty] private string dropQuestion = "";
    [ObservableProperty] private bool sendArmed;
    [ObservableProperty] private string sendQuestion = "";
    [ObservableProperty] private bool needsSetup;
    [ObservableProperty] private bool showSetup;
    [ObservableProperty] private bool showProject;
    [ObservableProperty] private string localRoot = "";
    [ObservableProperty] private bool progressVisible;

    // progress
    public ObservableCollection<double> ProgressBars { get; } = new();

    // tables
    public ObservableCollection<HistoryCard> Cards { get; } = new();
    /// <summary>
    /// The row tables are replaced item by item on this collection, so bound views keep their
    /// reference and only see adds and removes.
    /// </summary>
    public ObservableCollection<PVersion.Desktop.Services.P4Service.ChangeRow> OutgoingRows { get; } = new();
    public ObservableCollection<PVersion.Desktop.Services.P4Service.ChangeRow> IncomingRows { get; } = new();
    public ObservableCollection<PVersion.Desktop.Services.P4Service.ChangeRow> RemoteRows { get; } = new();
    public ObservableCollection<PVersion.Desktop.Services.P4Service.OtherShelfRow> OtherShelfRows { get; } = new();

    public ObservableCollection<string> Colleagues { get; } = new();
    public ObservableCollection<string> JoinProjects { get; } = new();

    // alert queue
    private readonly ConcurrentQueue<(string Title, string Body)> _alertQueue = new();
    /// <summary>
    /// Enqueue and dequeue go through a ConcurrentQueue, so alerts can be queued from timer or
    /// service threads while the UI thread drains them.
    /// </summary>
    public void EnqueueAlert(string title, string body) => _alertQueue.Enqueue((title, body));
    /// <summary>
    /// Takes the oldest queued alert, or null when the queue is empty; each alert is handed out
    /// once, in the order it was enqueued.
    /// </summary>
    public (string Title, string Body)? TakeAlert() => _alertQueue.TryDequeue(out var a) ? a : null;
}
