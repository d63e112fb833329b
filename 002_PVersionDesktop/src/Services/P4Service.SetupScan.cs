/*
 * Compares the project depot with the local disk through p4 preview and status commands and reads
 * the results from tagged output. CompareDisk returns a status per file from `diff -sl`. LocalAdds
 * previews `reconcile -a` and splits its candidate adds into two lists: files that exist only
 * locally, and files that AtHead reports. NewLocalFiles exposes only the first list. OpenedAs
 * gathers the paths opened with a given action, in both depot and client form.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    /// <summary>Diskle karşılaştırma; klasör büyükse yavaş</summary>
    public async Task<List<DiskState>> CompareDisk(ProjectSetting p, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "-ztag", "diff", "-sl", "//" + p.Depot + "/...");
        // Records missing any of depotFile, clientFile or status are dropped.
        return Tagged(r.Out).Where(t => t.ContainsKey("depotFile") && t.ContainsKey("clientFile") && t.ContainsKey("status"))
            .Select(t => new DiskState(t["depotFile"], t["clientFile"], t["status"])).ToList();
    }

    /// <summary>Çalışma alanı allwrite ise true; değilse false</summary>
    public async Task<bool> AllWrite(ProjectSetting p, CancellationToken ct = default)
    {
        var cs = await Run(p, null, ct, "client", "-o", p.Workspace);
        // noallwrite içindeki "allwrite" sayılmasın diye (?<!no) şart
        return Regex.IsMatch(cs.Out, @"(?m)^Options:.*(?<!no)allwrite\b");
    }

    /// <summary>Çalışma alanında var ama sunucuda yok; uzaktan gelenleri reconcile add sanmasın diye sonuçtan düşürülür</summary>
    public async Task<List<(string depot, string local)>> NewLocalFiles(ProjectSetting p, CancellationToken ct = default) =>
        (await LocalAdds(p, ct)).local;

    /// <summary>Kimsenin eklemediği add = yukardan gelip giden dosya; itilecek/geri alınacak tek yer</summary>
    private async Task<(List<(string depot, string local)> local, List<string> incoming)> LocalAdds(
        ProjectSetting p, CancellationToken ct)
    {
        // `-n` only previews, so nothing is opened; `-a` limits the preview to adds.
        var r = await Run(p, null, ct, "-ztag", "reconcile", "-n", "-a", "//" + p.Depot + "/...");
        var all = Tagged(r.Out).Where(t => t.GetValueOrDefault("action") == "add" &&
                t.ContainsKey("depotFile") && t.ContainsKey("clientFile"))
            .Select(t => (depot: t["depotFile"], local: t["clientFile"]))
            .Where(x => !NeverSent(p, x.depot) && !TestPluginPath(p, x.depot)).ToList();
        var head = await AtHead(p, all.Select(x => x.depot).ToList(), ct);
        // Every depot path AtHead returns goes to the second list, as bare depot paths; the rest
        // stay as local adds with both paths.
        return (all.Where(x => !head.Contains(x.depot)).ToList(), all.Where(x => head.Contains(x.depot)).Select(x => x.depot).ToList());
    }

    private async Task<HashSet<string>> OpenedAs(ProjectSetting p, IReadOnlyCollection<string> paths, string action,
        CancellationToken ct)
    {
        // p4 çalışma yolu da istediği için hem depotFile hem clientFile dönülüyor
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // No paths means no p4 call and an empty set.
        if (paths.Count == 0) return set;
        // The set is case-insensitive, so a caller can look up a path in either depot or client
        // form.
        var r = await RunOnFiles(p, ct, paths, "-ztag", "fstat", "-T", "depotFile,clientFile,action");
        foreach (var t in Tagged(r.Out))
            if (t.GetValueOrDefault("action") == action)
            {
                if (t.TryGetValue("depotFile", out var d)) set.Add(d);
                if (t.TryGetValue("clientFile", out var l)) set.Add(l);
            }
        return set;
    }

}
