using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

/// <summary>
/// Streamed p4 runs (pull and send) and how their progress is measured.
/// </summary>
public sealed partial class P4Service
{
    private static bool OpenedByMe(ProjectSetting p, Dictionary<string, string> t) =>
        string.Equals(t.GetValueOrDefault("user"), p.User, StringComparison.OrdinalIgnoreCase)
        && string.Equals(t.GetValueOrDefault("client"), p.Workspace, StringComparison.OrdinalIgnoreCase);

    /// <summary>Opened by another user, or by this user in another workspace.</summary>
    private static bool OpenedByOthersHere(ProjectSetting p, Dictionary<string, string> t) => !OpenedByMe(p, t);

    /// <summary>Bytes a running p4 has read and written (Windows), -1 when they can't be read.</summary>
    internal static long ProcessBytes(Process pr)
    {
        long read = ReadBytes(pr), written = Written(pr);
        return read < 0 || written < 0 ? -1 : read + written;
    }

    /// <summary>True while the running p4's own byte counts are being reported, so no estimate is needed.</summary>
    private static bool IsQuiet => TransferWatch.Counting;

    /// <summary>
    /// Runs p4 with progress indicators and hands each line of its output on as it comes. Cancelling stops p4.
    /// </summary>
    private async Task<Result> RunStreaming(ProjectSetting p, CancellationToken ct, Action<string> onLine, Action<Process>? attach, params string[] args)
    {
        var psi = Psi(p, false, ["-I", .. args]);
        using var proc = Process.Start(psi)!;
        using var stop = ct.Register(() => { try { proc.Kill(true); } catch { } });
        attach?.Invoke(proc);
        var errTask = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        var all = new StringBuilder();
        while (await proc.StandardOutput.ReadLineAsync(CancellationToken.None) is { } raw)
        {
            var line = Decode(raw);
            all.Append(line).Append('\n');
            onLine(line);
        }
        await proc.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        var r = new Result(proc.ExitCode, all.ToString(), Decode(await errTask));
        AppLog.Write($"p4 {string.Join(" ", args.Take(2))}{(args.Length > 2 ? " …" : "")} → {(r.Ok ? "tamam" : "hata " + r.Code + ": " + LastLineOf(r.Err))}");
        return r;
    }

    /// <summary>
    /// The pull itself: the whole depot, or the depot paths listed one per line in <paramref name="listFile"/>;
    /// with <paramref name="parallel"/> the server is asked to send files over several connections.
    /// Each file written is named to <paramref name="onFile"/>.
    /// </summary>
    private Task<Result> RunWithPull(ProjectSetting p, bool parallel, string? listFile, CancellationToken ct,
        IProgress<SyncState> progress, Action<string> onFile)
    {
        var args = new List<string>();
        if (listFile != null) args.AddRange(["-x", listFile]);
        args.Add("sync");
        if (parallel) args.Add("--parallel=threads=4");
        if (listFile == null) args.Add($"//{p.Depot}/...");
        return RunStreaming(p, ct, line =>
        {
            if (!IsFileLine(line)) return;
            // "//D/a.png#3 - updating C:\P\a.png": the local path follows the verb when p4 gives one.
            var m = Regex.Match(line, @" - (?:added as|updat(?:ed|ing)|deleted as|refreshing) (.+)$");
            onFile(m.Success ? m.Groups[1].Value.Trim() : line[..line.IndexOf(" - ", StringComparison.Ordinal)]);
        }, null, args.ToArray());
    }

