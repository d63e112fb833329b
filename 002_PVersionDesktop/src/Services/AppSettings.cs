/*
 * Loads and saves the app's settings as one indented JSON file, with each project's connection and
 * state held as a ProjectSetting in Projects. Load falls back to defaults when the file is
 * missing, holds null or can't be read, and logs any read failure. Save writes a temporary file
 * and moves it over the real one. Dir is also the folder where the log and other cached files go.
 */
using System.Text.Json;

namespace PVersion.Desktop.Services;

/// <summary>
/// The app's settings: one JSON file in <see cref="Dir"/>, read at start and written by <see cref="Save"/>.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// DoNotVerify gives the path even before the folder exists; Save creates the folder.
    /// </summary>
    public static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PVersion");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// Load and Save share these options, so the file is read with the same settings it was written
    /// with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string ConsoleUrl { get; set; } = "";
    public string? ApiToken { get; set; }
    public string? UserEmail { get; set; }
    public string SupportEmail { get; set; } = "";

    /// <summary>The p4 command line. On Windows it comes with P4V; elsewhere the app downloads it here.</summary>
    public string P4Exe { get; set; } = OperatingSystem.IsWindows()
        ? @"C:\Program Files\Perforce\p4.exe"
        : Path.Combine(Dir, "p4");

    public string P4VExe { get; set; } = OperatingSystem.IsWindows()
        ? @"C:\Program Files\Perforce\p4v.exe"
        : OperatingSystem.IsMacOS() ? "/Applications/p4v.app/Contents/MacOS/p4v" : "/usr/bin/p4v";

    /// <summary>
    /// The initializer gives a fresh object an empty map, but an explicit null in the file would
    /// still replace it with null.
    /// </summary>
    public Dictionary<string, ProjectSetting> Projects { get; set; } = new();

    public string? Language { get; set; }
    public string? Theme { get; set; }
    public string? SettingsSection { get; set; }
    public bool Notifications { get; set; } = true;
    public bool AutoShelve { get; set; } = true;
    public int ThumbSize { get; set; } = 140;
    public bool FilesGrid { get; set; } = true;
    public bool NavFolded { get; set; }
    public bool RunInBackground { get; set; } = true;
    public bool DeveloperMode { get; set; }
    public bool UnrealVersionChecks { get; set; } = true;
    public bool DismissedBuildTools { get; set; }
    public List<string> BlenderPrograms { get; set; } = new();

    /// <summary>
    /// A missing file, unreadable JSON or a literal null all give defaults; properties absent from
    /// the file keep their initializer values.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception e) { AppLog.Write("Ayarlar okunamadı: " + e.Message); }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // Writing to a .tmp file and then moving it over settings.json with overwrite means an
        // interrupted write leaves the old file whole; unlike Load, failures here throw to the
        // caller.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, true);
    }
}

/// <summary>One project's connection and this machine's state for it, kept in <see cref="AppSettings.Projects"/>.</summary>
public sealed class ProjectSetting
{
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Port { get; set; } = "";
    public string User { get; set; } = "";
    public string Workspace { get; set; } = "";
    public string Depot { get; set; } = "";
    public string LocalRoot { get; set; } = "";
    public string? Fingerprint { get; set; }
    public bool CaSigned { get; set; }
    /// <summary>When a pull was cut off (UTC); files written since then may be half-done.</summary>
    public DateTime? PullStoppedSince { get; set; }
    public int? SyncFailed { get; set; }
    public DateTimeOffset? LastSync { get; set; }
    public DateTimeOffset? LastShelve { get; set; }
    public DateTimeOffset? LastAudit { get; set; }
    public AuditCounts? Audit { get; set; }
}

public sealed class AuditCounts
{
    public int Redownloaded { get; set; }
    public int Changed { get; set; }
    public int UnsentNew { get; set; }
    public int NameBlocked { get; set; }
}
