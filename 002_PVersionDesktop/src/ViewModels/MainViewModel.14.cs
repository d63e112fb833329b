using System.Text.Json;
using PVersion.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Changing AssistantOn also raises change notifications for AssistantHint and
    /// HasAssistantHint, so bindings to those derived values refresh without their own setters.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AssistantHint))]
    [NotifyPropertyChangedFor(nameof(HasAssistantHint))]
    private bool assistantOn;

    [ObservableProperty] private bool chatBusy;

    [ObservableProperty] private bool updateReady;

    [ObservableProperty] private string updateText = "";

    [ObservableProperty] private string consoleUrl = "";

    [ObservableProperty] private bool signedIn;

    /// <summary>
    /// UserLabel starts as "Not signed in" to match SignedIn starting false.
    /// </summary>
    [ObservableProperty] private string userLabel = "Not signed in";

    [ObservableProperty] private string status = "Ready";

    /// <summary>
    /// StatusTone starts as "ok" to match the initial "Ready" status, and the two are meant to be
    /// set together.
    /// </summary>
    [ObservableProperty] private string statusTone = "ok";

    [ObservableProperty] private bool busy;

    [ObservableProperty] private string password = "";

    [ObservableProperty] private bool needPassword;

    [ObservableProperty] private string submitDescription = "";

    [ObservableProperty] private int offlineCount;

    /// <summary>
    /// Selected carries the same two notifications as AssistantOn, so the assistant hint follows
    /// both the switch and the chosen item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AssistantHint))]
    [NotifyPropertyChangedFor(nameof(HasAssistantHint))]
    private ProjectItem? selected;

    [ObservableProperty] private string deviceCode = "";

    [ObservableProperty] private int newCount;

    /// <summary>
    /// The header strings start with plain labels and need no count until one is known.
    /// </summary>
    [ObservableProperty] private string newHeader = "New files";

    [ObservableProperty] private string myFilesHeader = "My Files";

    [ObservableProperty] private string serverHeader = "On server";

    [ObservableProperty] private string teamHeader = "Team";

    [ObservableProperty] private int behindCount;

    [ObservableProperty] private string serverNote = "";

    [ObservableProperty] private bool behind;

    [ObservableProperty] private string namesHeader = "Names to fix";

    [ObservableProperty] private bool hasNameIssues;

    [ObservableProperty] private int blockedCount;

    [ObservableProperty] private string blockedNote = "";

    [ObservableProperty] private bool blockedNoticeOpen;

    [ObservableProperty] private bool nothingPending;

    [ObservableProperty] private string blockedHeader = "Can't submit";

    [ObservableProperty] private int serverCopyCount;

    [ObservableProperty] private string serverCopyHeader = "Another copy";

    [ObservableProperty] private string serverCopyNote = "";

    [ObservableProperty] private string engineLine = "";
}