    /// <summary>Waits for the next progress tick; false once the pull is over.</summary>
    private static async Task<bool> WaitOrSilence(CancellationToken ct, P4Service p4, ProjectSetting p)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); }
            catch (OperationCanceledException) { return false; }
            if (!IsQuiet && Directory.Exists(p.LocalRoot)) return true;
        }
        return false;
    }

    /// <summary>
    /// How a pull's progress is measured: with <paramref name="local"/>, by the files written under the
    /// workspace root since the pull began (scratch folders left out); otherwise nothing is measured.
    /// </summary>
    private static Func<ProjectSetting, DateTime, (int Files, long Bytes)> SizeSamples(bool local) =>
        (p, since) => local ? WrittenSince(p.LocalRoot, since) : (0, 0L);

    private static (int Files, long Bytes) WrittenSince(string root, DateTime since)
    {
        int files = 0;
        long bytes = 0;
        try
        {
            var kind = Engine.Detect(root);
            foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                if (f.LastWriteTimeUtc < since || Engine.IsScratchPath(f.FullName, root, kind)) continue;
                files++;
                bytes += f.Length;
            }
        }
        catch { }
        return (files, bytes);
    }

    private static SyncState ProgressSnapshot(ProjectSetting p, int total, long totalBytes, DateTime began, long earlier,
        Func<ProjectSetting, DateTime, (int Files, long Bytes)> measure, Queue<(DateTime At, long Bytes)> samples, string? current)
    {
        var (files, bytes) = measure(p, began);
        var done = Math.Min(totalBytes, earlier + bytes);
        TransferRate.Slide(samples, done);
        return new SyncState(Math.Min(files, total), total, done, totalBytes, TransferRate.RateOf(samples), current ?? "");
    }

    /// <summary>Where the file is on this computer, and whether it differs from the revision this workspace has.</summary>
    private async Task<(string local, bool changed)> LocalState(ProjectSetting p, string depotPath, CancellationToken ct)
    {
        var t = Tagged((await Run(p, null, ct, "-ztag", "fstat", "-Ol", "-T", "clientFile,headType,digest,haveRev", depotPath)).Out)
            .FirstOrDefault() ?? new Dictionary<string, string>();
        var local = t.GetValueOrDefault("clientFile", "");
        if (local.Length == 0 || !File.Exists(local)) return (local, false);
        if (!t.ContainsKey("haveRev") || !t.TryGetValue("digest", out var digest)) return (local, true);
        return (local, !string.Equals(await LocalDigest(local, t.GetValueOrDefault("headType", ""), ct), digest, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Depot paths of a project and where they stand on this computer.</summary>
internal static class DepotFile
{
    /// <summary>//Depot/rel → LocalRoot/rel; false for a path outside the project's depot.</summary>
    public static bool TryClient(ProjectSetting p, string depotPath, out string local)
    {
        var prefix = "//" + p.Depot + "/";
        local = "";
        if (!depotPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || p.LocalRoot.Length == 0) return false;
        local = Path.Combine(p.LocalRoot, depotPath[prefix.Length..].Replace('/', Path.DirectorySeparatorChar));
        return true;
    }
}

/// <summary>Transfer speed from byte counts sampled over the last few seconds.</summary>
internal static class TransferRate
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    public static void Slide(Queue<(DateTime At, long Bytes)> samples, long bytesNow)
    {
        var now = DateTime.UtcNow;
        lock (samples)
        {
            samples.Enqueue((now, bytesNow));
            while (samples.Count > 2 && now - samples.Peek().At > Window) samples.Dequeue();
        }
    }

    /// <summary>Bytes per second between the oldest and the newest sample; 0 until there are two.</summary>
    public static long RateOf(Queue<(DateTime At, long Bytes)> samples)
    {
        (DateTime At, long Bytes) first, last;
        lock (samples)
        {
            if (samples.Count < 2) return 0;
            first = samples.Peek();
            last = samples.Last();
        }
        var seconds = (last.At - first.At).TotalSeconds;
        return seconds <= 0 ? 0 : Math.Max(0, (long)((last.Bytes - first.Bytes) / seconds));
    }
}

/// <summary>What a streamed submit's progress lines say about the file being sent.</summary>
internal static class ProgressNumbers
{
    private static readonly Regex Numbered = new(@"\b(\d+)\s*(?:/|of)\s*(\d+)\b", RegexOptions.IgnoreCase);

    /// <summary>The number (from 1) of the file a progress line says is being sent, or null for any other line.</summary>
    public static int? StreamSending(string line)
    {
        if (!line.Contains("//", StringComparison.Ordinal)) return null;
        var m = Numbered.Match(line);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0 ? n : null;
    }

    /// <summary>The planned bytes of the files before file number <paramref name="n"/>.</summary>
    public static long SentBefore(IReadOnlyList<(string Path, long Bytes)> plan, int n) =>
        plan.Take(Math.Max(0, n - 1)).Sum(x => x.Bytes);
}

/// <summary>
/// Watches a running p4 from outside: the bytes it has moved so far, read from the system (Windows' IO counters,
/// /proc on Linux), turned into a transfer line while it runs.
/// </summary>
internal static class TransferWatch
{
    private static int _counting;

    public static bool Counting => Volatile.Read(ref _counting) > 0;

    public static void Attach(Process p4, ProjectSetting p, Queue<(DateTime At, long Bytes)> samples, string verb, Action<string> onTransferLine)
    {
        _ = Task.Run(async () =>
        {
            var rate = new Queue<(DateTime At, long Bytes)>();
            var counted = false;
            try
            {
                while (!p4.HasExited)
                {
                    var moved = Moved(p4);
                    if (moved >= 0)
                    {
                        if (!counted) { counted = true; Interlocked.Increment(ref _counting); }
                        TransferRate.Slide(rate, moved);
                        onTransferLine(L.T("{0} {1} · {2}", P4Service.SizeText(moved), L.T(verb), P4Service.SpeedText(TransferRate.RateOf(rate))));
                    }
                    await Task.Delay(750);
                }
            }
            catch { }
            finally { if (counted) Interlocked.Decrement(ref _counting); }
        });
    }

    /// <summary>Bytes the process has read and written, or -1 when the system does not tell.</summary>
    private static long Moved(Process p4)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                long sum = 0;
                foreach (var l in File.ReadLines($"/proc/{p4.Id}/io"))
                    if ((l.StartsWith("rchar:") || l.StartsWith("wchar:")) && long.TryParse(l[6..].Trim(), out var v)) sum += v;
                return sum;
            }
            return P4Service.ProcessBytes(p4);
        }
        catch { return -1; }
    }
}
