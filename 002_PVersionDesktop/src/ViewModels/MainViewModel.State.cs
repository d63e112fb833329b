using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private bool _searching;
    private bool _projectSearchMode;
    // ---- Subscription notes ------------------------------------------------

    [ObservableProperty] private bool billingCanRenew;
    private bool _billingDismissed;
    private bool _billingEnded;
    /// <summary>
    /// True when the project's server can't be reached or was stopped because the subscription
    /// ended; the status bar then warns and server actions are off.
    /// </summary>
    [ObservableProperty] private bool serverDown;
    // ---- Finding Blender ---------------------------------------------------

    /// <summary>
    /// True while the add-on is being installed, so the install button can't be
    /// pressed again meanwhile.
    /// </summary>
    [ObservableProperty] private bool blenderInstalling;
    private string _behindFor;
    private string _serverRefreshedFor;
    // Set while the server refresh runs. Guards against it running again
    // before it's answered.
    private bool _refreshingServer;
    [ObservableProperty]
    private bool isUnrealProject;
    [ObservableProperty]
    private bool pluginBuilding;
    [ObservableProperty]
    private bool pluginNeedsVs;
    private CancellationTokenSource _pluginCts;
    [ObservableProperty]
    private bool toolsOffer;
    [ObservableProperty]
    private bool toolsInstalling;
    private bool _toolsRestart;
    private readonly AppSettings _settings;
    private readonly ConsoleClient _console;
    private readonly P4Service _p4;
    private readonly Updater _updater;
    // ---- Help --------------------------------------------------------------

    private readonly Guide _guide;
    /// <summary>
    /// Whether the Help panel is open.
    /// </summary>
    [ObservableProperty]
    private bool helpOpen;
    /// <summary>
    /// True when the Ask box was used but nothing in the guide matched, so the
    /// panel can say so rather than sitting empty.
    /// </summary>
    [ObservableProperty]
    private bool helpNoMatch;
    /// <summary>
    /// Whether the console's assistant answers questions. Asked of the console
    /// each time Help opens while signed in; an error, or a 503 from the chat,
    /// turns it off.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AssistantHint), nameof(HasAssistantHint))]
    private bool assistantOn;
    [ObservableProperty]
    private bool chatBusy;
    [ObservableProperty]
    private bool updateReady;
    [ObservableProperty]
    private bool signedIn;
    [ObservableProperty]
    private bool busy;
    [ObservableProperty]
    private bool needPassword;
    [ObservableProperty]
    private int offlineCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AssistantHint), nameof(HasAssistantHint))]
    private ProjectItem selected;
    [ObservableProperty]
    private int newCount;
    [ObservableProperty]
    private int behindCount;
    [ObservableProperty]
    private bool behind;
    private FileSystemWatcher _watcher;
    private CancellationTokenSource _watchDebounce;
    private bool _checking;
    /// <summary>
    /// The project whose workspace roots don't include this computer's folder,
    /// so setup sends the folder to the server again. Null otherwise.
    /// </summary>
    private string _rootElsewhere;
    /// <summary>
    /// The name check found files or folders in the project folder whose names
    /// the server refuses. Enables the button that fixes them.
    /// </summary>
    [ObservableProperty]
    private bool hasNameIssues;
    /// <summary>
    /// Files that are not sent to the server because of their names.
    /// </summary>
    [ObservableProperty]
    private int blockedCount;
    /// <summary>
    /// Whether the notice about those files shows. Snoozing it hides it until
    /// the count rises.
    /// </summary>
    [ObservableProperty]
    private bool blockedNoticeOpen;
    private int _blockedSnoozedAt;
    // ---- Files that are on the server too ----------------------------------

    /// <summary>
    /// Files that are on the server too while the copy on this computer
    /// differs; they are not sent as new files.
    /// </summary>
    [ObservableProperty]
    private int serverCopyCount;
    // ---- Team's engine, for an Unreal project ------------------------------

    /// <summary>What this machine has, read once when the project is picked.</summary>
    private UnrealVersion.Version _localEngine;
    private string _engineAssociation;
    /// <summary>
    /// The project whose team engine comparison is running. Guards against a
    /// second comparison for the same project at the same time.
    /// </summary>
    private string _engineCheckingFor;
    /// <summary>
    /// Whether other workspaces have shelves with files, which the changes tab
    /// then lists.
    /// </summary>
    [ObservableProperty]
    private bool hasOtherShelves;
    // ---- File history ------------------------------------------------------

    [ObservableProperty]
    private bool historyOpen;
    // ---- Settings ----------------------------------------------------------

    [ObservableProperty]
    private bool settingsOpen;
    [ObservableProperty]
    private bool startWithWindows;
    /// <summary>
    /// Set while the checkbox is being filled in from the saved setting, so the
    /// fill-in doesn't count as the person clicking it.
    /// </summary>
    private bool _loadingSettings;
    // Index into the language list of Settings: 0 = automatic, 1 = Türkçe,
    // 2 = English.
    [ObservableProperty]
    private int languageIndex;
    // ---- The main navigation ----------------------------------------------
    private string _countsFor;
    /// <summary>0 = Changes, 1 = Files, 2 = History, 3 = Team, 4 = Names, 5 = Log.</summary>
    public const int NavChanges = 0;
    public const int NavFiles = 1;
    public const int NavHistory = 2;
    public const int NavTeam = 3;
    public const int NavNames = 4;
    public const int NavLog = 5;
    [ObservableProperty]
    private int navIndex;
    // ---- Project audit -----------------------------------------------------

    [ObservableProperty]
    private bool auditOpen;
    [ObservableProperty]
    private bool auditNamesVisible;
    [ObservableProperty]
    private bool auditChangesVisible;
    // ---- Force re-download -------------------------------------------------

    [ObservableProperty]
    private bool forceArmed;
    private P4Service.LocalWork _forceWork;
    // ---- Undo a change -----------------------------------------------------

    [ObservableProperty]
    private bool undoArmed;
    private (int Change, string DepotPath)? _undoPending;
    /// <summary>
    /// The server change picked in the server list, or null when none is;
    /// the panel beside the list describes it.
    /// </summary>
    [ObservableProperty]
    private P4Service.ChangeRow selectedChange;
    // ---- Drop a new file ---------------------------------------------------

    [ObservableProperty]
    private bool dropArmed;
    private ChangeItem _dropPending;
    // ---- Send, when files are left out by their names ---------------------

    [ObservableProperty]
    private bool sendArmed;
    private Func<Task> _sendPending;
    private bool _sendIncompleteOk;
    [ObservableProperty]
    private bool needsSetup;
    [ObservableProperty]
    private bool showSetup;
    [ObservableProperty]
    private bool showProject;
    [ObservableProperty]
    private bool progressVisible;
    [ObservableProperty]
    private double progress;
    /// <summary>
    /// True between StartBar and EndBar; progress reported after EndBar is
    /// dropped.
    /// </summary>
    private bool _barActive;
    private int _barDone;
    private int _barTotal;
    [ObservableProperty]
    private bool canStopSync;
    private CancellationTokenSource _syncCts;
    // ---- Folding the navigation --------------------------------------------

    [ObservableProperty]
    private bool navFolded;
    // ---- Appearance --------------------------------------------------------

    [ObservableProperty]
    private int themeIndex;
    // ---- Files -------------------------------------------------------------

    /// <summary>
    /// The entry picked in the Files view: a folder opens, a file becomes the
    /// selected tile.
    /// </summary>
    [ObservableProperty]
    private FilesEntry filesPicked;
    /// <summary>
    /// The tile whose file the panel is describing; its last versions on the
    /// server load in the background.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTileHint), nameof(ShowTilePanel))]
    private FileTile selectedTile;
    [ObservableProperty]
    private bool filesLoading;
    [ObservableProperty]
    private bool filesMore;
    private const int FilesPage = 300;
    /// <summary>Bumped on each load, so a slow one finishing late can't overwrite a new one.</summary>
    private int _filesGen;
    /// <summary>
    /// Whether the project folder is a video project; its originals are then
    /// read for the Files view.
    /// </summary>
    [ObservableProperty]
    private bool isVideoProject;
    /// <summary>
    /// Whether to offer setting up a video layout: only for an existing folder
    /// with no engine project that is not a video project yet.
    /// </summary>
    [ObservableProperty]
    private bool canMakeVideoLayout;
    private MediaProject.Originals _originals;
    private DateTime _originalsAt;
    public const int TilePx = 256;
    public const int DetailPx = 512;
    private CancellationTokenSource _saveSoon;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilesMany), nameof(ShowTileHint), nameof(ShowTilePanel), nameof(DeleteMenuText))]
    private int filesManyCount;
    [ObservableProperty]
    private bool deleteArmed;
    // The COMPARE overlay.
    [ObservableProperty]
    private bool compareOpen;
    /// <summary>
    /// The server revision compared with the file on this computer; 0 until
    /// the server side is known.
    /// </summary>
    [ObservableProperty]
    private int compareRev;
    [ObservableProperty]
    private bool canMark;
    [ObservableProperty]
    private bool markBusy;
    /// <summary>
    /// The milestone on the selected server change, null when it has none.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddMilestone))]
    private ConsoleClient.Milestone changeMilestone;
    /// <summary>
    /// Whether the form for adding a milestone is open. Picking another change
    /// closes it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddMilestone))]
    private bool milestoneFormOpen;
    public const int ReviewPx = 1600;
    // ---- Plugin update ----------------------------------------------------

    [ObservableProperty]
    private bool pluginChecking;
    private bool _pluginUpdating;
    /// <summary>
    /// Set when another project is selected and cleared when a check starts,
    /// so a pick of a project not yet checked starts a check.
    /// </summary>
    private bool _pickUnchecked;
    private ProjectItem _newProject;
    [ObservableProperty]
    private int settingsSection;
    /// <summary>
    /// Whether the console counts this account as an operator; it shows the
    /// developer tools in Settings.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDeveloperTools))]
    private bool isOperator;
    public const string WebsiteUrl = "https://product.example";
    /// <summary>
    /// Where the website's own pages live; the changelog is found under it.
    /// </summary>
    public const string SiteBase = "https://product.example/";
    [ObservableProperty]
    private bool canInstallUnity;
}
