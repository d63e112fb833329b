/*
 * Updates the project's Unreal plugin folder in the depot from a newer local package through p4,
 * and holds the helpers that run p4 and read its output. UpdatePlugin checks who has the plugin
 * files open, syncs, compares versions, and sorts the depot's live files against the package into
 * edits, adds and deletes. It then backs up the folder, opens everything in one new changelist,
 * copies the package over, submits, and on any failure hands off to RollBackPluginUpdate. The
 * remaining members run one p4 call, decode its mixed-encoding output, classify login state, count
 * synced files and read process byte counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    public async Task<PluginUpdate.Outcome> UpdatePlugin(
        ProjectSetting p, PluginUpdate.Package pkg, CancellationToken ct, string? backupRoot = null)
    {
        var project = p.LocalRoot;
        string target = PluginUpdate.PluginDir(project);

        // A test install returns before any p4 call or disk change.
        if (UnrealPlugin.IsTestInstall(project))
            return new PluginUpdate.Outcome(PluginUpdate.Result.TestInstall, 0, null);

        // The package must contain PVersion.uplugin; otherwise it fails without touching the
        // server.
        if (pkg.Dir == null || !File.Exists(Path.Combine(pkg.Dir, "PVersion.uplugin")))
        {
            return new PluginUpdate.Outcome(PluginUpdate.Result.Failed, 0, null,
                L.T("Eklenti paketi bu bilgisayarda yok."));
        }

        // dir ends in a slash, so Rel cuts the prefix cleanly: with depot "Game",
        // "//Game/Plugins/PVersion/Source/A.cpp" becomes "Source\A.cpp" on Windows, and FromRel
        // turns it back. Rel assumes its input starts with dir, which the filters below check
        // first.
        string dir = $"//{p.Depot}/Plugins/PVersion/";
        var cmp = StringComparer.OrdinalIgnoreCase;

        string Rel(string depotFile) => depotFile.Substring(dir.Length).Replace('/', Path.DirectorySeparatorChar);
        string FromRel(string rel) => dir + rel.Replace(Path.DirectorySeparatorChar, '/');

        // With -a, opens by every user are listed. A failure counts only when there is no output
        // and the error is not the "not opened" reply an empty folder gives.
        var opened = await Run(p, null, ct, "-ztag", "opened", "-a", dir + "...");
        if (!opened.Ok && opened.Out.Trim().Length == 0
            && !opened.Err.Contains("not opened", StringComparison.OrdinalIgnoreCase))
        {
            return new PluginUpdate.Outcome(PluginUpdate.Result.Failed, 0, null, LastLineOf(opened.Text));
        }
        var inFolder = Tagged(opened.Out)
            .Where(t => t.TryGetValue("depotFile", out var df) && df.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Each user@client pair holding a plugin file is listed once. Any holder stops the update
        // before the sync or any disk change.
        var held = inFolder
            .Where(t => OpenedByOthersHere(p, t))
            .Select(t => t.GetValueOrDefault("user", "") + "@" + t.GetValueOrDefault("client", ""))
            .Distinct()
            .ToList();
        if (held.Count > 0)
            return new PluginUpdate.Outcome(PluginUpdate.Result.HeldByOthers, 0, held);

        // Own opens are keyed case-insensitively to their action and changelist, with "default"
        // when no change is given, so a rollback can move them back.
        var mine = inFolder.Where(t => OpenedByMe(p, t))
            .ToDictionary(t => t["depotFile"], t => (Action: t.GetValueOrDefault("action", ""), Change: t.GetValueOrDefault("change", "default")), cmp);

        // The sync result is not checked; the sync only brings the workspace to head before the
        // installed version is read.
        await Run(p, null, ct, "sync", dir + "...");

        var installed = PluginUpdate.ReadVersion(target);
        if (installed == null)
            return new PluginUpdate.Outcome(PluginUpdate.Result.NotInstalled, 0, null);
        // An equal or lower package version is reported as up to date, so nothing is downgraded.
        if (pkg.Version <= installed.Version)
            return new PluginUpdate.Outcome(PluginUpdate.Result.UpToDate, 0, null, "", installed);

        // want maps each relative path in the package to its source file, leaving out skipped
        // paths and the .pversion-test marker.
        var want = new Dictionary<string, string>(cmp);
        foreach (var file in Directory.EnumerateFiles(pkg.Dir!, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(pkg.Dir!, file);
            if (!UnrealPlugin.Skipped(rel) && !Path.GetFileName(rel).Equals(".pversion-test", StringComparison.OrdinalIgnoreCase))
                want[rel] = file;
        }

        var fstat = await Run(p, null, ct, "-ztag", "fstat", "-T", "depotFile,headAction,headRev", dir + "...");
        var fstatTagged = Tagged(fstat.Out);
        var tracked = new HashSet<string>(cmp);
        // A file counts as tracked only with a positive head revision and a head action that is
        // not delete, move/delete, purge or archive. A file deleted at head therefore lands among
        // the adds.
        foreach (var t in fstatTagged)
        {
            if (!t.TryGetValue("depotFile", out var d) || !d.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
            if (!int.TryParse(t.GetValueOrDefault("headRev"), out var rev) || rev <= 0) continue;
            string act = t.GetValueOrDefault("headAction", "");
            if (act == "delete" || act == "move/delete" || act == "purge" || act == "archive") continue;
            tracked.Add(Rel(d));
        }

        // Each file already open here must fit the plan: edit needs tracked and wanted, add needs
        // untracked and wanted, delete needs tracked and unwanted. Any other action, such as an
        // edit of a file the package dropped, returns OpenHere with that depot path.
        foreach (var (rDepot, (act, _)) in mine)
        {
            string r = Rel(rDepot);
            bool ok = act switch
            {
                "edit" => tracked.Contains(r) && want.ContainsKey(r),
                "add"  => !tracked.Contains(r) && want.ContainsKey(r),
                "delete" => tracked.Contains(r) && !want.ContainsKey(r),
                _ => false
            };
            if (!ok) return new PluginUpdate.Outcome(PluginUpdate.Result.OpenHere, 0, null, rDepot, installed);
        }

        // Own opens are kept out of the three lists below so they are reopened into the new change
        // rather than opened twice.
        var mineRel = mine.Keys.Select(Rel).ToHashSet(cmp);

        // Example: tracked {A, B}, want {A, C}, nothing open here gives edits [A], deletes [B],
        // adds [C]. Every tracked file still in the package is opened for edit, whatever its
        // content.
        var edits   = tracked.Where(r => want.ContainsKey(r) && !mineRel.Contains(r)).ToList();
        var deletes = tracked.Where(r => !want.ContainsKey(r) && !mineRel.Contains(r)).ToList();
        var adds    = want.Keys.Where(r => !tracked.Contains(r) && !mineRel.Contains(r)).ToList();

        // Strays are disk files the package lacks, untracked leftovers included. ToList takes the
        // listing now, before the copy loop changes the folder.
        IEnumerable<string> strays = !Directory.Exists(target) ? Enumerable.Empty<string>()
            : Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
                       .Select(f => Path.GetRelativePath(target, f))
                       .Where(r => !want.ContainsKey(r)).ToList();

        // Because edits takes every tracked file still wanted, this holds only when nothing is
        // tracked, wanted or open here.
        if (edits.Count + deletes.Count + adds.Count + mine.Count == 0)
            return new PluginUpdate.Outcome(PluginUpdate.Result.UpToDate, 0, null, "", installed);

        // The timestamp plus six characters of a GUID keeps two backups made in the same second
        // apart. A failed backup returns before any changelist exists.
        string backup = Path.Combine(backupRoot ?? PluginBackupRoot,
            DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        try { CopyTree(target, backup); }
        catch (Exception yedek)
        {
            return new PluginUpdate.Outcome(PluginUpdate.Result.Failed, 0, null,
                L.T("Eklenti klasörü yedeklenemedi: {0}", yedek.Message), installed);
        }

        int no = await NewChange(p, PluginUpdate.Description(pkg), ct);
        // NewChange gives 0 when no changelist was made; nothing has changed yet, so only the
        // backup is removed.
        if (no == 0)
        {
            WipeQuietly(backup);
            return new PluginUpdate.Outcome(PluginUpdate.Result.Failed, 0, null, L.T("Gönderim listesi oluşturulamadı."), installed);
        }
        string cl = no.ToString();

        var ours = new List<string>();      // bizim açtıklarımız - hata halinde -k ile geri alınır
        try
        {
            if (mine.Count > 0)
            {
                Ok(await RunOnFiles(p, ct, mine.Keys, "reopen", "-c", cl));
            }
            if (edits.Count > 0)
            {
                // Paths go into ours before each call, so opens from a call that fails partway are
                // still reverted.
                ours.AddRange(edits.Select(FromRel));
                Ok(await RunOnFiles(p, ct, edits.Select(FromRel), "edit", "-c", cl));
            }
            if (deletes.Count > 0)
            {
                ours.AddRange(deletes.Select(FromRel));
                // Opening for delete also takes the workspace file off the disk.
                Ok(await RunOnFiles(p, ct, deletes.Select(FromRel), "delete", "-c", cl));
            }

            foreach (var (rel, file) in want)
            {
                string dest = Path.Combine(target, rel);
                // Files with the same content are skipped. Attributes are cleared before the
                // overwrite so a read-only target can be replaced, and the write time is set to
                // now.
                if (File.Exists(dest) && UnrealPlugin.Same(file, dest)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                File.Copy(file, dest, overwrite: true);
                File.SetAttributes(dest, FileAttributes.Normal);
                File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);
            }
            // A tracked stray was opened for delete above, which already took it off the disk.
            foreach (var r in strays)
            {
                string f = Path.Combine(target, r);
                if (!File.Exists(f)) continue;
                // File.Delete fails on a read-only file, so the attribute is cleared first.
                File.SetAttributes(f, FileAttributes.Normal);
                File.Delete(f);
            }
            // Adds come after the copy because p4 add needs the files on disk, which is why local
            // paths are passed. -I skips the ignore-file check, so every package file is added.
            if (adds.Count > 0)
            {
                ours.AddRange(adds.Select(FromRel));
                Ok(await RunOnFiles(p, ct, adds.Select(r => Path.Combine(target, r)), "add", "-I", "-c", cl));
            }

            // Each file opened or reopened by this run must show up in the new change; any missing
            // one throws, which starts the rollback, and the message names the first three.
            var inList = (await Run(p, null, ct, "-ztag", "opened", "-c", cl))
                          .Out is { } l ? Tagged(l).Select(t => t.GetValueOrDefault("depotFile", "")).ToHashSet(cmp) : new HashSet<string>(cmp);
            var unbagged = ours.Concat(mine.Keys).Where(d => !inList.Contains(d)).ToList();
            if (unbagged.Count > 0)
                throw new InvalidOperationException(L.T("{0} eklenti dosyası listeye alınamadı: {1}",
                    unbagged.Count, string.Join(", ", unbagged.Take(3).Select(Rel))));

            // The backup is wiped only after a successful submit. When SubmittedChange gives no
            // positive number, the created change number is reported; the version is read again
            // from disk.
            var submitted = await Run(p, null, ct, "submit", "-c", cl);
            Ok(submitted);
            WipeQuietly(backup);
            int submittedNo = SubmittedChange(submitted);
            AppLog.Write($"Unreal eklentisi {installed.Text} → {pkg.Text} ({pkg.Source}): {edits.Count} değişti, {adds.Count} yeni, {deletes.Count} silindi, {mine.Count} zaten açıktı; CL {(submittedNo > 0 ? submittedNo : no)}");
            return new PluginUpdate.Outcome(PluginUpdate.Result.Updated, submittedNo > 0 ? submittedNo : no, null, "", PluginUpdate.ReadVersion(target));
        }
        catch (Exception ex)
        {
            // The user sees the last line of the p4 output or the exception message, while the log
            // gets the full text.
            var why = ex is P4Failed f ? LastLineOf(f.Result.Text) : ex.Message;
            AppLog.Write("Unreal eklentisi güncellenemedi, geri alınıyor: " + (ex is P4Failed g ? g.Result.Text : ex.ToString()));
            await RollBackPluginUpdate(p, cl, ours, mine, target, backup);
            return new PluginUpdate.Outcome(PluginUpdate.Result.Failed, 0, null, why,
                PluginUpdate.ReadVersion(target) ?? installed);
        }
    }

    /// <summary>
    /// Undoes a failed plugin update: reverts what was opened for it, moves the files
    /// that were already open back to their own changelists, deletes the new changelist
    /// and puts the backed-up plugin folder back in place.
    /// </summary>
    private async Task RollBackPluginUpdate(ProjectSetting p, string cl, List<string> ours,
        Dictionary<string, (string Action, string Change)> mine, string target, string backup)
    {
        // A fresh token keeps the rollback running even when the update was cancelled.
        var ct = CancellationToken.None;

        try
        {
            // revert -k leaves the disk files alone, since the backup restore below handles the
            // disk. Own opens go back grouped by their original changelist, anything left in the
            // new change is reverted, and the empty change is deleted.
            if (ours.Count > 0) await RunOnFiles(p, ct, ours, "revert", "-k");
            foreach (var g in mine.GroupBy(m => m.Value.Change))
                await RunOnFiles(p, ct, g.Select(m => m.Key), "reopen", "-c", g.Key);
            await Run(p, null, ct, "revert", "-k", "-c", cl, $"//{p.Depot}/Plugins/PVersion/...");
            await Run(p, null, ct, "change", "-d", cl);
        }
        catch (Exception ex) { AppLog.Write("eklenti güncellemesi sunucuda geri alınamadı: " + ex.Message); }

        try
        {
            // Server and disk steps sit in separate try blocks, so a server failure does not stop
            // the restore. A failed restore keeps the backup and logs its path.
            if (Directory.Exists(backup)) { PluginBuild.Wipe(target); CopyTree(backup, target); WipeQuietly(backup); }
        }
        catch (Exception ex) { AppLog.Write("eklenti klasörü geri konamadı (yedek: " + backup + "): " + ex.Message); }
    }

    private static void CopyTree(string from, string to)
    {
        // The destination is created even when the source is missing, so backing up an absent
        // plugin folder gives an empty folder. Existing files are overwritten.
        Directory.CreateDirectory(to);
        if (!Directory.Exists(from)) return;
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, true);
        }
    }

    private static void WipeQuietly(string dir)
    {
        // Errors are logged instead of thrown, so cleanup never hides the result being returned.
        try { PluginBuild.Wipe(dir); }
        catch (Exception exc) { AppLog.Write(dir + " silinemedi: " + exc.Message); }
    }

    /// <summary>
    /// Writes the app's own ignore file into the workspace root, hidden, and only
    /// when its text differs from what it should be.
    /// </summary>
    internal static void EnsureAppIgnore(string root)
    {
        try
        {
            // Nothing is written for a missing root, and an unchanged file is left as is. Setting
            // Normal first lets the write replace a hidden or read-only file.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            string path = Path.Combine(root, AppIgnoreName);
            string text = AppIgnoreFor(root);
            if (File.Exists(path))
            {
                if (File.ReadAllText(path) == text) return;
                File.SetAttributes(path, FileAttributes.Normal);
            }
            File.WriteAllText(path, text);
            File.SetAttributes(path, FileAttributes.Hidden);
        }
        catch (Exception ex) { AppLog.Write(".p4ignore.pversion yazılamadı: " + ex.Message); }
    }

    private static Encoding MakeAnsi()
    {
        try
        {
            // On .NET Core the code-page provider must be registered before an ANSI page such as
            // the one GetACP names can be fetched. Any failure falls back to UTF-8.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(GetACP());
        }
        catch
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>
    /// Output read as Latin-1 holds one character per byte. Each line is decoded as
    /// UTF-8 where it is valid UTF-8, and with the ANSI page otherwise.
    /// </summary>
    internal static string Decode(string latin1, Encoding? ansi = null)
    {
        // Pure ASCII returns unchanged. Otherwise each line's chars are turned back into bytes:
        // "é" sent as UTF-8 bytes C3 A9 arrives as "Ã©", and strict UTF-8 restores "é". A lone E9
        // byte is invalid UTF-8, so that line is decoded with the ANSI page. Working line by line
        // lets both kinds mix in one output.
        if (latin1.Length == 0) return latin1;

        bool high = false;
        foreach (char ch in latin1)
        {
            if (ch > 127) { high = true; break; }
        }
        if (!high) return latin1;

        var strict = new UTF8Encoding(false, true);
        var lines = latin1.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(lines[i]);
            try { lines[i] = strict.GetString(bytes); }
            catch (DecoderFallbackException) { lines[i] = (ansi ?? Ansi).GetString(bytes); }
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Passes no list encoding, so a -x file list uses the ANSI page.
    /// </summary>
    private Task<Result> RunOnce(ProjectSetting p, string? stdin, CancellationToken ct, params string[] args) => RunOnce(p, stdin, null, ct, args);

    /// <summary>
    /// One p4 invocation, start to finish. Output is captured whole and only decoded once
    /// it is complete - a decode of each read's own chunk would split a character across
    /// two reads whenever the chunk ends mid-sequence, and both halves would then mean
    /// nothing. <paramref name="listEncoding"/> replaces the ANSI page for a file list
    /// passed with -x.
    /// </summary>
    private async Task<Result> RunOnce(
        ProjectSetting p,
        string? stdin,
        Encoding? listEncoding,
        CancellationToken ct,
        string[] args)
    {
        var psi = Psi(p, stdin != null, args);

        using var proc = Process.Start(psi)!;
        // Both streams are read from the start so a full pipe cannot block p4 while stdin is
        // written or the exit is awaited.
        var outTask = proc.StandardOutput.ReadToEndAsync(ct);
        var errTask = proc.StandardError.ReadToEndAsync(ct);

        if (stdin != null)
        {
            // With -x the text is a file list in the chosen encoding; otherwise it is UTF-8 plus a
            // newline, such as the password for login. Disposing the stream closes stdin and ends
            // the input.
            byte[] input = args.Contains("-x")
                ? FileListBytes(new[] { stdin }, listEncoding ?? Ansi)
                : Utf8.GetBytes(stdin + "\n");
            await using var s = proc.StandardInput.BaseStream;
            await s.WriteAsync(input, ct);
            await s.FlushAsync(ct);
        }

        await proc.WaitForExitAsync(ct);
        int code = proc.ExitCode;

        var stdoutRaw = await outTask;
        var stdout = Decode(stdoutRaw);
        var stderrRaw = await errTask;
        var stderr = Decode(stderrRaw);
        var r = new Result(code, stdout, stderr);

        // Only the first two arguments are logged, with an ellipsis when there are more.
        AppLog.Write($"p4 {string.Join(" ", args.Take(2))}{(args.Length > 2 ? " …" : "")} → {(r.Ok ? "tamam" : "hata " + r.Code + ": " + LastLineOf(r.Err))}");
        return r;
    }

    public async Task<bool> LoggedIn(ProjectSetting p, CancellationToken ct = default)
        => (await Run(p, null, ct, "login", "-s")).Ok;

    /// <summary>
    /// Whether the login is open, refused, or the server could not be reached at all.
    /// </summary>
    public async Task<Session> SessionState(ProjectSetting p, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "login", "-s");
        if (r.Ok) return Session.Open;
        // A failed check counts as unreachable when either stream carries a connection-failure
        // wording; any other failure counts as refused.
        return Unreachable(r.Err + "\n" + r.Out) ? Session.Unreachable : Session.Refused;
    }

    /// <summary>
    /// No answer at all, as opposed to an answer saying the login is gone. p4 does not say "unreachable":
    /// <c>Connect to server failed; check $P4PORT.</c> is the wrong address, and the TCP wording is a listener that is not up (or a
    /// firewall).
    /// </summary>
    internal static bool Unreachable(string output) =>
        output.Contains("Connect to server failed", StringComparison.OrdinalIgnoreCase)
        || output.Contains("TCP connect to", StringComparison.OrdinalIgnoreCase)
        || output.Contains("WSAETIMEDOUT", StringComparison.Ordinal)
        || output.Contains("WSAECONNREFUSED", StringComparison.Ordinal)
        || output.Contains("Connection refused", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The password goes to p4 through stdin, not the argument list.
    /// </summary>
    public Task<Result> Login(ProjectSetting p, string password, CancellationToken ct = default)
        => Run(p, password, ct, "login");

    /// <summary>
    /// Records the fingerprint we were shown and approved, so the next connection to
    /// this server does not stop to ask about it again.
    /// </summary>
    public Task<Result> Trust(ProjectSetting p, CancellationToken ct = default)
    {
        // Without a fingerprint it reports success and runs nothing. The copied setting carries
        // only id, port, user and fingerprint, and the call goes straight to RunOnce.
        if (string.IsNullOrEmpty(p.Fingerprint)) return Task.FromResult(new Result(0, "", ""));

        var saved = new ProjectSetting { ProjectId = p.ProjectId, Port = p.Port, User = p.User, Fingerprint = p.Fingerprint };
        return RunOnce(saved, null, ct, "trust", "-f", "-i", p.Fingerprint);
    }

    /// <summary>
    /// Syncs the whole depot into the workspace and reports how many files changed.
    /// </summary>
    public async Task<(Result Result, int Files)> Sync(ProjectSetting p, IProgress<string>? progress, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "sync", $"//{p.Depot}/...");
        // A line such as "//d/a.txt#3 - updated C:\w\a.txt" counts as one file.
        int files = r.Out.Split('\n').Count(IsFileLine);
        progress?.Report(files == 0 ? L.T("Her şey güncel.") : L.T("{0} dosya güncellendi.", files));
        return (r, files);
    }

    /// <summary>
    /// For "error\nmore\n\n" this gives "more"; with no non-blank line it gives "".
    /// </summary>
    private static string LastLineOf(string s) =>
        s.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";

    /// <summary>
    /// A sync output line for one file that was added, updated, deleted or refreshed.
    /// </summary>
    private static bool IsFileLine(string l) =>
        l.Contains(" - added ") || l.Contains(" - updated ") || l.Contains(" - deleted ")
        || l.Contains(" - refreshing ");

    /// <summary>
    /// Bytes this process has read so far, -1 once it has exited or the counters cannot be read.
    /// </summary>
    private static long ReadBytes(Process? pr)
    {
        // A null or exited process, or a failed counter call, gives -1.
        try { return pr != null && !pr.HasExited && GetProcessIoCounters(pr.Handle, out var io) ? (long)io.ReadBytes : -1; }
        catch { return -1; }
    }

    /// <summary>
    /// What the plan's backed files add up to, counting those written at or after
    /// <paramref name="since"/>. Unbacked entries are skipped.
    /// </summary>
    internal static long BytesOnDisk(IEnumerable<(string Backed, long Size, bool Unbacked)> plan, DateTime since)
    {
        // The planned Size is added, not the file's real length. Example: entries of 100 and 50
        // where only the first was written at or after since give 100. since is compared with
        // LastWriteTimeUtc, so it must be UTC. A file that cannot be read is skipped.
        long sum = 0;
        foreach (var (backed, size, unbacked) in plan)
        {
            if (unbacked) continue;
            try
            {
                var fi = new FileInfo(backed);
                if (fi.Exists && fi.LastWriteTimeUtc >= since) sum += size;
            }
            catch { }
        }
        return sum;
    }

    private static long Written(Process? pr)
    {
        // Same as ReadBytes, but it returns the bytes written.
        try { return pr != null && !pr.HasExited && GetProcessIoCounters(pr.Handle, out var io) ? (long)io.WriteBytes : -1; }
        catch { return -1; }
    }
}
