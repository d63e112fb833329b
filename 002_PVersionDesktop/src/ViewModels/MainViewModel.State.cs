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
    /// A quiet note when the FenriLio server hasn't answered in a while.
    /// </summary>
    [ObservableProperty] private bool serverDown;
    // ---- Finding Blender ---------------------------------------------------

    /// <summary>
    /// True while the folder is being picked or the add-on is being installed,
    /// so the button can be spelled out instead of just spinning.
    /// </summary>
    [ObservableProperty] private bool blenderInstalling;
    private string _behindFor;
    private string _serverRefreshedFor;
    // Set while holding back the Refresh shown to the team. Guards against it
    // running again before it's answered — where one would clear the dot and
    // the other would put it straight back.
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
    /// Whether the assistant replies to the hints it logs — nearby errors,
    /// stuck syncs — rather than only when the person stops to ask.
    ///
    /// Changing it asks the server where it came out, since the server's count
    /// is the one it holds to. When this app can't reach the server it simply
    /// goes on asking only when bidden.
    ///
    /// Turning it off clears what's been heard, rather than picking up from
    /// where a turn-off would have left off: another turn-on would then answer
    /// for all of it at once — where a person who came bad would find the help
    /// arriving in a burst, which only made the worse of it.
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
    /// Non-empty when the yaml's project_root differs from the folder it
    /// was found in — i.e. the clone has been moved outside FenriLio.
    /// </summary>
    private string _rootElsewhere;
    /// <summary>
    /// Someone in the project has committed a path the name check objects to.
    /// Those files will sit out of every sync until the offending commit is
    /// shelved away. Shown as a note, and paired with the Fix names button.
    /// </summary>
    [ObservableProperty]
    private bool hasNameIssues;
    /// <summary>
    /// Files sitting out of sync while someone else has some open — shelved
    /// and able to trail a name that won't sync down to you.
    /// </summary>
    [ObservableProperty]
    private int blockedCount;
    /// <summary>
    /// Quieter than the name-check one. Someone else working on something is
    /// the normal case, so this is worth seeing once, not on every keystroke.
    /// </summary>
    [ObservableProperty]
    private bool blockedNoticeOpen;
    private int _blockedSnoozedAt;
    // ---- The copy on the server hasn't reached us yet ----------------------

    /// <summary>
    /// Files that are shelved and haven't been synced down — someone saved
    /// them, and the people who didn't have the list say "pull 1 file" where
    /// they should say this.
    /// </summary>
    [ObservableProperty]
    private int serverCopyCount;
    // ---- Team's engine, for an Unreal project not through FenriLio ---------

    /// <summary>What this machine has, read once when the project is picked.</summary>
    private UnrealVersion.Version _localEngine;
    private string _engineAssociation;
    /// <summary>
    /// The team target most recently asked about. Guards against a slow answer
    /// for an old selection landing over the new one.
    /// </summary>
    private string _engineCheckingFor;
    /// <summary>
    /// A P4 client holds one workspace, so a shelf can't be pulled onto the
    /// existing one — this makes that say so instead of failing with whatever
    /// Perforce thought the original work was.
    /// </summary>
    [ObservableProperty]
    private bool hasOtherShelves;
    // ---- Show completed ----------------------------------------------------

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
    // Index into the tidied-up language list below. -1 while loading, so the
    // control's own initial selection doesn't write anything.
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
    // ---- History audit -----------------------------------------------------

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
    // ---- Undo last ---------------------------------------------------------

    [ObservableProperty]
    private bool undoArmed;
    private (int Change, string DepotPath)? _undoPending;
    /// <summary>
    /// What's showing in the right-hand panel, or null when nothing's open.
    ///
    /// It's a row from whichever of Team / History / Files is on screen, since
    /// each has its own kind — one panel fits all three. The Files browser
    /// additionally keeps <see cref="SelectedTile"/> separate so its preview
    /// can show before any thumbnail has loaded.
    /// </summary>
    [ObservableProperty]
    private P4Service.ChangeRow selectedChange;
    // ---- Drop this change --------------------------------------------------

    [ObservableProperty]
    private bool dropArmed;
    private ChangeItem _dropPending;
    // ---- Send, when something might collide ---------------------------------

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
    /// What the bar is being crossed with. 0 until there's a total — an
    /// indeterminate stretch and a finished project both live here.
    /// </summary>
    private bool _barActive;
    private int _barDone;
    private int _barTotal;
    [ObservableProperty]
    private bool canStopSync;
    private CancellationTokenSource _syncCts;
    // ---- Folding — the hover toggle that goes to the title bar ------------

    [ObservableProperty]
    private bool navFolded;
    // ---- Appearance --------------------------------------------------------

    [ObservableProperty]
    private int themeIndex;
    // ---- Files -------------------------------------------------------------

    /// <summary>
    /// Which entry of the project the folder sequences are under, when there
    /// is more than one. Picked in the drawer.
    /// </summary>
    [ObservableProperty]
    private FilesEntry filesPicked;
    /// <summary>
    /// The tile whose file the panel is describing. Kept apart from
    /// <see cref="SelectedChange"/> so it can show the moment a tile is clicked,
    /// before its thumbnail has come back.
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
    /// Reads the work files of a video project rather than its render — false
    /// while a file folder is being looked at, since those are just files.
    /// </summary>
    [ObservableProperty]
    private bool isVideoProject;
    /// <summary>
    /// Whether to offer the way to start a new layout. Grown once every plate
    /// holds footage: a half-filled project is still being laid out, and
    /// offering it then would invite a second one on top.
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
    /// The revision rendered beside the latest. Moved by the arrows; only mouse
    /// wheel, touch and the arrow keys reach here — the buttons are the sorted
    /// versions of the same thing.
    /// </summary>
    [ObservableProperty]
    private int compareRev;
    [ObservableProperty]
    private bool canMark;
    [ObservableProperty]
    private bool markBusy;
    /// <summary>
    /// The milestone this render is part of, None when it isn't. It drives the
    /// toggle to markers the server refused, which is what taught the app there
    /// are two versions — without this the on-screen toggle had nothing to drive.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddMilestone))]
    private ConsoleClient.Milestone changeMilestone;
    /// <summary>
    /// Adding or removing a milestone. Set false by more than milestones — the
    /// person moving on to compare, choosing the next render — so the rest of
    /// that reads as continuing, not as starting over.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddMilestone))]
    private bool milestoneFormOpen;
    public const int ReviewPx = 1600;
    // ---- Plugin update ----------------------------------------------------

    [ObservableProperty]
    private bool pluginChecking;
    private bool _pluginUpdating;
    /// <summary>
    /// Set while <see cref="ShowChecked"/> is re-filling rows from the persisted
    /// choice, so the write-back to settings can be skipped — everything is
    /// still going to be checked at the end of the pass.
    /// </summary>
    private bool _pickUnchecked;
    private ProjectItem _newProject;
    [ObservableProperty]
    private int settingsSection;
    /// <summary>
    /// Whether this person is on the operator allowlist — there's a separate
    /// server signin for them, and it's off by default. Shown as a quiet note
    /// under Developer tools.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDeveloperTools))]
    private bool isOperator;
    public const string WebsiteUrl = "https://product.example";
    /// <summary>
    /// Where the website's own pages live — each language under its own code,
    /// like /ja/, which is what its language switcher links to.
    /// </summary>
    public const string SiteBase = "https://product.example/";
    [ObservableProperty]
    private bool canInstallUnity;
}
