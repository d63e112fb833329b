using CommunityToolkit.Mvvm.ComponentModel;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Sync progress. The view binds a ProgressBar to Progress (0-1) and a status
    // TextBlock to ProgressText.
    [ObservableProperty] private double progress = 0;
    /// <summary>
    /// Starts empty, so the status line shows nothing until a sync reports progress.
    /// </summary>
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private bool   canStopSync = false;

    // Files panel state.
    [ObservableProperty] private string filesFolder = "";
    /// <summary>
    /// The generated setter raises PropertyChanged only when the new text differs, so assigning the
    /// same search string again triggers nothing.
    /// </summary>
    [ObservableProperty] private string filesSearch = "";

    // Files / History toggle. False = Files, True = History.
    [ObservableProperty] private bool filesGrid = false;

    // Zoom for the file tiles.
    [ObservableProperty] private double thumbSize = 120;

    // Nav folded = True by default.
    [ObservableProperty] private bool navFolded = true;

    // Theme index, cycled from the header button.
    [ObservableProperty] private int themeIndex = 0;

    // Which folder entry the tiles came from; null when no folder is open.
    [ObservableProperty] private FilesEntry? filesPicked = null;

    // Selected tile. Null when nothing clicked.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTileHint))]
    [NotifyPropertyChangedFor(nameof(ShowTilePanel))]
    private FileTile? selectedTile = null;

    /// <summary>
    /// These flags all start false, so a fresh view shows no loading state and no extra-files
    /// marker.
    /// </summary>
    [ObservableProperty] private bool filesLoading = false;
    [ObservableProperty] private string filesNote = "";
    [ObservableProperty] private bool filesMore = false;
    [ObservableProperty] private bool isVideoProject = false;

    [ObservableProperty] private string originalsNote = "";

    [ObservableProperty] private bool canMakeVideoLayout = false;

    // ---- multi-select -----------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilesMany))]
    [NotifyPropertyChangedFor(nameof(ShowTileHint))]
    [NotifyPropertyChangedFor(nameof(ShowTilePanel))]
    [NotifyPropertyChangedFor(nameof(DeleteMenuText))]
    private int filesManyCount = 0;
    /// <summary>
    /// Changing FilesManyLine raises change notice only for itself. FilesMany, ShowTileHint,
    /// ShowTilePanel and DeleteMenuText are re-announced only when FilesManyCount changes, so set
    /// the count whenever the selection changes.
    /// </summary>
    [ObservableProperty] private string filesManyLine = "";

    /// <summary>
    /// DeleteArmed and the delete texts notify only their own bindings and trigger no derived
    /// property.
    /// </summary>
    [ObservableProperty] private bool deleteArmed = false;
    [ObservableProperty] private string deleteQuestion = "";
    [ObservableProperty] private string deleteNote = "";
    [ObservableProperty] private string deleteConfirmText = "";

    [ObservableProperty] private string changeSummary = "";
    [ObservableProperty] private string behindLine = "";

    // ---- compare mode -----------------------------------------------
    [ObservableProperty] private bool compareOpen = false;
    /// <summary>
    /// The compare fields start empty and CompareRev starts at 0 until a compare is opened.
    /// </summary>
    [ObservableProperty] private string compareTitle = "";
    [ObservableProperty] private string compareDepot = "";

    [ObservableProperty] private int    compareRev       = 0;
    [ObservableProperty] private string compareLocal     = ""; // "" when no local commit
    [ObservableProperty] private string compareLeftText  = "";
    [ObservableProperty] private string compareRightText = "";
}
