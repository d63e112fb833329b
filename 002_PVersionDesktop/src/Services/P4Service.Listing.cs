/*
 * Runs p4 commands through Run and RunOnFiles and turns their text output into the app's row
 * types. Tagged is the shared parser, so most queries ask for -ztag and then read fields from its
 * records. The sync helpers work as a chain: ClobberedFiles finds writable files a sync refused to
 * overwrite, OpenLocalWork opens the ones listed as local work for edit, and WithoutClobber
 * removes those files' lines from the result so that it can count as a success. Paths are compared
 * case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PVersion.Desktop.Services;

/// <summary>Every Perforce operation the GUI offers, run through the same p4 CLI a developer would use, so results match what's happening on
/// the server. Long-running moves pass the command's own progress through as it happens (onLine).</summary>
public sealed partial class P4Service
{
    /// <summary>"benimki kalacak": takes the server's revision as the have revision without touching the local bytes, then opens the
    /// file for edit so the user's own copy stays as their pending work.</summary>
    public async Task<Result> KeepLocalCopy(ProjectSetting p, ServerCopy f, CancellationToken ct = default)
    {
        // "sync -k" moves the have revision to the server's without transferring file contents. An
        // "up-to-date" failure still counts, because the have revision already matches and edit
        // can go ahead.
        var sync = await Run(p, null, ct, "sync", "-k", f.DepotPath);
        if (!sync.Ok && !sync.Text.Contains("up-to-date", StringComparison.Ordinal)) return sync;
        var edit = await Run(p, null, ct, "edit", f.DepotPath);
        AppLog.Write("benimki kalacak: " + f.DepotPath + " → " + (edit.Ok ? "değişikliklerime alındı" : LastLineOf(edit.Text)));
        return edit;
    }

    /// <summary>
    /// Removes every error and output line that mentions one of the given files. The exit code
    /// drops to 0 only when no error lines are left and SyncFailures finds nothing in the remaining
    /// output; otherwise the original code stays. LocalWork and ServerToo are carried over
    /// unchanged.
    /// </summary>
    private static Result WithoutClobber(Result r, IEnumerable<string> files)
    {
        var set = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var err = string.Join("\n", r.Err.Split('\n')
            .Where(l => !set.Any(f => l.Contains(f, StringComparison.OrdinalIgnoreCase)))).Trim();
        var output = string.Join("\n", r.Out.Split('\n')
            .Where(l => !set.Any(f => l.Contains(f, StringComparison.OrdinalIgnoreCase))));
        var code = r.Code != 0 && err.Length == 0 && SyncFailures(new Result(1, output, "")).Count == 0 ? 0 : r.Code;
        return new Result(code, output, err) { LocalWork = r.LocalWork, ServerToo = r.ServerToo };
    }

    /// <summary>
    /// Reads both streams because the clobber message may arrive on either one. Captured paths that
    /// no longer exist on disk are dropped, and duplicates that differ only in case collapse into
    /// one.
    /// </summary>
    private static List<string> ClobberedFiles(Result r) =>
        Regex.Matches(r.Err + "\n" + r.Out, "Can't clobber writable file (.+)")
            .Select(m => m.Groups[1].Value.Trim())
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// "diff -se" reports unopened files whose local content differs from the have revision. Only
    /// output lines that exactly match a requested path are kept, so messages and unrelated lines
    /// never reach the set.
    /// </summary>
    private async Task<HashSet<string>> DifferFromHave(ProjectSetting p, List<string> files, CancellationToken ct)
    {
        var differ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (files.Count == 0) return differ;
        var diff = await RunOnFiles(p, ct, files, "diff", "-se");
        foreach (var line in diff.Out.Split('\n').Select(l => l.Trim()))
            if (files.Contains(line, StringComparer.OrdinalIgnoreCase)) differ.Add(line);
        return differ;
    }

    /// <summary>
    /// Only clobbered files that the caller also listed as local work are opened. An empty
    /// intersection returns the original result unchanged.
    /// </summary>
    private async Task<Result> OpenLocalWork(ProjectSetting p, Result r, List<string> work, CancellationToken ct)
    {
        var still = ClobberedFiles(r).Where(f => work.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        if (still.Count == 0) return r;
        await RunOnFiles(p, ct, still, "edit");
        var opened = new List<string>();
        // The edit result is not trusted on its own; fstat confirms which files really are open
        // with action "edit", and only those are cleared from the errors and reported as
        // LocalWork.
        var fstat = await RunOnFiles(p, ct, still, "-ztag", "fstat", "-T", "clientFile,action");
        foreach (var e in Tagged(fstat.Out))
            if (e.GetValueOrDefault("action") == "edit" && e.TryGetValue("clientFile", out var file)) opened.Add(file);
        if (opened.Count == 0) return r;
        AppLog.Write($"yazılabilir ve değişmiş {opened.Count} dosya değişikliklerime alındı: {string.Join(", ", opened.Take(5).Select(Path.GetFileName))}");
        return WithoutClobber(r, opened) with { LocalWork = opened };
    }

    /// <summary>
    /// Deletes temp files matching t&lt;digits&gt;t&lt;digits&gt;t&lt;digits&gt;.tmp, such as
    /// t12t3t4.tmp, in every distinct folder of the given files, but only ones written at or after
    /// since. The times are compared against GetLastWriteTimeUtc, so since has to be a UTC time.
    /// </summary>
    private static void RemoveHalfWrittenTemps(IEnumerable<string> files, DateTime since)
    {
        var temp = new Regex(@"^t\d+t\d+t\d+\.tmp$", RegexOptions.IgnoreCase);
        foreach (var dir in files.Select(Path.GetDirectoryName).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir, "t*.tmp"))
                    if (temp.IsMatch(Path.GetFileName(f)) && File.GetLastWriteTimeUtc(f) >= since) File.Delete(f);
            }
            catch { }
        }
    }

    /// <summary>
    /// Examples: 500 bytes gives 500/1024 = 0, which is raised to "1 KB". 1,500,000 bytes gives "1
    /// MB" from 1.43. 3,221,225,472 bytes gives "3.0 GB". Zero or negative input gives "0 MB".
    /// </summary>
    public static string SizeText(long bytes)
    {
        if (bytes <= 0) return "0 MB";
        if (bytes >= 1073741824L) return string.Format(L.Culture, "{0:0.0} GB", bytes / 1073741824.0);
        if (bytes >= 1048576L) return string.Format(L.Culture, "{0:0} MB", bytes / 1048576.0);
        return string.Format(L.Culture, "{0:0} KB", Math.Max(1L, bytes / 1024));
    }

    /// <summary>
    /// Example: 512,000 bytes/s is "500 KB/sn" and 2,097,152 is "2.0 MB/sn". A negative rate clamps
    /// to 0 KB/sn.
    /// </summary>
    public static string SpeedText(long bytesPerSec) =>
        bytesPerSec < 1048576L
            ? L.T("{0:0} KB/sn", Math.Max(0L, bytesPerSec / 1024))
            : L.T("{0:0.0} MB/sn", bytesPerSec / 1048576.0);

    /// <summary>
    /// Forwards to the fuller overload with null as the extra argument.
    /// </summary>
    private Task<Result> RunStreaming(ProjectSetting p, CancellationToken ct, Action<string> onLine, params string[] args) =>
        RunStreaming(p, ct, onLine, null, args);

    /// <summary>Unreal reads Perforce settings out of Saved/Config/WindowsEditor/SourceControlSettings.ini in the project itself.</summary>
    public static bool WriteUnrealSettings(ProjectSetting p)
    {
        // Only a folder with a .uproject directly in its root counts as a project, because
        // GetFiles does not search subfolders. The ini file is overwritten on each call.
        if (!Directory.Exists(p.LocalRoot) || Directory.GetFiles(p.LocalRoot, "*.uproject").Length == 0) return false;
        var dir = Path.Combine(p.LocalRoot, "Saved", "Config", "WindowsEditor");
        Directory.CreateDirectory(dir);
        var ini = string.Join(Environment.NewLine, new[]
        {
            "[SourceControl.SourceControlSettings]", "Provider=Perforce", "UseGlobalSettings=False", "",
            "[PerforceSourceControl.PerforceSourceControlSettings]",
            "Port=" + p.Port, "UserName=" + p.User, "Workspace=" + p.Workspace, ""
        });
        File.WriteAllText(Path.Combine(dir, "SourceControlSettings.ini"), ini);
        return true;
    }

    public async Task<List<string>> OfflineWork(ProjectSetting p, CancellationToken ct = default)
    {
        // "reconcile -n" only previews, so nothing gets opened. Only lines that begin with a depot
        // path are kept, and messages are dropped.
        var r = await Run(p, null, ct, "reconcile", "-n", "-m", "//" + p.Depot + "/...");
        return r.Out.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("//")).ToList();
    }

    /// <summary>Perforce's -ztag output: "... field value" lines, blank line between records.</summary>
    internal static List<Dictionary<string, string>> Tagged(string output)
    {
        var records = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>();
        // Example: "... depotFile //a/b\n... action edit\n\n" yields one record {depotFile: //a/b,
        // action: edit}. A record without a trailing blank line is still added after the loop.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
            {
                if (current.Count > 0)
                {
                    records.Add(current);
                    current = new Dictionary<string, string>();
                }
            }
            else if (line.StartsWith("... "))
            {
                var field = line[4..];
                while (field.StartsWith("... ", StringComparison.Ordinal)) field = field[4..];
                var space = field.IndexOf(' ');
                if (space < 0) current[field] = "";
                else current[field[..space]] = field[(space + 1)..];
            }
        }
        if (current.Count > 0) records.Add(current);
        return records;
    }

    /// <summary>
    /// Missing user and client fall back to the project's own values, and a missing change becomes
    /// "default".
    /// </summary>
    public async Task<List<FileRow>> MyOpened(ProjectSetting p, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "-ztag", "opened");
        return Tagged(r.Out)
            .Where(t => t.ContainsKey("depotFile"))
            .Select(t => new FileRow(t["depotFile"], t.GetValueOrDefault("action", ""), t.GetValueOrDefault("user", p.User),
                t.GetValueOrDefault("client", p.Workspace), t.GetValueOrDefault("change", "default")))
            .ToList();
    }

    public async Task<List<FileRow>> TeamOpened(ProjectSetting p, CancellationToken ct = default)
    {
        // "-a" lists files opened in all workspaces under the depot, not just this one.
        var r = await Run(p, null, ct, "-ztag", "opened", "-a", "//" + p.Depot + "/...");
        return Tagged(r.Out)
            .Where(t => t.ContainsKey("depotFile"))
            .Select(t => new FileRow(t["depotFile"], t.GetValueOrDefault("action", ""), t.GetValueOrDefault("user", ""),
                t.GetValueOrDefault("client", ""), t.GetValueOrDefault("change", "default"))
            {
                Type = t.GetValueOrDefault("type", ""),
                Locked = IsExclusiveType(t.GetValueOrDefault("type", "")) || t.ContainsKey("ourLock") || t.ContainsKey("otherLock") || t.ContainsKey("locked")
            })
            .ToList();
    }

    /// <summary>
    /// Example: "binary+l" gives true, "text+kl" gives true, and "binary" gives false because there
    /// is no '+'. Only the text after the first '+' is searched.
    /// </summary>
    internal static bool IsExclusiveType(string type)
    {
        var plus = type.IndexOf('+');
        return plus >= 0 && type[(plus + 1)..].Contains('l');
    }

    public async Task<List<FileRow>> OfflineDetailed(ProjectSetting p, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "-ztag", "reconcile", "-n", "-m", "//" + p.Depot + "/...");
        var rows = Tagged(r.Out)
            .Where(t => t.ContainsKey("depotFile") && !TestPluginPath(p, t["depotFile"]) && !NeverSent(p, t["depotFile"]))
            .Select(t => new FileRow(t["depotFile"], t.GetValueOrDefault("action", ""), p.User, p.Workspace, "offline")
            {
                ClientFile = t.GetValueOrDefault("clientFile", ""),
                UnderOtherRoot = t.TryGetValue("clientFile", out var local) && !NormPath(local).StartsWith(NormPath(p.LocalRoot) + "/", StringComparison.Ordinal),
            })
            .ToList();
        var all = r.Out + "\n" + r.Err;
        var openedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each depot path to the user who has it open from the "also opened by user@client"
        // messages. A later match for the same path replaces the earlier one.
        foreach (Match m in Regex.Matches(all, @"(//\S+) - also opened by (\S+?)@(\S+)"))
            openedBy[m.Groups[1].Value] = m.Groups[2].Value;
        // Exclusive-file refusals produce no tagged record, so they are added as rows whose change
        // is "locked:" followed by the holder's name, or with nothing after it when no holder was
        // found.
        foreach (Match m in Regex.Matches(all, @"(//\S+) - can't (edit|delete|add) exclusive file already opened"))
        {
            var path = m.Groups[1].Value;
            if (!rows.Any(x => x.DepotPath == path))
                rows.Add(new FileRow(path, m.Groups[2].Value, p.User, p.Workspace, "locked:" + openedBy.GetValueOrDefault(path, "")));
        }
        // Add rows whose paths AtHead returns are dropped from the list.
        var atHead = await AtHead(p, rows.Where(x => x.Action == "add").Select(x => x.DepotPath).ToList(), ct);
        if (atHead.Count > 0) rows.RemoveAll(x => x.Action == "add" && atHead.Contains(x.DepotPath));
        return rows;
    }

    public async Task<List<ChangeRow>> RecentChanges(ProjectSetting p, int n, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "-ztag", "changes", "-l", "-s", "submitted", "-m", n.ToString(), "//" + p.Depot + "/...");
        var changes = new List<ChangeRow>();
        foreach (var e in Tagged(r.Out))
        {
            // Records without a numeric change are skipped. A missing time becomes MinValue.
            if (!int.TryParse(e.GetValueOrDefault("change"), out var change)) continue;
            var when = long.TryParse(e.GetValueOrDefault("time"), out var secs) ? DateTimeOffset.FromUnixTimeSeconds(secs) : DateTimeOffset.MinValue;
            changes.Add(new ChangeRow(change, e.GetValueOrDefault("user", ""), when, e.GetValueOrDefault("desc", "").Trim()));
        }
        return changes;
    }

    public async Task<List<string>> WorkspaceRoots(ProjectSetting p, CancellationToken ct = default)
    {
        // With no workspace the result is an empty list. If the spec command fails the result is
        // null, so callers can tell a failure apart from a spec that has no roots.
        if (string.IsNullOrEmpty(p.Workspace)) return new List<string>();
        var r = await Run(p, null, ct, "-ztag", "client", "-o", p.Workspace);
        return r.Ok ? SpecRoots(r.Out) : null;
    }

    internal static List<string> SpecRoots(string output)
    {
        // Fields from every record are merged, and the first value for each key wins.
        var records = Tagged(output);
        if (records.Count == 0) return null;
        var spec = new Dictionary<string, string>();
        foreach (var record in records)
            foreach (var (key, value) in record)
                spec.TryAdd(key, value);
        // A spec without Update or Access is treated as a client that does not exist yet, so it
        // has no roots. AltRoots are read from index 0 upward and stop at the first missing index.
        if (!spec.ContainsKey("Update") && !spec.ContainsKey("Access")) return new List<string>();
        var roots = new List<string>();
        var root = spec.GetValueOrDefault("Root");
        if (!string.IsNullOrEmpty(root)) roots.Add(root);
        for (var i = 0; spec.TryGetValue("AltRoots" + i, out var alt); i++) roots.Add(alt);
        return roots;
    }

    /// <summary>
    /// An empty normalized path never matches, so two empty paths are not the same.
    /// </summary>
    internal static bool SamePath(string a, string b) =>
        NormPath(a).Length > 0 && NormPath(a) == NormPath(b);

    public async Task<int> HaveChange(ProjectSetting p, CancellationToken ct = default)
    {
        // A synced delete leaves the have list, so #have never finds a change that only deleted files: with nothing
        // left to sync, the workspace stands at the depot's newest change.
        var sync = await Run(p, null, ct, "-ztag", "sync", "-n", "//" + p.Depot + "/...");
        var r = await Run(p, null, ct, "-ztag", "changes", "-m", "1", "-s", "submitted", "//" + p.Depot + "/..." + (sync.Ok && sync.Out.Trim().Length == 0 ? "" : "#have"));
        // If no change number parses, change stays 0.
        int.TryParse(Tagged(r.Out).FirstOrDefault()?.GetValueOrDefault("change"), out var change);
        return change;
    }

    public async Task<(List<ServerEntry>, List<string>)> ListFolder(ProjectSetting p, string rel, CancellationToken ct = default)
    {
        // Example: rel "Content\Maps\" becomes "//Depot/Content/Maps/". The "*" wildcard lists one
        // level only, both for fstat and for dirs.
        var at = "//" + p.Depot + "/" + (rel.Length > 0 ? rel.Replace('\\', '/').Trim('/') + "/" : "");
        var stat = await Run(p, null, ct, "-ztag", "fstat", "-Ol", "-T",
            "depotFile,headRev,haveRev,headAction,action,otherOpen0,otherLock,fileSize,headTime", at + "*");
        var files = new List<ServerEntry>();
        foreach (var e in Tagged(stat.Out))
        {
            if (!e.TryGetValue("depotFile", out var depotFile)) continue;
            int.TryParse(e.GetValueOrDefault("headRev"), out var headRev);
            int.TryParse(e.GetValueOrDefault("haveRev"), out var haveRev);
            long.TryParse(e.GetValueOrDefault("fileSize"), out var size);
            var headTime = long.TryParse(e.GetValueOrDefault("headTime"), out var secs) ? DateTimeOffset.FromUnixTimeSeconds(secs) : DateTimeOffset.MinValue;
            files.Add(new ServerEntry(depotFile, headRev, haveRev, e.GetValueOrDefault("headAction", ""), e.GetValueOrDefault("action", ""),
                e.GetValueOrDefault("otherOpen0", ""), e.ContainsKey("otherLock"), size, headTime));
        }
        var dirs = await Run(p, null, ct, "dirs", at + "*");
        // Keeps only the last path segment of each folder line, so "//Depot/Content/Maps" becomes
        // "Maps".
        var folders = dirs.Out.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("//", StringComparison.Ordinal))
            .Select(l => l[(l.LastIndexOf('/') + 1)..])
            .Where(n => n.Length > 0)
            .ToList();
        return (files, folders);
    }

    public async Task<List<SyncedFile>> SyncedFiles(ProjectSetting p, CancellationToken ct = default)
    {
        // "-Rh" limits the results to files that are on this workspace's have list.
        var r = await Run(p, null, ct, "-ztag", "fstat", "-Rh", "-T", "depotFile,headRev,haveRev,headAction,clientFile", "//" + p.Depot + "/...");
        var synced = new List<SyncedFile>();
        foreach (var e in Tagged(r.Out))
        {
            if (!e.TryGetValue("depotFile", out var depotFile)) continue;
            int.TryParse(e.GetValueOrDefault("headRev"), out var headRev);
            int.TryParse(e.GetValueOrDefault("haveRev"), out var haveRev);
            synced.Add(new SyncedFile(depotFile, headRev, haveRev, e.GetValueOrDefault("headAction", ""), e.GetValueOrDefault("clientFile", "")));
        }
        return synced;
    }

    public async Task<bool> PrintRevision(ProjectSetting p, string depotPath, int rev, string target, long maxBytes, CancellationToken ct = default)
    {
        var spec = $"{depotPath}#{rev}";
        var stat = Tagged((await Run(p, null, ct, "-ztag", "fstat", "-Ol", "-T", "fileSize,headAction", spec)).Out).FirstOrDefault();
        // Returns false when the revision is unknown, was deleted, has no readable size or is
        // larger than maxBytes. Nothing is printed in those cases.
        if (stat == null || stat.GetValueOrDefault("headAction", "").Contains("delete")) return false;
        if (!long.TryParse(stat.GetValueOrDefault("fileSize"), out var size) || size > maxBytes) return false;
        // Success needs both a good exit status and the target file being present afterwards.
        return (await Run(p, null, ct, "print", "-q", "-o", target, spec)).Ok && File.Exists(target);
    }
}
