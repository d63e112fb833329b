using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    /// <summary>
    /// Lists files opened in change no under the project depot, sorted by depot path, each paired
    /// with its local size; submit sends them in this order.
    /// </summary>
    private async Task<List<(string Path, long Bytes)>> SendPlan(
        ProjectSetting p, int no, CancellationToken ct)
    {
        var opened = await Run(p, null, ct, "-ztag", "fstat", "-Ro", "-e", no.ToString(),
            "-T", "depotFile,clientFile,action", "//" + p.Depot + "/...");
        return Tagged(opened.Out)
            .Where(t => t.ContainsKey("depotFile"))
            .OrderBy(t => t["depotFile"], StringComparer.Ordinal)
            .Select(t =>
            {
                var action = t.GetValueOrDefault("action", "");
                var local = t.GetValueOrDefault("clientFile", "");
                long size = 0;
                // Deleted or moved-away files have nothing on disk to send, so they count as zero
                // bytes.
                if (action != "delete" && action != "move/delete")
                    try
                    {
                        if (local.Length > 0 && File.Exists(local))
                            size = new FileInfo(local).Length;
                    }
                    catch { }
                return (Path: local, Bytes: size);
            }).ToList();
    }

    /// <summary>genel ilerleme yüzdesi × toplam = gidilen bayt; bayttan dosyaya</summary>
    internal static (int idx, string file) SendPosition(IReadOnlyList<(string name, long size)> plan, long bytes)
    {
        // Finds the file whose byte range holds the given offset. With sizes 10, 20, 30: bytes 0
        // to 9 give index 0, bytes 10 to 29 give index 1, and bytes 60 or more give (3, "").
        long acc = 0;
        for (var i = 0; i < plan.Count; i++)
        {
            acc += plan[i].size;
            if (bytes < acc) return (i, plan[i].name);
        }
        return (plan.Count, "");
    }

}
