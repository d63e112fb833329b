/*
 * Works out from files on disk whether a folder holds an Unreal or a Unity project. It uses that
 * engine kind to decide which paths are scratch or personal content, whether an engine or document
 * editor is running, and how to launch the project. Detect is the starting point: most other
 * members call it directly or through an overload, and each call reads the folder again. The Unity
 * helpers form a chain in which UnityVersion reads the version, UnityEditor and UnityEditorIn turn
 * it into an executable path, and Open uses both. File and process errors are swallowed and turned
 * into None, false, null or an empty list.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace PVersion.Desktop.Services;

/// <summary>
/// Exception that carries an integer Status next to its message.
/// </summary>
public sealed class ConsoleException : Exception
{
    public ConsoleException(int status, string message) : base(message) => Status = status;
    public int Status { get; }
}

/// <summary>
/// Oyun motorunu proje klasöründen çıkarır. Unreal projesi kökte .uproject
/// dosyasıyla tanınır; Unity'nin imzaları Assets ile
/// ProjectSettings/ProjectVersion.txt'tir.
/// </summary>
public static class Engine
{
    /// <summary>
    /// For Unity projects every name here is matched at the project's top level. Unreal and unknown
    /// projects use only the shorter ScratchAtAnyDepth subset there.
    /// </summary>
    public static readonly string[] ScratchFolders = new[] { "Saved", "Intermediate", "DerivedDataCache",
                                                             "Binaries", ".vs", ".idea", ".git",
                                                             "Library", "Temp", "Obj", "Logs",
                                                             "UserSettings", "MemoryCaptures", "Recordings",
                                                             "Build", "Builds" };

    /// <summary>
    /// Matched as a path segment at any depth for every engine kind, and also used as the top-level
    /// list for projects that are not Unity.
    /// </summary>
    private static readonly string[] ScratchAtAnyDepth = new[] { "Saved", "Intermediate", "DerivedDataCache",
                                                                 "Binaries", ".vs", ".idea", ".git" };

    /// <summary>
    /// Unreal wins if a folder has both signatures, because the .uproject check runs first. A
    /// missing folder or a file system exception gives None.
    /// </summary>
    public static EngineKind Detect(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return EngineKind.None;
            // Only the root itself is searched, not its subfolders, and one .uproject file is
            // enough.
            if (Directory.GetFiles(root, "*.uproject").Length > 0) return EngineKind.Unreal;
            // Unity'de Assets klasörü tek başına bir imza değil;
            // ProjectVersion.txt'siz proje Unity sayılmaz.
            if (Directory.Exists(Path.Combine(root, "Assets"))
                && File.Exists(Path.Combine(root, "ProjectSettings", "ProjectVersion.txt"))
            ) return EngineKind.Unity;
        }
        catch { }
        return EngineKind.None;
    }

    public static string Name(EngineKind k) => k switch
    {
        EngineKind.Unreal => "Unreal",
        EngineKind.Unity => "Unity",
        _ => L.T("proje"),
    };

    public static IEnumerable<string> ScratchAtTop(EngineKind kind)
        => kind == EngineKind.Unity ? ScratchFolders : ScratchAtAnyDepth;

    /// <summary>
    /// Reruns Detect on the root for every call, so each checked path touches the file system
    /// again.
    /// </summary>
    public static bool IsScratchPath(string path, string root)
        => IsScratchPath(path, root, Detect(root));

    public static bool IsScratchPath(string path, string root, EngineKind kind)
    {
        var sep = Path.DirectorySeparatorChar;
        // The leading separator lets a top-level folder match the same separator-name-separator
        // pattern as a deeper one. Example: root C:\P and path C:\P\Saved\x.log give
        // "\Saved\x.log", which matches "\Saved\". For Unity, "\Temp\a" matches but
        // "\Assets\Temp\a" does not, since Temp is only a top-level name. A path naming the folder
        // itself, such as "\Saved", has no trailing separator and is not matched.
        var rel = sep + Path.GetRelativePath(root, path);
        return IsPersonalPath(rel)
            || ScratchAtAnyDepth.Any(f => rel.Contains(sep + f + sep, StringComparison.OrdinalIgnoreCase))
            || ScratchAtTop(kind).Any(f => rel.StartsWith(sep + f + sep, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Forward slashes are turned into the platform separator first, so both slash styles match. A
    /// separator is required after Developers, so only items inside the folder count. The check
    /// matches at any depth and ignores the project root.
    /// </summary>
    public static bool IsPersonalPath(string path)
        => path.Replace('/', Path.DirectorySeparatorChar)
               .Contains(Path.DirectorySeparatorChar + "Content" + Path.DirectorySeparatorChar
                       + "Developers" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Depot paths use forward slashes, so no normalization is done.
    /// </summary>
    public static bool IsPersonalDepotPath(string depotPath)
        => depotPath.Contains("/Content/Developers/", StringComparison.OrdinalIgnoreCase);

    public static bool IsDevelopersFolder(string parentDir, string name)
    {
        if (!name.Equals("Developers", StringComparison.OrdinalIgnoreCase)) return false;
        // Trailing separators are trimmed so that GetFileName returns the parent folder's name
        // instead of an empty string.
        return Path.GetFileName(parentDir.TrimEnd('\\', '/')).Equals("Content", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unreal gives false and Unity gives true. For other folders the result is true as soon as any
    /// file anywhere below root has a name not starting with ".p4", so an empty folder or one
    /// holding only .p4 files gives false. The file listing is lazy, and Any stops at the first
    /// match.
    /// </summary>
    public static bool SavesWithoutCheckout(string root)
    {
        switch (Detect(root))
        {
            case EngineKind.Unreal: return false;
            case EngineKind.Unity: return true;
            default:
                try
                {
                    return Directory.Exists(root)
                        && Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                              .Any(f => !Path.GetFileName(f).StartsWith(".p4", StringComparison.OrdinalIgnoreCase));
                } catch { return false; }
        }
    }

    public static bool IsOpen(ProjectSetting p)
    {
        // Collects the names a window title might show: the setting's Name, the root folder's name
        // and each .uproject base name. Example: D:\Work\Hero\ containing Hero.uproject, with Name
        // "Hero", collapses to the single name "Hero" after Distinct.
        var names = new List<string> { p.Name };
        try
        {
            if (Directory.Exists(p.LocalRoot))
            {
                names.Add(Path.GetFileName(p.LocalRoot.TrimEnd('\\', '/')));
                names.AddRange(Directory.GetFiles(p.LocalRoot, "*.uproject").Select(f => Path.GetFileNameWithoutExtension(f)));
            }
        } catch { }
        // Blank names have to be removed because an empty string is contained in every title, so
        // any running editor would then count as open.
        names = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Unity oturum açıkken kilit dosyasını tutuyor; pencere başlığı proje
        // adını taşımayabiliyor — kilit varken Unity çalışıyorsa açık say
        try
        {
            if (File.Exists(Path.Combine(p.LocalRoot, "Library", "UnityLockfile")))
            {
                // The process array is disposed before the result is used, so no handles outlive
                // the check.
                var up = Process.GetProcessesByName("Unity");
                var isUp = up.Length > 0;
                foreach (var q in up) q.Dispose();
                if (isUp) return true;
            }
        } catch { }
        // Titles are matched by case-insensitive substring. A process whose MainWindowTitle throws
        // is skipped, and every process is disposed in finally, whether or not it returns early.
        foreach (var proc in Process.GetProcessesByName("UnrealEditor")
            .Concat(Process.GetProcessesByName("UE4Editor"))
            .Concat(Process.GetProcessesByName("Unity")))
        {
            try
            {
                var title = proc.MainWindowTitle;
                if (names.Any(n => title.Contains(n, StringComparison.OrdinalIgnoreCase))) return true;
            }
            catch { }
            finally { proc.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Each entry holds a display name, the process names to look for and the document extensions
    /// that editor owns.
    /// </summary>
    private static readonly (string Pretty, string[] Exe, string[] Ext)[] DocumentEditors =
    {
        ("Photoshop", new[] { "Photoshop", "Adobe Photoshop" }, new[] { ".psd", ".psb", ".psdt" }),
        ("Premiere Pro", new[] { "Adobe Premiere Pro" }, new[] { ".prproj", ".prel" }),
        ("After Effects", new[] { "AfterFX", "After Effects", "Adobe After Effects" }, new[] { ".aep", ".aepx", ".aet" }),
    };

    /// <summary>Şu an çalışan düzenleyicilerin (Photoshop, Premiere...) adları.</summary>
    public static List<string> RunningDocumentEditors()
    {
        var names = RunningProcesses();
        // Each process name must equal one listed name, optionally followed by a space and four
        // digits. For example, "AfterFX 1234" matches, while "AfterFX Beta" does not because the
        // pattern is anchored. The result keeps the table's order.
        return DocumentEditors
            .Where(e => names.Any(n => e.Exe.Any(x =>
                System.Text.RegularExpressions.Regex.IsMatch(n,
                    "^" + System.Text.RegularExpressions.Regex.Escape(x) + "( \\d{4})?$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))))
            .Select(e => e.Pretty).ToList();
    }

    /// <summary>Gelen parçaları düzenlemek için hangi düzenleyici açık olmalı?</summary>
    public static string? DocumentEditorFor(IEnumerable<string> running, IEnumerable<string> incoming)
    {
        // Extensions are lowercased to match the table, and a file without an extension gives "",
        // which matches no entry. Returns the first table entry that is running and owns an
        // incoming extension, or null.
        var exts = incoming.Select(f => Path.GetExtension(f).ToLowerInvariant()).ToHashSet();
        return DocumentEditors
            .Where(e => running.Contains(e.Pretty) && e.Ext.Any(exts.Contains))
            .Select(e => e.Pretty).FirstOrDefault();
    }

    /// <summary>
    /// Assignable field that takes a snapshot of all process names, using "" when a name can't be
    /// read. ToList materializes the names before the finally block disposes every process.
    /// </summary>
    internal static Func<IReadOnlyList<string>> RunningProcesses = () =>
    {
        var all = Process.GetProcesses();
        try { return all.Select(p => { try { return p.ProcessName; } catch { return ""; } }).ToList(); }
        finally { foreach (var p in all) p.Dispose(); }
    };

    /// <summary>Unity motor sürümü — projenin ProjectVersion.txt'de yazan sürümü.</summary>
    public static string? UnityVersion(string root)
    {
        try
        {
            // Lines are streamed and the first matching line returns. The prefix match is
            // case-sensitive, and a missing file is caught and gives null.
            foreach (var line in File.ReadLines(Path.Combine(root, "ProjectSettings", "ProjectVersion.txt")))
                if (line.StartsWith("m_EditorVersion:")) return line["m_EditorVersion:".Length..].Trim();
        }
        catch { }
        return null;
    }

    /// <summary>Unity editörünün kurulu olduğu yol. Önce Hub'ın kendi kaydı
    /// (secondaryInstallPath), sonra bilinen kurulum yeri.</summary>
    public static string? UnityEditor(string version)
    {
        var mac = OperatingSystem.IsMacOS();
        // Search bases in priority order, starting with the default Hub editor folder for the
        // current OS.
        var bases = new List<string>
        {
            mac ? "/Applications/Unity/Hub/Editor"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Unity", "Hub", "Editor"),
        };
        try
        {
            var cfg = Path.Combine(mac
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                    : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "UnityHub", "secondaryInstallPath.json");
            if (File.Exists(cfg))
            {
                var p = JsonSerializer.Deserialize<string>(File.ReadAllText(cfg));
                // The Hub file holds a JSON string literal, so it is deserialized as a string.
                // Inserting it at index 0 makes it searched before the default, and a null or
                // empty value is ignored.
                if (p is { Length: > 0 }) bases.Insert(0, p);
            }
        }
        catch { }
        return UnityEditorIn(bases, version, mac);
    }

    /// <summary>
    /// Looks in a version-named folder under each base, using the macOS app bundle binary or
    /// Editor\Unity.exe. The first executable that exists wins, and null means none was found.
    /// </summary>
    internal static string? UnityEditorIn(IEnumerable<string> bases, string version, bool mac)
    {
        foreach (var b in bases)
        {
            var exe = mac
                ? Path.Combine(b, version, "Unity.app", "Contents", "MacOS", "Unity")
                : Path.Combine(b, version, "Editor", "Unity.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    /// <summary>Projeyi motorunun editöründe açar; editör bulunamazsa klasörü
    /// açar. Dönen yazı bilgilendirme amaçlı.</summary>
    public static string Open(ProjectSetting p)
    {
        switch (Detect(p.LocalRoot))
        {
            case EngineKind.Unreal:
                // Detect returned Unreal only after finding a .uproject here. If there are
                // several, the first one GetFiles lists is opened.
                var uproject = Directory.GetFiles(p.LocalRoot, "*.uproject").First();
                var exe = UnrealTools.EditorFor(uproject, null);
                // With an editor path, the editor is started with the .uproject as its argument.
                // Otherwise the shell opens the .uproject with its associated application.
                if (exe != null)
                {
                    Process.Start(new ProcessStartInfo(exe) {
                        UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)!, ArgumentList = { uproject } });
                }
                else Process.Start(new ProcessStartInfo(uproject) { UseShellExecute = true });
                return L.T("Unreal açılıyor: {0}", Path.GetFileName(uproject));
            case EngineKind.Unity:
                // Sürümün kendi exe'siyle doğrudan açılıyor; sürüm kurulu
                // değilse klasör açılıp kullanıcı Hub'a yönlendiriliyor
                var uv = UnityVersion(p.LocalRoot);
                // Without a readable version, no executable is looked up, the folder is opened
                // instead, and the message gets an empty version.
                var uexe = uv == null ? null : UnityEditor(uv);
                if (uexe != null)
                {
                    Process.Start(new ProcessStartInfo(uexe) {
                        UseShellExecute = false, ArgumentList = { "-projectPath", p.LocalRoot } });
                    // uexe is non-null only when uv was non-null.
                    return L.T("Unity {0} açılıyor.", uv!);
                }
                Process.Start(new ProcessStartInfo(p.LocalRoot) { UseShellExecute = true });
                return L.T("Unity {0} bu bilgisayarda bulunamadı; Unity Hub'dan kur ya da projeyi Hub'dan aç. Klasör açıldı.", uv ?? "");
            default:
                Process.Start(new ProcessStartInfo(p.LocalRoot) { UseShellExecute = true });
                return L.T("Klasör açıldı.");
        }
    }

    /// <summary>
    /// Sürüm kontrolü için Unity proje ayarlarına dair öneriler:
    /// Force Text serileştirme ve Visible Meta Files.
    /// </summary>
    public static List<string> UnityAdvice(string root)
    {
        // Returns an empty list when EditorSettings.asset is missing. The serialization advice is
        // added only when the key is present but its value is not 2, the value the message pairs
        // with Force Text.
        var advice = new List<string>();
        try
        {
            var ed = Path.Combine(root, "ProjectSettings", "EditorSettings.asset");
            if (!File.Exists(ed)) return advice;
            var t = File.ReadAllText(ed);
            if (t.Contains("m_SerializationMode:") && !t.Contains("m_SerializationMode: 2"))
                advice.Add(L.T("Unity: Project Settings → Editor → Asset Serialization 'Force Text' olmalı; sahneler ve prefab'lar böylece okunabilir saklanır."));
            var vcs = Path.Combine(root, "ProjectSettings", "VersionControlSettings.asset");
            // The meta-file advice needs one of the mode keys and no "Visible Meta Files" text. It
            // reads VersionControlSettings.asset when that exists, and otherwise the
            // EditorSettings text.
            var vt = File.Exists(vcs) ? File.ReadAllText(vcs) : t; // eski projelerde EditorSettings'in içinde
            if ((vt.Contains("m_Mode:") || vt.Contains("m_ExternalVersionControlSupport:"))
                && !vt.Contains("Visible Meta Files"))
                advice.Add(L.T("Unity: Project Settings → Version Control → Mode 'Visible Meta Files' olmalı; yoksa başka bilgisayarda bağlantılar kopar."));
        }
        catch { }
        return advice;
    }
}
