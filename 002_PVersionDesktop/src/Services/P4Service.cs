/*
 * Wraps the p4 command-line client and the P4V desktop client for one project. Psi builds a p4
 * process that gets the project's port, user and optional workspace as explicit flags, has
 * inherited P4 variables removed and has P4IGNORE pointed at the app's own ignore file. Run
 * repeats a command once after Trust when the server fingerprint is rejected and a fingerprint is
 * stored. RunOnFiles passes file lists on stdin and sends non-ASCII names again as UTF-8. Other
 * members download the tools, install P4V elevated, write P4V's connection settings and manage the
 * plugin's files in the depot.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace PVersion.Desktop.Services;

/// <summary>
/// Calls the official p4 CLI for the selected project.
/// </summary>
public sealed partial class P4Service(AppSettings settings)
{
    private readonly AppSettings _settings = settings;

    /// <summary>
    /// UTF-8 without a byte-order mark, used for the second pass of RunOnFiles so no BOM bytes
    /// precede the first name in the list.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// The same name is a rule inside AppIgnoreRules and the second entry of IgnoreList, so the
    /// ignore file excludes itself.
    /// </summary>
    public const string AppIgnoreName = ".p4ignore.pversion";

    /// <summary>
    /// Rules are CRLF-separated and order matters: the final negated line re-includes plain .blend
    /// files that the wildcard line just before it excluded, so only backups and temporary saves
    /// stay ignored.
    /// </summary>
    internal const string AppIgnoreRules =
        "# PVersion uygulamasinin kurallari; uygulama bu dosyayi kendisi yazar, sunucuya gonderilmez.\r\n" +
        ".p4ignore.pversion\r\n" +
        "# Unreal: her kullanicinin kendi klasoru (Windows kullanici adiyla acilir)\r\n" +
        "Content/Developers/\r\n" +
        "# Premiere Pro ve After Effects'in her bilgisayarda kendi urettikleri\r\n" +
        "Adobe Premiere Pro Auto-Save/\r\n" +
        "Adobe Premiere Pro Video Previews/\r\n" +
        "Adobe Premiere Pro Audio Previews/\r\n" +
        "Adobe After Effects Auto-Save/\r\n" +
        "Media Cache/\r\n" +
        "Media Cache Files/\r\n" +
        "*.prlock\r\n" +
        "*.pek\r\n" +
        "*.cfa\r\n" +
        "# Blender: yedek kopyalar (.blend1, .blend2...) ve kaydederken yazilan gecici dosya (.blend@)\r\n" +
        "*.blend*\r\n" +
        "!*.blend\r\n";

    /// <summary>
    /// Set on the machine that tests the Unreal plugin of this very program, so what it ships stays unversioned there.
    /// </summary>
    internal const string TestPluginRules = "# Unreal eklentisi bu bilgisayarda deneniyor: sunucuya gonderilmez\r\nPlugins/PVersion/\r\n";

    /// <summary>
    /// AppIgnoreFor appends these only when Engine.Detect reports Unity; the leading slash anchors
    /// each folder to the workspace root, so folders with the same name deeper in the tree are
    /// still versioned.
    /// </summary>
    private const string UnityIgnoreRules =
        "# Unity: her bilgisayarda yeniden uretilir\r\n" +
        "/Library/\r\n" +
        "/Temp/\r\n" +
        "/Obj/\r\n" +
        "/Logs/\r\n" +
        "/UserSettings/\r\n" +
        "/MemoryCaptures/\r\n";

    /// <summary>
    /// P4IGNORE list used by every call we make.
    /// </summary>
    public static readonly string IgnoreList =
        AppSettings.Dir + Path.DirectorySeparatorChar + AppIgnoreName + ";.p4ignore.pversion";

    private static readonly Encoding Ansi = MakeAnsi();
    /// <summary>A sync error about one file: an open, write, rename or clobber that failed, or a transfer given up after retries.</summary>
    private static readonly Regex FailureLine = new(@"^(?:open for (?:read|write)|Can't clobber writable file|rename|unlink|chmod|write|mkdir)\b|after \d+ attempts", RegexOptions.IgnoreCase);
    private const string ShelfLabel = "PVersion rafi";
    public static readonly TimeSpan LongOpenAfter = TimeSpan.FromDays(14);
    private static readonly string[] RootScratch = Engine.ScratchFolders;

    /// <summary>
    /// Win32 call that returns the identifier of the active ANSI code page.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int GetACP();

    /// <summary>
    /// Win32 call that fills the I/O operation and byte counters for a process handle.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessIoCounters(nint process, out IoCounters counters);

    /// <summary>
    /// Checks only that the configured file exists; it does not run it or check its version.
    /// </summary>
    public bool Installed => File.Exists(_settings.P4Exe);
    public bool P4VInstalled => File.Exists(_settings.P4VExe);

    /// <summary>
    /// The download streams into a .tmp file that is renamed only after the whole body has arrived,
    /// so a failed or cancelled download never leaves a partial installer under the final name.
    /// </summary>
    public async Task InstallP4V(string url, IProgress<string> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppSettings.Dir);
        var file = Path.Combine(AppSettings.Dir, "p4vinst64.exe");
        progress?.Report(L.T("P4V kurulum dosyası indiriliyor…"));
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // ResponseHeadersRead returns once the headers arrive, so the body is copied in chunks
        // instead of being buffered whole in memory.
        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length the value is -1; progress messages are then skipped, but
            // the download still runs.
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(file + ".tmp"))
            {
                var buf = new byte[65536];
                long done = 0;
                // Holds the last reported tenth so progress is reported about ten times. For
                // example, with a 50 MB total, 12 MB gives done*10/total = 2 and one 20 percent
                // report, and nothing more is reported until 15 MB makes it 3.
                int lastTen = -1;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    if (total > 0 && done * 10 / total != lastTen)
                    {
                        lastTen = (int)(done * 10 / total);
                        progress?.Report(L.T("P4V indiriliyor… %{0}", lastTen * 10));
                    }
                }
            }
        }
        // Overwrites any installer left over from an earlier run.
        File.Move(file + ".tmp", file, true);
        progress?.Report(L.T("P4V kuruluyor; Windows yönetici onayı isterse Evet de."));
        var exitCode = await RunElevated(file, "/passive /norestart", ct);
        switch (exitCode)
        {
            // 3010 is the Windows Installer code for success with a reboot pending, so it counts
            // as a finished install.
            case 0: case 3010: break;
            default: throw new Exception(L.T("P4V kurulumu {0} koduyla bitti", exitCode));
        }
        // An exit code of zero is not enough on its own; the P4V executable must also exist at the
        // configured path.
        if (!P4VInstalled) throw new Exception(L.T("kurulum bitti ama P4V bulunamadı"));
        // Deleting the installer is best effort; a locked file stays in place and the install
        // still counts as done.
        try { File.Delete(file); } catch { }
    }

    /// <summary>
    /// Runs an installer as administrator and reports its exit code.
    /// The child starts through Start-Process, so the UAC prompt belongs to it and not to us.
    /// </summary>
    public static async Task<int> RunElevated(string file, string args, CancellationToken ct = default)
    {
        // Turns the space-separated args into a PowerShell list of single-quoted items, doubling
        // any embedded quote: "/passive /norestart" becomes '/passive','/norestart'. Because the
        // split is on every space, an argument cannot contain a space.
        var argList = string.Join(",", args.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => "'" + a.Replace("'", "''") + "'"));
        // -PassThru with -Wait lets the script exit with the installer's own code. If
        // Start-Process throws, for example when the UAC prompt is declined, the catch exits with
        // 1223, which is mapped to an exception below.
        var command = $"try {{ $p = Start-Process -FilePath '{file.Replace("'", "''")}' -ArgumentList {argList} -Verb RunAs -PassThru -Wait; exit $p.ExitCode }} catch {{ exit 1223 }}";
        var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        // NoProfile and NonInteractive keep profile scripts and prompts out of the run; Bypass
        // lets the inline command run under a restrictive execution policy.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", command })
            psi.ArgumentList.Add(a);
        using var pr = Process.Start(psi) ?? throw new Exception(L.T("kurulum başlatılamadı"));
        await pr.WaitForExitAsync(ct);
        // An installer that itself exits with 1223 is reported the same way as a refused prompt.
        if (pr.ExitCode == 1223) throw new Exception(L.T("yönetici onayı verilmedi; kurulum yapılmadı"));
        return pr.ExitCode;
    }

    /// <summary>
    /// Writes P4V's connection settings so it opens this project's server, user and workspace.
    /// </summary>
    public string ConfigureP4V(ProjectSetting p)
    {
        // When PVERSION_P4QT is set, that folder is written instead of .p4qt in the user profile,
        // and the check for a running p4v process is skipped.
        var custom = Environment.GetEnvironmentVariable("PVERSION_P4QT");
        if (custom == null && Process.GetProcessesByName("p4v").Length != 0)
            return L.T("P4V açık olduğu için bağlantı ayarı yazılmadı; P4V'yi kapatıp Kur'a yeniden bas.");
        var dir = custom ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".p4qt");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "ApplicationSettings.xml");
        // An existing file is loaded and edited in place so unrelated settings survive; otherwise
        // a minimal root PropertyList with the version comment is built.
        var doc = File.Exists(file)
            ? XDocument.Load(file)
            : new XDocument(
                new XComment("perforce-xml-version=1"),
                new XElement("PropertyList",
                    new XAttribute("IsManaged", "TRUE"),
                    new XAttribute("varName", "ApplicationSettings")));
        var root = doc.Root!;
        // The Connection list is found by its varName attribute and, when absent, created as the
        // root's first child.
        var conn = root.Elements("PropertyList").FirstOrDefault(e => (string?)e.Attribute("varName") == "Connection");
        if (conn == null)
        {
            conn = new XElement("PropertyList",
                new XAttribute("IsManaged", "TRUE"),
                new XAttribute("varName", "Connection"));
            root.AddFirst(conn);
        }
        // For port srv:1666, user dev and workspace dev_ws, full is "srv:1666, dev, dev_ws" and
        // bare is "srv:1666, dev".
        var full = $"{p.Port}, {p.User}, {p.Workspace}";
        var bare = p.Port + ", " + p.User;
        SetString(conn, "LastConnection", bare);
        SetString(conn, "LastRemoteConnection", full);
        SetString(conn, "LastTab", "RemoteTab");
        SetList(conn, "OpenWorkspaces", [full]);
        // ToList materializes the old entries before SetList clears that StringList, which would
        // otherwise empty the lazy sequence while it is being read. Both forms are removed and
        // then inserted at the front, so full ends up first and bare second, and Take(10) caps the
        // list.
        var recent = ListOf(conn, "RecentConnections").Where(s => s != full && s != bare).ToList();
        recent.Insert(0, bare);
        recent.Insert(0, full);
        SetList(conn, "RecentConnections", recent.Take(10));
        // ConnectionStartOption is forced to 1 whether or not the element existed.
        var start = root.Elements("Int").FirstOrDefault(e => (string?)e.Attribute("varName") == "ConnectionStartOption");
        if (start == null)
            root.Add(new XElement("Int", new XAttribute("varName", "ConnectionStartOption"), "1"));
        else
            start.Value = "1";
        var ws = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new UTF8Encoding(false) };
        using (var w = XmlWriter.Create(file, ws))
            doc.Save(w);
        return L.T("P4V bu projeye bağlanacak şekilde ayarlandı.");
    }

    /// <summary>
    /// Updates the first String child with the matching varName or appends a new one; later
    /// duplicates are left untouched.
    /// </summary>
    private static void SetString(XElement list, string name, string value)
    {
        var el = list.Elements("String").FirstOrDefault(x => (string?)x.Attribute("varName") == name);
        if (el == null)
        {
            list.Add(new XElement("String", new XAttribute("varName", name), value));
            return;
        }
        el.Value = value;
    }

    /// <summary>
    /// A missing StringList yields an empty sequence rather than null.
    /// </summary>
    private static IEnumerable<string> ListOf(XElement list, string name) =>
        list.Elements("StringList").FirstOrDefault(x => (string?)x.Attribute("varName") == name)
            ?.Elements("String").Select(s => s.Value)
        ?? Enumerable.Empty<string>();

    /// <summary>
    /// RemoveNodes clears the old entries first, so the given values become the whole list.
    /// </summary>
    private static void SetList(XElement list, string name, IEnumerable<string> values)
    {
        var el = list.Elements("StringList").FirstOrDefault(x => (string?)x.Attribute("varName") == name);
        if (el == null)
        {
            el = new XElement("StringList", new XAttribute("varName", name));
            list.Add(el);
        }
        el.RemoveNodes();
        foreach (var v in values)
            el.Add(new XElement("String", v));
    }

    /// <summary>
    /// Runs one p4 set per variable. The bare copy has no workspace, so Psi adds no -c flag, and
    /// calling RunOnce directly bypasses the trust retry in Run.
    /// </summary>
    public async Task SetEnv(ProjectSetting p, CancellationToken ct = default)
    {
        var bare = new ProjectSetting { ProjectId = p.ProjectId, Port = p.Port, User = p.User };
        foreach (var v in new[] { "P4PORT=" + p.Port, "P4USER=" + p.User, "P4CLIENT=" + p.Workspace, "P4IGNORE=" + IgnoreList })
            await RunOnce(bare, null, ct, "set", v);
    }

    public void OpenP4V(ProjectSetting p)
    {
        var psi = new ProcessStartInfo(_settings.P4VExe) { UseShellExecute = true };
        foreach (var a in new[] { "-p", p.Port, "-u", p.User, "-c", p.Workspace })
            psi.ArgumentList.Add(a);
        Process.Start(psi);
    }

    /// <summary>
    /// The whole binary is held in memory and renamed over the target only after it was written, so
    /// a failed download leaves the old executable in place. Off Windows the file gets mode 755 so
    /// it can be executed.
    /// </summary>
    public async Task Download(string url, IProgress<string> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppSettings.Dir);
        progress?.Report(L.T("p4 aracı indiriliyor…"));
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var bytes = await http.GetByteArrayAsync(url, ct);
        await File.WriteAllBytesAsync(_settings.P4Exe + ".tmp", bytes, ct);
        File.Move(_settings.P4Exe + ".tmp", _settings.P4Exe, true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(_settings.P4Exe,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// Passes the file list on stdin; names with non-ASCII letters that p4 did not find are retried once as UTF-8.
    /// </summary>
    private async Task<Result> RunOnFiles(ProjectSetting p, CancellationToken ct, IEnumerable<string> files, params string[] args)
    {
        // Materialized once because the list is both joined and scanned for non-ASCII names.
        var list = files.ToList();
        // The global option -x - makes p4 read file arguments from stdin, one per line, instead of
        // from the command line.
        var all = new List<string> { "-x", "-" };
        all.AddRange(args);
        // The first pass goes through Run so a trust problem is handled there; the retry calls
        // RunOnce with an explicit UTF-8 encoding.
        var first = await Run(p, string.Join("\n", list), ct, all.ToArray());
        var odd = list.Where(HasNonAscii).ToList();
        // The retry runs only when a name has a character above 127 and the first output reports a
        // missing file. For example, with a.txt and çizim.png in the list, only çizim.png is sent
        // again.
        if (odd.Count == 0 || !MissedFiles(first)) return first;
        var retry = await RunOnce(p, string.Join("\n", odd), Utf8, ct, all.ToArray());
        AppLog.Write($"p4 {args.FirstOrDefault()}: {odd.Count} Türkçe harfli ad UTF-8 olarak yeniden denendi → {(retry.Ok && !MissedFiles(retry) ? "bulundu" : "yine yok")}");
        return Merge(first, retry);
    }

    /// <summary>
    /// Any UTF-16 code unit above 127 counts, surrogate halves included.
    /// </summary>
    internal static bool HasNonAscii(string s)
    {
        foreach (var c in s)
            if (c > 127) return true;
        return false;
    }

    internal static byte[] FileListBytes(IEnumerable<string> files, Encoding enc) =>
        enc.GetBytes(string.Join("\n", files) + "\n");

    /// <summary>
    /// Matches, case-sensitively, the two p4 messages for a file that is not open in this workspace
    /// or not found.
    /// </summary>
    internal static bool MissedFiles(Result r) =>
        r.Text.Contains("not opened on this client", StringComparison.Ordinal)
        || r.Text.Contains("no such file", StringComparison.Ordinal);

    /// <summary>
    /// If the retry failed or still missed files, both outputs are concatenated and the first exit
    /// code is kept. Otherwise the not-found lines are dropped from the first pass, the retry
    /// output is appended and the code becomes 0.
    /// </summary>
    internal static Result Merge(Result first, Result retry)
    {
        static string Drop(string s) =>
            string.Join("\n", s.Split('\n').Where(l =>
                !l.Contains("not opened on this client", StringComparison.Ordinal)
                && !l.Contains("no such file", StringComparison.Ordinal)));

        if (!retry.Ok || MissedFiles(retry))
            return new Result(first.Code, first.Out + retry.Out, (first.Err + "\n" + retry.Err).Trim());
        return new Result(0,
            (Drop(first.Out).TrimEnd() + "\n" + retry.Out).Trim() + "\n",
            (Drop(first.Err) + "\n" + retry.Err).Trim());
    }

    /// <summary>
    /// The repeat needs three things: the error looks like a trust problem, the command is not
    /// trust itself and a fingerprint is stored. If Trust fails, the first result is returned
    /// unchanged.
    /// </summary>
    public async Task<Result> Run(ProjectSetting p, string? stdin, CancellationToken ct, params string[] args)
    {
        var r = await RunOnce(p, stdin, ct, args);
        if (TrustProblem(r) && args.Length != 0 && args[0] != "trust" && !string.IsNullOrEmpty(p.Fingerprint))
        {
            if ((await Trust(p, ct)).Ok)
                r = await RunOnce(p, stdin, ct, args);
        }
        return r;
    }

    /// <summary>
    /// Only failed results qualify, matched by substrings of stderr.
    /// </summary>
    public static bool TrustProblem(Result r) =>
        !r.Ok && (r.Err.Contains("p4 trust", StringComparison.Ordinal)
                  || r.Err.Contains("IDENTIFICATION HAS CHANGED", StringComparison.Ordinal)
                  || r.Err.Contains("authenticity", StringComparison.Ordinal));

    private ProcessStartInfo Psi(ProjectSetting p, bool withStdin, string[] args)
    {
        // Latin-1 maps each byte to one char, so every byte of p4's output stays recoverable for
        // decoding later.
        var psi = new ProcessStartInfo(_settings.P4Exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = withStdin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.Latin1,
            StandardErrorEncoding = Encoding.Latin1,
        };
        psi.ArgumentList.Add("-p");
        psi.ArgumentList.Add(p.Port);
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add(p.User);
        if (!string.IsNullOrEmpty(p.Workspace))
        {
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(p.Workspace);
        }
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // With these removed, the connection comes only from the explicit flags, and a missing -c
        // means no workspace is taken from the parent environment.
        foreach (var v in new[] { "P4CONFIG", "P4ENVIRO", "P4PASSWD", "P4CLIENT", "P4PORT", "P4USER" })
            psi.Environment.Remove(v);
        psi.Environment["P4IGNORE"] = IgnoreList;
        // Only commands that scan local files get EnsureAppIgnore first; args.Contains matches any
        // argument, not just the command name.
        if (args.Contains("reconcile") || args.Contains("add") || args.Contains("status"))
            EnsureAppIgnore(p.LocalRoot);
        return psi;
    }

    /// <summary>
    /// Base rules, then the anchored folder rules for a detected Unity project, the plugin rule on
    /// a test install, and whatever MediaProject adds for this root.
    /// </summary>
    internal static string AppIgnoreFor(string root)
    {
        return AppIgnoreRules
            + (Engine.Detect(root) == EngineKind.Unity ? UnityIgnoreRules : "")
            + (UnrealPlugin.IsTestInstall(root) ? TestPluginRules : "")
            + MediaProject.IgnoreRules(root);
    }

    /// <summary>
    /// Compares case-insensitively: with depot Game, //game/Plugins/PVersion/Source/x.cpp matches,
    /// but only while the local root holds a test install.
    /// </summary>
    internal static bool TestPluginPath(ProjectSetting p, string depotPath) =>
        depotPath.StartsWith(
            "//" + p.Depot + "/Plugins/" + "PVersion" + "/",
            StringComparison.OrdinalIgnoreCase)
        && UnrealPlugin.IsTestInstall(p.LocalRoot);

    /// <summary>
    /// Reverts the open files of the plugin deployed here with revert -k, leaving the files themselves on disk.
    /// </summary>
    public async Task<int> DropTestPlugin(ProjectSetting p, CancellationToken ct = default)
    {
        EnsureAppIgnore(p.LocalRoot);
        // fstat -Ro limits output to files open in this workspace, and -T depotFile returns only
        // that field, read back through Tagged.
        var stat = await Run(p, null, ct,
            ["-ztag", "fstat", "-Ro", "-T", "depotFile", $"//{p.Depot}/Plugins/PVersion/..."]);
        var open = Tagged(stat.Out)
            .Select(t => t.GetValueOrDefault("depotFile", "")).Where(d => d.Length > 0).ToList();
        if (open.Count == 0) return 0;
        // revert -k drops the open state but keeps the local files; the count returned is the
        // number of files sent, or 0 when the revert failed.
        var done = await RunOnFiles(p, ct, open, "revert", "-k");
        if (done.Ok) AppLog.Write($"deneme eklentisinin {open.Count} dosyası listeden çıkarıldı (revert -k)");
        return done.Ok ? open.Count : 0;
    }

    /// <summary>
    /// Recognizes compiled plugin files by the .dll and .modules extensions only, ignoring case.
    /// </summary>
    internal static bool PluginBinary(string name) =>
        name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".modules", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens for add the plugin's compiled files that the depot does not hold yet.
    /// </summary>
    public async Task<int> OpenPluginBinaries(ProjectSetting p, CancellationToken ct = default)
    {
        // Returns 0 without a local root or depot, and on a test install, where the plugin must
        // stay out of the depot.
        if (string.IsNullOrEmpty(p.LocalRoot) || string.IsNullOrEmpty(p.Depot) || UnrealPlugin.IsTestInstall(p.LocalRoot)) return 0;
        var dir = Path.Combine(p.LocalRoot, "Plugins", "PVersion", "Binaries", "Win64");
        List<string> local;
        try
        {
            // Only the top level of Binaries/Win64 is scanned, and any error while listing it
            // makes the method return 0.
            local = Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir).Where(f => PluginBinary(Path.GetFileName(f))).ToList()
                : [];
        }
        catch { return 0; }
        if (local.Count == 0) return 0;

        var depotDir = $"//{p.Depot}/Plugins/PVersion/Binaries/Win64/";
        // Lists the depot files under the folder, with headAction and, for files open here,
        // action.
        var stat = await Run(p, null, ct, ["-ztag", "fstat", "-T", "depotFile,headAction,action", depotDir + "..."]);
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Tagged(stat.Out))
        {
            if (!t.TryGetValue("depotFile", out var d)) continue;
            // Not open here and deleted (or without a head revision) at the head: counts as missing
            if (!t.ContainsKey("action") && (t.GetValueOrDefault("headAction") is not { Length: > 0 } a || a.Contains("delete"))) continue;
            known.Add(d);
        }
        // Local names are turned into depot paths and compared ignoring case: a local
        // UnrealEditor-PVersion.dll counts as missing unless that name under depotDir was recorded
        // as known.
        var missing = local.Where(f => !known.Contains(depotDir + Path.GetFileName(f))).ToList();
        if (missing.Count == 0) return 0;

        // add -I skips ignore checking, so the binaries are opened even if ignore rules cover
        // them.
        var done = await RunOnFiles(p, ct, missing, "add", "-I");
        // The count comes from the files OpenedAs reports open for add afterwards, not from the
        // add result, so a partly failed add still reports what was really opened.
        var opened = await OpenedAs(p, missing.Select(f => depotDir + Path.GetFileName(f)).ToList(), "add", ct);
        var count = missing.Count(f => opened.Contains(depotDir + Path.GetFileName(f)));
        AppLog.Write($"Unreal eklentisinin derlenmiş {count}/{missing.Count} dosyası eklendi (add -I): {string.Join(", ", missing.Select(Path.GetFileName))}{(done.Ok ? "" : " — " + done.Text.Trim())}");
        return count;
    }

    /// <summary>
    /// Only builds the path; nothing here creates the folder.
    /// </summary>
    public static string PluginBackupRoot => Path.Combine(AppSettings.Dir, "plugin-backup");
}
