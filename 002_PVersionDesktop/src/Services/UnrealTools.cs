/*
 * Finds Unreal Engine installs on Windows from the launcher's JSON list, two registry keys and the
 * Program Files "UE_*" folders. It matches one of them to a project's .uproject EngineAssociation
 * and runs UnrealEditor-Cmd without a window. RenameInUnreal turns asset and folder naming issues
 * into a Python script of rename calls and writes it to the app settings folder. It then checks
 * the script plugins with Plugin and runs the editor through RunEditor, followed by a second
 * ResavePackages run that fixes up redirectors. RunEditor streams stdout, kills the process tree
 * after SilenceLimit of silence or on cancel, and appends everything to LogFile.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PVersion.Desktop.Services;

/// <summary>Unreal projeleri için yardımcılar.
/// Asıl iş Unreal içinde Unreal'ın kendi Python'u ile yapılır.</summary>
public static class UnrealTools
{
    /// <summary>Betik eklentileri. Birincisi olmadan betik çalışmaz.</summary>
    internal static readonly string[] ScriptPlugins = ["PythonScriptPlugin", "EditorScriptingUtilities"];

    /// <summary>Unreal bu süre hiç çıktı üretmezse artık yanıt vermiyordur;
    /// süreç kapatılır.</summary>
    internal static TimeSpan SilenceLimit = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Only the top level of root is searched, and the first match is returned; GetFiles gives no
    /// guaranteed order when there are several .uproject files. A missing folder or an enumeration
    /// error gives null.
    /// </summary>
    public static string? ProjectFile(string root)
    {
        try { return Directory.Exists(root) ? Directory.GetFiles(root, "*.uproject").FirstOrDefault() : null; }
        catch { return null; }
    }

    /// <summary>
    /// Missing is only returned when an engine root was given and no descriptor for the plugin was
    /// found under it; Off and On describe the project's own setting.
    /// </summary>
    public enum PluginState { Missing, Off, On }
    /// <summary>
    /// Id is whatever the source used as a key (a version such as "5.4", or another string such as
    /// a GUID); Dir is the engine root that holds Engine\Binaries.
    /// </summary>
    public sealed record Install(string Id, string Dir);

    /// <summary>Bilgisayarda kurulu Unreal motorları. Epic'in kendi kayıtları ve
    /// standart kurulum yeri birleştirilir.</summary>
    public static List<Install> Installs()
    {
        // The four sources are appended in order with no de-duplication, so one engine may appear
        // several times; order matters because EngineDirFor returns the first matching existing
        // folder. Each source has its own catch, so one failing source does not stop the others.
        var found = new List<Install>();

        // Epic Games Launcher'ın tuttuğu liste - motorlar burada
        try
        {
            var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                 "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
            // LauncherInstalled.dat holds JSON, which LauncherInstalls parses.
            if (File.Exists(f)) found.AddRange(LauncherInstalls(File.ReadAllText(f)));
        }
        catch { }

        // Kurucu (msi) kaydı
        try
        {
            // Each subkey name becomes the Id; only non-empty InstalledDirectory values are kept.
            using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EpicGames\Unreal Engine");
            if (root != null)
                foreach (var name in root.GetSubKeyNames())
                {
                    using var k = root.OpenSubKey(name);
                    if (k?.GetValue("InstalledDirectory") is string dir && dir.Length > 0)
                        found.Add(new Install(name, dir));
                }
        }
        catch { }

        // Kaynaktan derlenen (kaynak kodu bağlı) sürüm
        try
        {
            // Here the value name is the Id and the value data is the engine folder.
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Epic Games\Unreal Engine\Builds");
            if (k != null)
                foreach (var name in k.GetValueNames())
                    if (k.GetValue(name) is string dir && dir.Length > 0) found.Add(new Install(name, dir));
        }
        catch { }

        try
        {
            // A folder named "UE_5.4" gives Id "5.4" by dropping its first three characters.
            var epicGames = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Epic Games");
            if (Directory.Exists(epicGames))
                foreach (var d in Directory.GetDirectories(epicGames, "UE_*"))
                    found.Add(new Install(Path.GetFileName(d)[3..], d));
        }
        catch { }

        return found;
    }

    /// <summary>Launcher'ın listesinden çıkarır. Bilinmeyen alanlar atlanır.</summary>
    internal static List<Install> LauncherInstalls(string json)
    {
        var list = new List<Install>();
        try
        {
            // Trailing commas and comments are tolerated; malformed JSON ends in the catch below
            // and returns the empty list.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (!doc.RootElement.TryGetProperty("InstallationList", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string field becomes "", so the check below skips the entry.
                var app = item.TryGetProperty("AppName", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";
                var dir = item.TryGetProperty("InstallLocation", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "";
                // For example, AppName "UE_5.3" with a non-empty location gives Install("5.3",
                // location); entries whose AppName lacks the "UE_" prefix are dropped.
                if (app.StartsWith("UE_", StringComparison.OrdinalIgnoreCase) && dir.Length > 0)
                    list.Add(new Install(app[3..], dir));
            }
        }
        catch { }
        return list;
    }

    /// <summary>Projeyi hangi motorla açmak gerektiğini yazan .uproject içindeki parmak izi.
    /// Motorun adı değil: sürüm adı ("5.4"), bazen kaynaktan derlenen motorlarda bunun yerine
    /// bir GUID yazıyor. İkisini de tanır.</summary>
    public static string? Association(string uproject)
    {
        try
        {
            // A missing file, invalid JSON or a non-string EngineAssociation all give null.
            using var doc = JsonDocument.Parse(File.ReadAllText(uproject), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return doc.RootElement.TryGetProperty("EngineAssociation", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Projenin hangi motorla açıldığını bul. Sürüm yazıyorsa aynı sürüm (5.4.1,
    /// 5.4.2... hepsi 5.4'ü açar), yoksa GUID. Hiçbiri yoksa null.</summary>
    public static string? EngineDirFor(string? association, IEnumerable<Install> installs)
    {
        // Removes surrounding braces and case, so "{ABC-1}" and "abc-1" compare equal.
        static string Guid(string s) => s.Trim().Trim('{', '}').ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(association)) return null;
        var a = association.Trim();
        // own is set only for a dotted version such as "5.4" or "5.4.1"; otherwise, or when
        // parsing gives null, the association is compared as an id through Guid.
        var own = Regex.IsMatch(a, @"^\d+\.\d+(\.\d+)?$") ? UnrealVersion.Parse(a) : null;

        foreach (var i in installs)
            try
            {
                // Entries whose folder does not exist are skipped, and an exception on one entry
                // is swallowed so the search continues.
                if (string.IsNullOrEmpty(i.Dir) || !Directory.Exists(i.Dir)) continue;
                // Yalnızca sürüm numarası olan kurulumlar sürümle karşılaştırılır
                var same = own != null
                    ? i.Id is var v && UnrealVersion.Parse(v) is { } pv && pv.Major == own.Major && pv.Minor == own.Minor
                        && Regex.IsMatch(i.Id.Trim(), @"^\d+\.\d+(\.\d+)?$")
                    : Guid(i.Id) == Guid(a);
                // For example, association "5.4" matches an install with Id "5.4.2" because Major
                // and Minor agree; an install whose Id is not itself a dotted version never
                // matches a version association. The first match in the given order wins.
                if (same) return i.Dir;
            }
            catch { }
        // Reached with no match, and also for an empty or whitespace association.
        return null;
    }

    /// <summary>Projeyi açan motorun yolu. Yoksa null.</summary>
    public static string? EditorFor(string uproject, IEnumerable<Install>? installs = null)
    {
        try
        {
            // Without a supplied list, Installs() rescans the registry and disk on every call.
            var dir = EngineDirFor(Association(uproject), installs ?? Installs());
            // The path is returned only if UnrealEditor.exe actually exists under
            // Engine\Binaries\Win64 of the matched root.
            var p = dir == null ? null : Path.Combine(dir, "Engine", "Binaries", "Win64", "UnrealEditor.exe");
            return p != null && File.Exists(p) ? p : null;
        }
        catch { return null; }
    }

    /// <summary>Betiği yürütecek UnrealEditor-Cmd.exe'yi bulur.
    /// 1) .uproject'in EngineAssociation'ı -> o sürümün köküne bak, kendi Cmd'sini al
    /// 2) Yoksa Epic'in kurulum kaydındaki tüm sürümler (en yeni önce), yine kendi kökünde
    /// 3) Son çare Program Files'taki UE_* dizinleri</summary>
    public static string? EditorCmd(string uproject)
    {
        // The raw association is also used in step 2 for an exact match against registry subkey
        // names.
        var want = Association(uproject);

        // 1) Projenin kendi sürümü
        try
        {
            // Step 1 relies on the same matching as EditorFor but looks for the Cmd executable.
            var engine = EngineDirFor(want, Installs());
            if (engine != null)
            {
                var exact = Path.Combine(engine, "Engine", "Binaries", "Win64", "UnrealEditor-Cmd.exe");
                if (File.Exists(exact)) return exact;          // En doğru: projenin yazdığı sürüm
            }
        }
        catch { }

        // 2) Kurulu tüm sürümler
        var dirs = new List<string>();
        try
        {
            // Subkey names are sorted descending as plain strings, so "5.4" comes before "5.3",
            // but "5.9" also comes before "5.10".
            using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EpicGames\Unreal Engine");
            if (root != null)
                foreach (var name in root.GetSubKeyNames().OrderByDescending(x => x))
                {
                    using var k = root.OpenSubKey(name);
                    if (k?.GetValue("InstalledDirectory") is string dir)
                    {
                        // The subkey named exactly like the association is moved to the front of
                        // the candidates.
                        if (name == want) dirs.Insert(0, dir);
                        else dirs.Add(dir);
                    }
                }
        }
        catch { }

        // 3) Conventional install
        try
        {
            var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Epic Games");
            // Program Files folders are appended after the registry entries, also in descending
            // name order.
            if (Directory.Exists(f)) dirs.AddRange(Directory.GetDirectories(f, "UE_*").OrderByDescending(x => x));
        }
        catch { }

        // The first candidate that has UnrealEditor-Cmd.exe wins, so a project can run on a
        // different engine version than its association when its own engine has no Cmd executable.
        foreach (var d in dirs)
        {
            var cmd = Path.Combine(d, "Engine", "Binaries", "Win64", "UnrealEditor-Cmd.exe");
            if (File.Exists(cmd)) return cmd;
        }
        return null;
    }

    /// <summary>Bu eklenti bu projede açık mı? Motor kökü verilmişse önce eklentinin motorda
    /// olup olmadığına bakar, sonra .uproject içindeki Plugins listesine.</summary>
    public static PluginState Plugin(string uproject, string? engineDir, string name)
    {
        // Keeps the found descriptor path so its EnabledByDefault can be read when the project
        // does not list the plugin.
        string? uplugin = null;
        if (engineDir != null)
        {
            // Checks the usual direct locations first, for example
            // Engine\Plugins\Experimental\PythonScriptPlugin\PythonScriptPlugin.uplugin.
            var pl = Path.Combine(engineDir, @"Engine\Plugins");
            foreach (var d in new[] { Path.Combine(pl, "Experimental", name), Path.Combine(pl, "Editor", name), Path.Combine(pl, name) })
                if (File.Exists(Path.Combine(d, name + ".uplugin"))) { uplugin = Path.Combine(d, name + ".uplugin"); break; }
            // Marketplace'ten kurulu olanlar başka klasörlere inebilir; tüm alt klasörlerde aranır
            if (uplugin == null)
                try { uplugin = Directory.Exists(pl) ? Directory.EnumerateFiles(pl, name + ".uplugin", SearchOption.AllDirectories).FirstOrDefault() : null; }
                catch { }
            // With an engine root but no descriptor anywhere under Engine\Plugins, the project
            // file is not read at all.
            if (uplugin == null) return PluginState.Missing;
        }

        // Projede açık mı?
        try
        {
            // The first Plugins entry whose Name matches case-insensitively decides: Enabled true
            // gives On, while false, a missing Enabled or any other value gives Off.
            using var doc = JsonDocument.Parse(File.ReadAllText(uproject), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.TryGetProperty("Plugins", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var pl in arr.EnumerateArray())
                    if (pl.TryGetProperty("Name", out var n) && string.Equals(n.GetString(), name, StringComparison.OrdinalIgnoreCase))
                        return pl.TryGetProperty("Enabled", out var e) && e.ValueKind == JsonValueKind.True ? PluginState.On : PluginState.Off;
        }
        catch { }
        // Listede yoksa eklentinin kendi varsayılanı belirler
        try
        {
            // Reached only when the project has no entry for the plugin; uplugin is null when no
            // engine root was given, so that case ends as Off.
            if (uplugin != null)
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(uplugin), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.TryGetProperty("EnabledByDefault", out var e) && e.ValueKind == JsonValueKind.True) return PluginState.On;
            }
        }
        catch { }
        // Also the result when the descriptor cannot be read or lacks EnabledByDefault true.
        return PluginState.Off;
    }

    /// <summary>
    /// Climbs four levels from ...\Engine\Binaries\Win64\UnrealEditor-Cmd.exe, for example
    /// C:\UE\Engine\Binaries\Win64\UnrealEditor-Cmd.exe gives C:\UE.
    /// </summary>
    internal static string? EngineDir(string editorCmd)
        => Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(editorCmd))));

    /// <summary>
    /// Used when the editor output has no LogPython line, which is taken as a sign the script never
    /// ran.
    /// </summary>
    public static string PythonOffText => L.T("Unreal'da Python Editor Script Plugin kapalı; Edit → Plugins'ten açıp Unreal'ı yeniden başlat, sonra yeniden dene.");

    /// <summary>Proje klasöründeki bir yol -> Unreal'daki /Game/... yolu</summary>
    private static string? GamePath(string root, string fullPath)
    {
        // Only paths under root\Content map to /Game; the prefix test ignores case.
        var content = Path.Combine(root, "Content");
        if (!fullPath.StartsWith(content, StringComparison.OrdinalIgnoreCase)) return null;
        // For example, root\Content\Props\SM_Box.uasset gives rel "Props/SM_Box.uasset" and
        // finally "/Game/Props/SM_Box".
        var rel = fullPath[content.Length..].TrimStart('\\', '/').Replace('\\', '/');
        var ext = Path.GetExtension(rel);
        // A folder path without an extension keeps its last segment unchanged.
        if (ext.Length > 0) rel = rel[..^ext.Length];
        return $"/Game/{rel}";
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again; it's becomes 'it\'s'.
    /// </summary>
    private static string Py(string s) => $"'{s.Replace("\\", "\\\\").Replace("'", "\\'")}'";

    /// <summary>Kontrolleri geçenleri Unreal'ın kendi renamer'ı ile yeniden adlandırır,
    /// sonra kalan yönlendirmeleri motor içinden temizler.</summary>
    public static async Task<(bool ok, string message)> RenameInUnreal(string root,
        IEnumerable<NameCheck.Issue> issues, IProgress<string>? log, CancellationToken ct = default)
    {
        var uproject = ProjectFile(root);
        if (uproject == null) return (false, L.T("klasörde Unreal projesi (.uproject) yok"));
        var cmd = EditorCmd(uproject);
        if (cmd == null) return (false, L.T("Unreal Engine bu bilgisayarda bulunamadı"));

        // Only asset and folder issues go to Unreal; an empty list counts as success with nothing
        // to do.
        var list = issues.Where(i => i.IsAsset || i.IsDir).ToList();
        if (list.Count == 0) return (true, L.T("Unreal'da yeniden adlandırılacak bir şey yok"));

        // The script counts successes and failures, logs each result with an OK or HATA prefix,
        // and ends with the PVERSION_RENAME_DONE line that is searched for below.
        var python = new StringBuilder();
        python.AppendLine("import unreal");
        python.AppendLine("lib = unreal.EditorAssetLibrary");
        python.AppendLine("ok = 0; bad = 0");

        // Dosyalar önce; içinde oldukları klasörler sonra. Yoksa eski klasör yolu artık yok.
        foreach (var i in list.Where(i => i.IsAsset).OrderByDescending(i => i.FullPath.Length))
        {
            // Paths outside Content are skipped without a message.
            var from = GamePath(root, i.FullPath);
            if (from == null) continue;
            // Keeps the parent path and takes the suggested name without extension, so
            // "/Game/Props/box" with Suggested "SM_Box.uasset" becomes "/Game/Props/SM_Box".
            var to = from[..(from.LastIndexOf('/') + 1)] + Path.GetFileNameWithoutExtension(i.Suggested);
            python.AppendLine($"r = lib.rename_asset({Py(from)}, {Py(to)}); ok += 1 if r else 0; bad += 0 if r else 1; unreal.log(('OK ' if r else 'HATA ') + {Py(from)} + ' -> ' + {Py(to)})");
        }
        // Longer paths come first, so nested folders are renamed before their parents while their
        // old paths still exist.
        foreach (var i in list.Where(i => i.IsDir).OrderByDescending(i => i.FullPath.Length))
        {
            var from = GamePath(root, i.FullPath);
            if (from == null) continue;
            // A folder's Suggested name is used as it stands, with no extension removed.
            var to = from[..(from.LastIndexOf('/') + 1)] + i.Suggested;
            python.AppendLine($"r = lib.rename_directory({Py(from)}, {Py(to)}); ok += 1 if r else 0; bad += 0 if r else 1; unreal.log(('OK ' if r else 'HATA ') + {Py(from)} + ' -> ' + {Py(to)})");
        }
        python.AppendLine("unreal.log('PVERSION_RENAME_DONE ok=%d bad=%d' % (ok, bad))");

        // The script is overwritten at a fixed path on each run and written as UTF-8 without a
        // byte order mark.
        var script = Path.Combine(AppSettings.Dir, "unreal-rename.py");
        Directory.CreateDirectory(AppSettings.Dir);
        File.WriteAllText(script, python.ToString(), new UTF8Encoding(false));

        // Betik eklentileri motorda var mı, projede açık mı? Projede kapalı olanlar
        // yalnızca bu çalıştırma için açılır.
        var engine = EngineDir(cmd);
        // Both script plugins are checked against the engine root derived from the Cmd path.
        var plugins = ScriptPlugins.ToDictionary(n => n, n => Plugin(uproject, engine, n));
        // Only a missing Python plugin stops the run; a missing EditorScriptingUtilities is
        // neither enabled nor treated as fatal.
        if (plugins["PythonScriptPlugin"] == PluginState.Missing)
            return (false, L.T("Bu Unreal kurulumunda Python Editor Script Plugin yok; Epic Games Launcher'da motorun seçeneklerine bak."));
        var missing = plugins.Where(s => s.Value == PluginState.Off).Select(s => s.Key).ToList();
        var args = new List<string> { "-ExecutePythonScript=" + script };
        if (missing.Count > 0)
        {
            args.Add("-EnablePlugins=" + string.Join(",", missing));
            AppLog.Write("Unreal eklentileri projede kapalı, bu çalıştırma için açılıyor: " + string.Join(", ", missing));
        }

        log?.Report(L.T("Unreal arka planda açılıyor; bir iki dakika sürer…"));
        // The exit code is ignored; success is judged only from the output lines.
        var (_, lines, stalled) = await RunEditor(cmd, uproject, args.ToArray(), log, ct);

        // The last marker line is used if several appear.
        var done = lines.LastOrDefault(l => l.Contains("PVERSION_RENAME_DONE"));
        if (done is null)
        {
            // With no LogPython line at all, Python is assumed not to have loaded, and a stall
            // note is added if the silence limit killed the editor.
            var pyStarted = lines.Any(l => l.Contains("LogPython"));
            if (!pyStarted) return (false, PythonOffText + (stalled ? " " + L.T("(Unreal uzun süre yanıt vermedi ve kapatıldı.)") : "") + "\n" + L.T("Tam kayıt: {0}", LogFile));
            // Shows at most eight error-like lines, leaving out callstack lines.
            var errors = lines.Where(l => (l.Contains("Error:") || l.Contains("Fatal") || l.Contains("Assertion") || l.Contains("LogPython")) && !l.Contains("Callstack")).Take(8);
            return (false, L.T("Unreal betiği tamamlamadı. Tam kayıt: {0}", LogFile) + "\n" + string.Join("\n", errors));
        }
        // For example, a marker ending "ok=3 bad=0" gives bad 0; any other count makes the result
        // a failure.
        var bad = done.Contains("bad=0") ? 0 : 1;

        // Yönlendirmeleri temizle
        log?.Report(L.T("Yönlendirmeler temizleniyor…"));
        // The second run resaves packages to resolve redirectors left by the renames; it runs even
        // after failed renames, its output is not forwarded, and its result is ignored.
        await RunEditor(cmd, uproject,
            ["-run=ResavePackages", "-fixupredirects", "-autocheckout", "-projectonly", "-unattended"], null, ct);

        // Each output line that contains " -> " and one of the "OK " or "HATA " markers is cut from
        // that marker onward. Otherwise the engine's log prefix would stay in the text. Other
        // engine lines with an arrow are left out.
        var renamedLines = lines.Where(l => l.Contains(" -> ") && (l.Contains("OK ") || l.Contains("HATA "))).Select(l => l[(l.IndexOf("OK ") >= 0 ? l.IndexOf("OK ") : l.IndexOf("HATA "))..]).ToList();
        // The message lists the per-rename lines from the first run only.
        return (bad == 0, string.Join("\n", renamedLines));
    }

    /// <summary>
    /// Lives beside the script; RunEditor appends to it after every run.
    /// </summary>
    public static string LogFile => Path.Combine(AppSettings.Dir, "unreal-rename.log");

    /// <summary>
    /// Packages are recognized only by the .uasset or .umap extension.
    /// </summary>
    private static bool IsPackage(string path)
        => path.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".umap", StringComparison.OrdinalIgnoreCase);

    /// <summary>Paket bir yönlendirme (ObjectRedirector) mi?</summary>
    public static bool IsRedirector(string path)
    {
        // Reads at most the first 64 KiB, or the whole file if smaller, and looks for the ASCII
        // text ObjectRedirector; sharing flags let the file be read while others have it open, and
        // any I/O error gives false.
        if (!IsPackage(path)) return false;
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[64 * 1024];
            int n = s.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            var header = buf.AsSpan(0, n);
            return header.IndexOf("ObjectRedirector"u8) >= 0;
        }
        catch { return false; }
    }

    /// <summary>Yeniden adlandırmadan sonra hâlâ eski yerinde duran paketleri bul.</summary>
    public static List<string> LeftAtOldNames(IEnumerable<NameCheck.Issue> renamed)
    {
        // The issues passed in are those already renamed, so a file still at FullPath is left at
        // its old name; for a folder, every package still under it counts, and duplicates are
        // removed ignoring case.
        var all = new List<string>();
        foreach (var i in renamed)
        {
            try
            {
                if (i.IsDir)
                {
                    if (Directory.Exists(i.FullPath))
                        all.AddRange(Directory.EnumerateFiles(i.FullPath, "*", SearchOption.AllDirectories).Where(IsPackage));
                }
                else if (i.IsAsset && File.Exists(i.FullPath))
                    all.Add(i.FullPath);
            } catch { }
        }
        return all.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>UnrealEditor-Cmd'yi çalıştırır, çıktıyı kaydeder. Sessizlik sınırı boyunca
    /// hiç çıktı üretmeyen süreç kesilir.</summary>
    private static async Task<(int code, List<string> lines, bool stalled)> RunEditor(string cmd, string uproject,
        string[] args, IProgress<string>? log, CancellationToken ct)
    {
        // stderr is redirected and drained separately so the editor cannot block on a full stderr
        // pipe.
        var psi = new ProcessStartInfo(cmd)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // The project comes first, then the caller's arguments, then default flags only when not
        // already present, so -unattended is not passed twice in the ResavePackages run.
        psi.ArgumentList.Add(uproject);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var a in new[] { "-unattended", "-nosplash", "-nopause", "-stdout", "-FullStdOutLogOutput", "-NoLogTimes" })
            if (!psi.ArgumentList.Contains(a)) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi)!;
        // A cancel ends the editor tree too; the awaits below throw and leave it running otherwise.
        using var killOnCancel = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
        var lines = new List<string>();
        // stderr is read to the end in the background, and its text is discarded.
        var errTask = p.StandardError.ReadToEndAsync(ct);
        var stalled = false;
        while (true)
        {
            var read = p.StandardOutput.ReadLineAsync(ct).AsTask();
            // Each line read races a fresh SilenceLimit delay, so the limit applies to silence
            // between lines, not to the whole run.
            if (await Task.WhenAny(read, Task.Delay(SilenceLimit, ct)) != read)
            {
                // If the delay ended because of cancellation, this throws instead of marking a
                // stall.
                ct.ThrowIfCancellationRequested();
                stalled = true;
                try { p.Kill(entireProcessTree: true); } catch { }
                // Awaiting the pending read after the kill observes its end or exception.
                try { await read; } catch { }
                break;
            }
            var line = await read;
            // null means stdout has closed.
            if (line == null) break;
            lines.Add(line);
            // Python lines, PVERSION_ markers and non-callstack error lines are reported as the
            // text after the first colon, so "LogPython: OK /Game/a -> /Game/b" becomes "OK
            // /Game/a -> /Game/b".
            if (line.Contains("LogPython") || line.Contains("PVERSION_")
                || ((line.Contains("Error:") || line.Contains("Fatal")) && !line.Contains("Callstack")))
                log?.Report(line[(line.IndexOf(':') + 1)..].Trim());
        }
        // The wait happens after stdout closes; after a stall the process has already been killed.
        await p.WaitForExitAsync(ct);
        try { await errTask; } catch { }

        try
        {
            // Appends a header with local time and arguments, every captured line, and a stall
            // note when needed; a failed write is ignored.
            File.AppendAllLines(LogFile, new[] { $"=== {DateTime.Now:yyyy-MM-dd HH:mm} {string.Join(" ", args)}" }
                .Concat(lines).Concat(stalled ? new[] { "=== PVersion: uzun süre çıktı yok, kapatıldı" } : []));
        }
        catch { }
        // ExitCode is read only after WaitForExitAsync has finished.
        return (p.ExitCode, lines, stalled);
    }
}
