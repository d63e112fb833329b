/*
 * Gets the embedded Blender add-on into every Blender installation this machine has, and keeps
 * those copies current. The first read of SourceDir unpacks the embedded resources into a folder
 * under AppSettings.Dir. Find merges two sources into one list of installs, newest first: Blender
 * executables (Chosen paths, platform locations, or ProgramsForTests when set) and version-named
 * folders under ConfigRoot. InstallAsync copies the unpacked folder into each install's
 * scripts/addons folder and, while no Blender is running, runs each known executable headless with
 * EnableScript. UpdateInstalled recopies only where an older add-on version is already present.
 * ConfigRoot, Chosen, ProgramsForTests and SourceDir are settable static state read by all of
 * these paths.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

/// <summary>Blender eklentisi: uygulamanın içinde gömülü gelen eklenti dosyaları ayar klasörüne
/// açılır, bulunan her Blender sürümünün eklenti klasörüne kopyalanır ve Blender'ın kendisine
/// açtırılır.</summary>
public static class BlenderAddon
{
    /// <summary>
    /// Used as the unpack folder name and as the folder under each Blender's scripts/addons;
    /// EnableScript spells the same name literally, so the two must agree.
    /// </summary>
    public const string Name = "pversion";

    /// <summary>Desteklenen en eski Blender sürümü.</summary>
    public static readonly Version Oldest = new(3, 6);

    /// <summary>
    /// Null until the first SourceDir read, which runs Unpack once; assigning SourceDir first
    /// points everything at another folder and skips unpacking.
    /// </summary>
    private static string? _source;

    /// <summary>Gömülü eklenti dosyalarının açıldığı klasör.</summary>
    public static string SourceDir { get => _source ??= Unpack(); set => _source = value; }

    /// <summary>Gömülü eklenti dosyalarını ayar klasörüne yazar; değişmeyenlere dokunmaz,
    /// artık gelmeyenleri siler.</summary>
    private static string Unpack()
    {
        // Errors below are logged, not thrown, and this path is still returned, so callers must
        // check that the folder exists, as InstallAsync does.
        string dir = Path.Combine(AppSettings.Dir, "blender-addon", Name);
        try
        {
            Directory.CreateDirectory(dir);
            var asm = typeof(BlenderAddon).Assembly;
            var resources = asm.GetManifestResourceNames()
                .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)).ToList();
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var resource in resources)
            {
                // Strips the prefix, so a resource "BlenderAddon/__init__.py" becomes the file
                // "__init__.py" directly inside dir.
                string rel = resource[ResourcePrefix.Length..];
                wanted.Add(rel);
                using var s = asm.GetManifestResourceStream(resource)!;
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                byte[] bytes = ms.ToArray();
                string dest = Path.Combine(dir, rel);
                // Each existing file is compared byte for byte and rewritten only when it is
                // missing or different.
                if (!File.Exists(dest) || !File.ReadAllBytes(dest).AsSpan().SequenceEqual(bytes))
                    File.WriteAllBytes(dest, bytes);
            }
            // Only top-level files are checked; a name not among the resources, compared
            // case-insensitively, is deleted so removed add-on files don't linger.
            foreach (var stale in Directory.GetFiles(dir))
                if (!wanted.Contains(Path.GetFileName(stale))) File.Delete(stale);
        }
        catch (Exception ex) { AppLog.Write("Blender eklentisi açılamadı: " + ex.Message); }
        return dir;
    }
    /// <summary>
    /// Matched ordinally, so the prefix is case-sensitive.
    /// </summary>
    private const string ResourcePrefix = "BlenderAddon/";

    /// <summary>Blender'a arka planda çalıştırılan Python: eklentiyi açar, ayarları kaydeder ve
    /// eklentinin açık olup olmadığını yazar.</summary>
    internal const string EnableScript =
        "import addon_utils, bpy; addon_utils.enable('pversion', default_set=True, persistent=True); "
        + "bpy.ops.wm.save_userpref(); "
        + "print('PVERSION-ENABLED' if 'pversion' in bpy.context.preferences.addons else 'PVERSION-NOT-ENABLED')";

    /// <summary>Blender'ın ayar kökü — Windows'ta
    /// %APPDATA%\Blender Foundation\Blender, ötekilerde kullanıcı ayar yeri.</summary>
    public static string ConfigRoot { get; set; } = DefaultConfigRoot();

    /// <summary>Denemelerde aranacak programların yerine geçen liste.</summary>
    public static IEnumerable<string>? ProgramsForTests { get; set; }

    /// <summary>Kullanıcının elle seçtiği Blender programları.</summary>
    public static List<string> Chosen { get; set; } = new();

    /// <summary>
    /// Parent of Blender's per-version folders, such as "4.2"; Find reads versions from those
    /// folder names.
    /// </summary>
    private static string DefaultConfigRoot()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Blender Foundation", "Blender");
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", "Application Support", "Blender");
        return Path.Combine(home, ".config", "blender");
    }

    /// <summary>Eklenti klasöründeki __init__.py'den okunan sürüm.</summary>
    public static Version? VersionIn(string addonDir)
    {
        try
        {
            // Reads the add-on's version tuple from its __init__.py; the first match of a line
            // like "version": (1, 4, 0) gives Version 1.4.0. A missing file, unreadable text, no
            // match or a number too large for int all give null.
            string manifest = Path.Combine(addonDir, "__init__.py");
            if (!File.Exists(manifest)) return null;
            var match = Regex.Match(File.ReadAllText(manifest), "\"version\"\\s*:\\s*\\(\\s*(\\d+)\\s*,\\s*(\\d+)\\s*,\\s*(\\d+)\\s*\\)");
            return match.Success
                ? new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value))
                : null;
        }
        catch { return null; }
    }

    /// <summary>Gelen eklentinin sürümü.</summary>
    public static Version? Carried => VersionIn(SourceDir);

    /// <summary>Kurulu Blender'lar, sürüme göre yenisi önce. Programı bulunanların yanına
    /// yalnızca ayar klasörü olan sürümler de eklenir.</summary>
    public static List<Install> Find()
    {
        // Keyed by two-part version; when several executables report the same version, the first
        // seen wins, and Programs yields Chosen paths first.
        var programs = new Dictionary<Version, string?>();   // version → executable, null when unknown
        foreach (string exe in ProgramsForTests ?? Programs())
        {
            var version = ProgramVersion(exe);
            // Executables whose version can't be read or is older than 3.6 are ignored.
            if (version is null || version < Oldest) continue;
            if (!programs.TryGetValue(version, out var seen) || seen is null) programs[version] = exe;
        }
        try
        {
            // Adds versions that have only a settings folder, such as "4.2" parsing to 4.2; names
            // like "config" fail to parse and are skipped. These entries get a null program and so
            // are copied to but never enabled.
            if (Directory.Exists(ConfigRoot))
                foreach (string dir in Directory.GetDirectories(ConfigRoot))
                    if (Version.TryParse(Path.GetFileName(dir), out var version)
                        && version >= Oldest && !programs.ContainsKey(version))
                        programs[version] = null;
        }
        catch (Exception ex) { AppLog.Write("Blender ayar klasörü okunamadı: " + ex.Message); }

        return programs.OrderByDescending(x => x.Key)
            .Select(x =>
            {
                // ToString(2) turns 4.2 into "4.2", the folder name Blender uses; Addon is the
                // version of any add-on already installed there, or null.
                var config = Path.Combine(ConfigRoot, x.Key.ToString(2));
                return new Install(x.Key, config, x.Value,
                    VersionIn(Path.Combine(config, "scripts", "addons", Name)));
            }).ToList();
    }

    /// <summary>Kullanıcının seçtiği programı (macOS'ta .app paketini de) sürümüyle döndürür;
    /// sürümü okunamıyorsa null.</summary>
    public static (string Program, Version Version)? Pick(string path)
    {
        // A macOS bundle path such as Blender.app is turned into its inner executable; null when
        // that file is missing or no version folder sits beside it.
        var program = path.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(path, "Contents", "MacOS", "Blender")
            : path;
        if (!File.Exists(program) || ProgramVersion(program) is not { } version) return null;
        return (program, version);
    }

    /// <summary>Steam'in libraryfolders.vdf dosyasındaki kütüphane klasörleri.</summary>
    internal static IEnumerable<string> SteamLibraries(string vdf)
        => Regex.Matches(vdf, "\"path\"\\s+\"([^\"]+)\"").Select(m => m.Groups[1].Value.Replace(@"\\", @"\"));

    /// <summary>Bu bilgisayarda muhtemel Blender programları: elle seçilenler, resmi kurulum,
    /// Steam kütüphaneleri ve macOS'ta Uygulamalar klasörü.</summary>
    private static IEnumerable<string> Programs()
    {
        var found = new List<string>();

        // Missing files are skipped and duplicates are dropped case-insensitively, keeping the
        // order Chosen paths, then platform locations.
        void Add(string p) { if (File.Exists(p) && !found.Contains(p, StringComparer.OrdinalIgnoreCase)) found.Add(p); }

        foreach (string p in Chosen) Add(p);

        if (OperatingSystem.IsWindows())
        {
            // Empty folder paths are dropped, and Distinct keeps the same root from being scanned
            // twice when both names resolve alike.
            var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Where(x => x.Length > 0).Distinct().ToList();
            foreach (string root in roots)
            {
                string official = Path.Combine(root, "Blender Foundation");
                // Each subfolder of Blender Foundation, for example one per installed release, is
                // checked for blender.exe; errors are swallowed so one unreadable root doesn't
                // stop the scan.
                try
                {
                    if (Directory.Exists(official))
                        foreach (string dir in Directory.GetDirectories(official))
                            Add(Path.Combine(dir, "blender.exe"));
                }
                catch { }
                // Default Steam location under this root, followed by every extra library listed
                // in libraryfolders.vdf.
                Add(Path.Combine(root, "Steam", "steamapps", "common", "Blender", "blender.exe"));
                try
                {
                    string vdf = Path.Combine(root, "Steam", "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (string library in SteamLibraries(File.ReadAllText(vdf)))
                            Add(Path.Combine(library, "steamapps", "common", "Blender", "blender.exe"));
                }
                catch { }
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // System-wide and per-user Applications folders, looking for bundles named
            // Blender*.app.
            foreach (string applications in new[] { "/Applications", Path.Combine(home, "Applications") })
                try
                {
                    if (Directory.Exists(applications))
                        foreach (string app in Directory.GetDirectories(applications, "Blender*.app"))
                            Add(Path.Combine(app, "Contents", "MacOS", "Blender"));
                }
                catch { }
        }
        return found;
    }

    /// <summary>Programın yanındaki "4.2" gibi sürüm klasörlerinden okunan Blender sürümü.
    /// Ayar klasörü bu sayede bulunur.</summary>
    public static Version? ProgramVersion(string exe)
    {
        try
        {
            string? dir = Path.GetDirectoryName(exe);
            // on macOS the executable sits in Contents/MacOS; versions live in Contents/Resources
            if (OperatingSystem.IsMacOS() && dir is not null
                && dir.EndsWith(Path.Combine("Contents", "MacOS"), StringComparison.Ordinal))
                dir = Path.Combine(Path.GetDirectoryName(dir)!, "Resources");
            // Picks the highest subfolder named as a two-part version: "4.2" counts, "4.2.1" is
            // rejected because Build is set, and "datafiles" doesn't parse. Two-part only, so the
            // result matches the keys built from ConfigRoot folder names. Any failure, including a
            // null folder, gives null.
            return Directory.GetDirectories(dir!).Select(d =>
                {
                    if (!Version.TryParse(Path.GetFileName(d), out var v) || v.Build >= 0) return null;
                    return v;
                }).Where(v => v is not null).Select(v => v!).OrderByDescending(v => v).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Blender şu an açık mı?</summary>
    public static bool Running()
    {
        // The process name differs by platform; if the query fails, Blender is treated as not
        // running.
        try { return Process.GetProcessesByName(OperatingSystem.IsMacOS() ? "Blender" : "blender").Length > 0; }
        catch { return false; }
    }

    /// <summary>Eklentiyi bulunan her Blender'ın eklenti klasörüne kopyalar ve Blender açık
    /// değilse açmayı dener.</summary>
    /// <param name="enable">Açma işi; verilmezse Blender arka planda çalıştırılır.</param>
    public static async Task<Outcome> InstallAsync(Func<Install, Task<bool>>? enable = null, CancellationToken ct = default)
    {
        // This first read of SourceDir may unpack; a missing folder means unpacking failed.
        if (!Directory.Exists(SourceDir))
            return new Outcome(Result.Failed,
                L.T("Blender eklentisi uygulamanın yanında bulunamadı; uygulamayı yeniden kur."), 0, 0);

        var all = Find();
        if (all.Count == 0)
            return new Outcome(Result.NoBlender,
                L.T("Bu bilgisayarda Blender bulunamadı (3.6 ya da daha yenisi gerekir)."), 0, 0);

        // Checked once up front: if any Blender is open, every install is only copied and no
        // enable is tried.
        bool open = Running();
        int copied = 0, enabled = 0;
        var failed = new List<string>();

        foreach (var install in all)
        {
            // A failed copy is recorded and that install's enable step is skipped.
            try { Copy(SourceDir, install.AddonDir); copied++; }
            catch (Exception ex) { failed.Add(install.Text + ": " + ex.Message); continue; }

            if (open || install.Program is null) continue;
            // Installs are enabled one after another, each awaited before the next; the enable
            // argument replaces EnableAsync.
            if (await (enable ?? EnableAsync)(install)) enabled++;
            else failed.Add(L.T("{0}: açılamadı", install.Text));
        }

        AppLog.Write($"Blender eklentisi: {copied} sürüme kopyalandı, {enabled} sürümde açıldı"
                     + (failed.Count > 0 ? "; " + string.Join("; ", failed) : ""));
        var versions = string.Join(", ", all.Select(b => b.Version.ToString(2)));
        // Order matters: no copies means Failed; otherwise an open Blender means BlenderOpen with
        // zero enabled; otherwise fewer enabled than copied, including settings-only installs,
        // gets the hint message. For example, 3 copied and 2 enabled gives Installed with that
        // hint.
        if (copied == 0)
            return new Outcome(Result.Failed, L.T("Blender eklentisi kurulamadı: {0}", string.Join("; ", failed)), 0, 0);
        if (open)
            return new Outcome(Result.BlenderOpen,
                L.T("Eklenti Blender {0} için kopyalandı; Blender açık olduğu için açılamadı. Blender'ı kapatıp yeniden kur'a bas ya da Blender'da Tercihler → Eklentiler'de PVersion'u aç.", versions), copied, 0);
        if (enabled < copied)
            return new Outcome(Result.Installed,
                L.T("Eklenti Blender {0} için kuruldu. Açılmadığı sürümde Tercihler → Eklentiler'de PVersion'u aç.", versions), copied, enabled);
        return new Outcome(Result.Installed,
            L.T("Eklenti Blender {0} için kuruldu ve açıldı. Blender'da N tuşuyla kenar çubuğunu açınca PVersion sekmesi görünür.", versions), copied, enabled);
    }

    /// <summary>Uygulama açılışında: eski sürümü kurulu olan Blender'larda eklentiyi yeniler.</summary>
    public static int UpdateInstalled()
    {
        // Carried may unpack; without a readable carried version nothing is done.
        var carried = Carried;
        if (carried is null) return 0;
        int updated = 0;
        // Only installs that already have an add-on with a known, lower version are recopied:
        // carried 1.3.0 over installed 1.2.5 is copied, over 1.3.0 skipped, and an install without
        // the add-on is never touched here.
        foreach (var install in Find().Where(b => b.Addon is { } v && v < carried))
            try { Copy(SourceDir, install.AddonDir); updated++; }
            catch (Exception ex) { AppLog.Write($"Blender eklentisi güncellenemedi ({install.Text}): " + ex.Message); }
        if (updated > 0) AppLog.Write($"Blender eklentisi {carried.ToString(3)} sürümüne güncellendi ({updated} Blender sürümü).");
        return updated;
    }

    /// <summary>Eklenti dosyalarını hedefe kopyalar; hedefteki __pycache__ silinir, kaynaktaki
    /// __pycache__ atlanır.</summary>
    private static void Copy(string from, string to)
    {
        // Only the target's __pycache__ is cleared; other target files missing from the source
        // stay in place, and the rest are overwritten.
        Directory.CreateDirectory(to);
        string pycache = Path.Combine(to, "__pycache__");
        if (Directory.Exists(pycache)) Directory.Delete(pycache, recursive: true);

        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(from, file);
            // Any path segment named __pycache__ excludes the file, at any depth.
            if (rel.Split(Path.DirectorySeparatorChar).Contains("__pycache__")) continue;
            string dest = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>Eklentiyi Blender'ı arka planda çalıştırarak açtırır; 90 saniyede bitmezse
    /// Blender kapatılır.</summary>
    private static async Task<bool> EnableAsync(Install b)
    {
        try
        {
            var psi = new ProcessStartInfo(b.Program!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            // ArgumentList passes the script as a single argument, so its quotes and spaces need
            // no escaping.
            foreach (var a in new[] { "--background", "--python-expr", EnableScript }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Both pipes are read while Blender runs so neither fills and stalls it; standard
            // error is read but discarded.
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // After 90 seconds the whole process tree is killed and a TimeoutException is thrown,
            // which the outer catch logs and turns into false.
            try { await p.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { }; throw new TimeoutException("Blender 90 saniyede bitmedi"); }
            string text = await output;
            // The script prints either marker; "PVERSION-NOT-ENABLED" doesn't contain
            // "PVERSION-ENABLED", so this test tells them apart. The last output line is logged on
            // failure.
            if (!text.Contains("PVERSION-ENABLED"))
                AppLog.Write("Blender eklentisi açılamadı (" + b.Text + "): " + Last(text));
            return text.Contains("PVERSION-ENABLED");
        }
        catch (Exception ex) { AppLog.Write("Blender eklentisi açılamadı (" + b.Text + "): " + ex.Message); return false; }
    }

    /// <summary>
    /// Last non-empty output line, trimmed; empty output gives "".
    /// </summary>
    private static string Last(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";

    /// <summary>
    /// Set only by InstallAsync, following the branch order there.
    /// </summary>
    public enum Result { Installed, NoBlender, BlenderOpen, Failed }
    /// <summary>
    /// Program is null for a version found only through its settings folder; Addon is null when no
    /// add-on is installed or its version can't be read.
    /// </summary>
    public sealed record Install(Version Version, string ConfigDir, string? Program, Version? Addon)
    {
        /// <summary>Bu sürümün eklenti klasörü.</summary>
        public string AddonDir => Path.Combine(ConfigDir, "scripts", "addons", BlenderAddon.Name);
        /// <summary>Gösterilecek ad, ör. "Blender 4.2".</summary>
        public string Text => "Blender " + Version.ToString(2);
    }
    /// <summary>
    /// Copied and Enabled count installs; Failed and NoBlender always report zero for both.
    /// </summary>
    public sealed record Outcome(Result Result, string Message, int Copied, int Enabled);
}
