/*
 * Manages one per-workspace shelf changelist, whose description begins with a fixed marker that
 * IsShelf checks. ShelfChange finds that change, and can create it with NewChange. Shelve moves
 * files into it, shelves them and moves them back to the default changelist. The two tidy methods
 * delete shelved copies and then delete the changelist once nothing is shelved or opened in it.
 * NeverSent decides which depot paths are never offered for submit.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    private static bool IsShelf(string desc) => desc.Trim().StartsWith("PVersion raf", StringComparison.Ordinal);

    public async Task<int> ShelfChange(ProjectSetting p, bool create, CancellationToken ct = default)
    {
        // The first pending change whose description carries the shelf marker wins, so a duplicate
        // shelf change is never picked.
        var pending = await Run(p, null, ct, "-ztag", "changes", "-l", "-s", "pending", "-u", p.User, "-c", p.Workspace);
        foreach (var t in Tagged(pending.Out))
            if (IsShelf(t.GetValueOrDefault("desc", "")) && int.TryParse(t.GetValueOrDefault("change"), out var no))
                return no;
        // With create false, a missing shelf gives 0; callers treat 0 as "no shelf".
        return create ? await NewChange(p, ShelfLabel + " - " + Environment.MachineName, ct) : 0;
    }

    /// <summary>Dosyaları rafa alır; dosyalar açık kalır ve varsayılan listeye döner</summary>
    public async Task<Result> Shelve(ProjectSetting p, IEnumerable<string> depotPaths, CancellationToken ct = default)
    {
        // The paths are read twice, for both reopen calls, so they are put into a list first.
        var paths = depotPaths.ToList();
        var no = await ShelfChange(p, true, ct);
        if (no == 0) return new Result(1, "", L.T("raf oluşturulamadı"));
        var mv = await RunOnFiles(p, ct, paths, "reopen", "-c", no.ToString());
        // A "not opened" error is tolerated, so files that were not open do not stop the shelve.
        if (!mv.Ok && !mv.Err.Contains("not opened")) return mv;
        // `-f` replaces any copies of the same files already in the shelf.
        var sh = await Run(p, null, ct, "shelve", "-f", "-c", no.ToString());
        // Files go back to the default changelist whether or not the shelve succeeded.
        await RunOnFiles(p, ct, paths, "reopen", "-c", "default");
        return sh;
    }

    /// <summary>Gönderilen dosyaların (null ise hepsinin) raftaki kopyasını siler; raf boşalınca raf değişikliğini de siler; raf yoksa hiçbir şey yapmaz</summary>
    public async Task TidyShelf(ProjectSetting p, IEnumerable<string>? sent, CancellationToken ct = default)
    {
        var no = await ShelfChange(p, false, ct);
        if (no == 0) return;
        // With a null list, the whole shelf is deleted instead of the given files only.
        if (sent is not null)
            await RunOnFiles(p, ct, sent, "shelve", "-d", "-c", no.ToString());
        else
            await Run(p, null, ct, "shelve", "-d", "-c", no.ToString());
        var s = await Run(p, null, ct, "-ztag", "describe", "-S", "-s", no.ToString());
        var o = await Run(p, null, ct, "-ztag", "opened", "-c", no.ToString());
        var hasS = Tagged(s.Out).Any(t => t.ContainsKey("depotFile0"));
        var hasO = Tagged(o.Out).Any(t => t.ContainsKey("depotFile"));
        // The changelist is deleted only when no shelved file (no depotFile0) and no opened file
        // remain.
        if (!hasS && !hasO) await Run(p, null, ct, "change", "-d", no.ToString());
    }

    /// <summary>Çalışma alanı raf değişikliği numarasında kalan ve açık olmayanların rafta kalan kopyasını siler. 2025.2 `p4 shelve -i` ile gerçekten sizan değişiklikler görülmüştür. Boşalırsa değişikliği siler.</summary>
    public async Task<int> TidyStaleShelf(ProjectSetting p, CancellationToken ct = default)
    {
        var no = await ShelfChange(p, false, ct);
        if (no == 0) return 0;

        var r = await Run(p, null, ct, "-ztag", "describe", "-S", "-s", no.ToString());
        if (!r.Ok) return 0;
        // Collects every depotFileN value, that is each shelved file in the change.
        var shelved = Tagged(r.Out).SelectMany(t => t
            .Where(kv => Regex.IsMatch(kv.Key, @"^depotFile\d+$")).Select(kv => kv.Value)).ToList();

        // açık olanlardan biri bile o -c numarasındaysa `p4 shelve -d` 'submitted or opened' diye reddediyor
        // (2025.2 ile görüldü); olmayanlar yeniden rafa alınmıyor, alınsa zaten aşağıda düşecek kopya
        var o = await Run(p, null, ct, "-ztag", "opened");
        // When no file is opened anywhere, p4 reports "not opened"; that still counts as an empty
        // open list rather than a failure.
        if (!o.Ok && !o.Text.Contains("not opened")) return 0;
        var open = new HashSet<string>(Tagged(o.Out)
            .Select(t => t.GetValueOrDefault("depotFile", "")).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
        // A shelved copy is stale when its depot path is not opened anywhere in the workspace,
        // compared case-insensitively.
        var stale = shelved.Where(f => !open.Contains(f)).ToList();

        var dropped = 0;
        // Deletes go in batches of 200; dropped counts only batches that succeed, so 450 stale
        // files with a failed second batch give 250.
        foreach (var chunk in stale.Chunk(200))
        {
            var d = await RunOnFiles(p, ct, chunk, "shelve", "-d", "-c", no.ToString());
            if (d.Ok) dropped += chunk.Length;
        }
        if (dropped > 0)
            AppLog.Write($"raf {no}: açık olmayan {dropped} dosyanın rafta kalan kopyası silindi ({shelved.Count - dropped} kopya kaldı)");

        var left = await Run(p, null, ct, "-ztag", "describe", "-S", "-s", no.ToString());
        var wip = await Run(p, null, ct, "-ztag", "opened", "-c", no.ToString());
        var hasS = Tagged(left.Out).Any(t => t.ContainsKey("depotFile0"));
        var hasO = Tagged(wip.Out).Any(t => t.ContainsKey("depotFile"));
        // The change is deleted only if the describe call succeeded and neither shelved nor opened
        // files remain.
        if (left.Ok && !hasS && !hasO && (await Run(p, null, ct, "change", "-d", no.ToString())).Ok)
            AppLog.Write($"raf {no}: boş kaldı, silindi");
        return dropped;
    }

    internal static bool NeverSent(ProjectSetting p, string depotPath)
    {
        // Personal depot paths and the .p4ignore.pversion file are always excluded, whatever depot
        // they are in.
        if (Engine.IsPersonalDepotPath(depotPath) ||
            depotPath.EndsWith("/.p4ignore.pversion", StringComparison.OrdinalIgnoreCase))
            return true;
        var prefix = "//" + p.Depot + "/";
        // Paths outside the project depot are not treated as never-sent.
        if (!depotPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var rest = depotPath[prefix.Length..];
        // Compares the path relative to the depot root with each RootScratch folder plus "/"; for
        // depot "Game", the path "//Game/Tmp/a.txt" matches an entry "Tmp", while "//Game/Tmpx/a"
        // does not.
        return RootScratch.Any(s => rest.StartsWith(s + "/", StringComparison.OrdinalIgnoreCase));
    }
}
