/*
 * Wraps p4 commands for resolving conflicts, cleaning up pending changelists, listing a submitted
 * change's files, and switching the workspace between allwrite and noallwrite. Each method runs p4
 * through Run or RunOnFiles and reads the tagged (-ztag) output through Tagged. Shelf changelists,
 * recognised by IsShelf, are handled apart from ordinary pending changes. MakeWritable and
 * UseCheckouts flip the same Options flag in opposite directions by editing the client spec text
 * and feeding it back with `client -i`.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    public async Task<Result> KeepMine(ProjectSetting p, string depotPath, CancellationToken ct = default)
    {
        // yerimde HAVE # sunucu başındaysa resolve dosyayı yerinde bırakır, imleç de olduğu yerde kalırdı
        var sync = await Run(p, null, ct, "sync", depotPath);
        // A failed sync still counts as success when the error says the file is already
        // up-to-date; any other sync failure is returned before resolving.
        if (!sync.Ok && !sync.Err.Contains("up-to-date")) return sync;
        // `-ay` accepts the workspace copy, so the local edits win the resolve.
        return await Run(p, null, ct, "resolve", "-ay", depotPath);
    }

    public async Task<Result> TakeTheirs(ProjectSetting p, string depotPath, CancellationToken ct = default, string? backupRoot = null)
    {
        var (local, _) = await LocalState(p, depotPath, ct);
        // The local file is copied aside before anything destructive happens; if KeepCopy reports
        // a failure, that result is returned and nothing is reverted.
        var (backup, bad) = KeepCopy(p, local, backupRoot);
        if (bad is not null) return bad;
        // Revert drops the open state and local edits; if it fails, the forced sync does not run.
        var re = await Run(p, null, ct, "revert", depotPath);
        if (!re.Ok) return re;
        // `-f` makes sync rewrite the file even when the have revision already matches the server.
        var r = await Run(p, null, ct, "sync", "-f", depotPath);
        AppLog.Write("sunucudaki alındı (çakışma): " + depotPath +
                     (backup.Length > 0 ? ", yedek: " + backup : "") + " → " + (r.Ok ? "tamam" : LastLineOf(r.Text)));
        // The backup path is put on the sync result so callers can show where the old local copy
        // went; it is empty when no copy was made.
        return r with { Backup = backup };
    }

    /// <summary>True when the depot path holds only ASCII letters, digits, spaces and / . _ - ( ).</summary>
    public static bool GoodName(string depotPath) =>
        Regex.IsMatch(depotPath, @"^[A-Za-z0-9/._\- ()]+$");

    public async Task<int> TidyEmptyChanges(ProjectSetting p, CancellationToken ct = default)
    {
        // Lists this user's pending changes in this workspace; `-l` gives the full description
        // that IsShelf checks.
        var pending = await Run(p, null, ct, "-ztag", "changes", "-l", "-s", "pending", "-u", p.User, "-c", p.Workspace);
        var gone = 0;
        foreach (var t in Tagged(pending.Out))
        {
            if (!t.TryGetValue("change", out var no)) continue;
            var desc = t.GetValueOrDefault("desc", "");
            // The shelf changelist is never deleted here; its opened files are moved back to the
            // default changelist instead.
            if (IsShelf(desc))
            {
                var o = Tagged((await Run(p, null, ct, "-ztag", "opened", "-c", no)).Out)
                    .Select(x => x.GetValueOrDefault("depotFile", ""))
                    .Where(x => x.Length > 0).ToList();
                if (o.Count > 0) await RunOnFiles(p, ct, o, "reopen", "-c", "default");
                continue;
            }
            // Changes that still hold shelved files are kept, even when nothing is opened in them.
            if (t.ContainsKey("shelved")) continue;
            var open = Tagged((await Run(p, null, ct, "-ztag", "opened", "-c", no)).Out)
                .Any(x => x.ContainsKey("depotFile"));
            if (open) continue;
            // Only a change with no opened and no shelved files reaches this point; the count
            // grows only when the delete succeeds.
            var rm = await Run(p, null, ct, "change", "-d", no);
            if (rm.Ok) gone++;
        }
        return gone;
    }

    public async Task<List<FileRow>> ChangeFiles(ProjectSetting p, int change, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "-ztag", "describe", "-s", change.ToString());
        var files = new List<FileRow>();
        foreach (var t in Tagged(r.Out))
        {
            // `describe -s` tags files as depotFile0, depotFile1, and so on; the loop stops at the
            // first index that is missing.
            for (var i = 0; ; i++)
            {
                if (!t.TryGetValue("depotFile" + i, out var df)) break;
                // An absent or unparsable rev leaves Rev at 0.
                int.TryParse(t.GetValueOrDefault("rev" + i), out var rev);
                files.Add(new FileRow(df, t.GetValueOrDefault("action" + i, ""),
                    t.GetValueOrDefault("user", ""), "", change.ToString()) { Rev = rev });
            }
        }
        return files;
    }

    public static bool UnrealOpenOn(ProjectSetting p) => Engine.IsOpen(p);

    /// <summary>Çalışma alanını yazılabilir yapar; yazamazsa mesaj döner</summary>
    public async Task<string> MakeWritable(ProjectSetting p, CancellationToken ct = default)
    {
        var cs = await Run(p, null, ct, "client", "-o", p.Workspace);
        // `\bnoallwrite\b` only matches the whole token on the Options line; the replace keeps the
        // rest of that line and swaps in allwrite.
        if (cs.Ok && Regex.IsMatch(cs.Out, @"(?m)^Options:.*\bnoallwrite\b"))
        {
            var newSpec = Regex.Replace(cs.Out, @"(?m)^(Options:.*)\bnoallwrite\b", "$1allwrite");
            var set = await Run(p, newSpec, ct, "client", "-i");
            if (!set.Ok) return L.T("Çalışma alanı yazılabilir yapılamadı: {0}", LastLineOf(set.Err));
        }
        // Sync bir depot dosyasını üzerine yazarken chmod 444 ile salt-okunur bırakır; checkout onu tanımaz.
        var n = 0;
        // Every file under LocalRoot except scratch paths loses its ReadOnly attribute; errors on
        // single files are ignored so one locked file does not stop the walk.
        await Task.Run(() =>
        {
            foreach (var f in Directory.EnumerateFiles(p.LocalRoot, "*", SearchOption.AllDirectories))
            {
                if (Engine.IsScratchPath(f, p.LocalRoot)) continue;
                try
                {
                    var a = File.GetAttributes(f);
                    if ((a & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(f, a & ~FileAttributes.ReadOnly);
                        n++;
                    }
                }
                catch { }
            }
        }, ct);
        // Returns an empty string when no file needed changing.
        return n > 0 ? L.T("{0} dosya yazılabilir yapıldı.", n) : "";
    }

    /// <summary>allwrite'ı kapatır; dosyalara dokunmaz</summary>
    public async Task UseCheckouts(ProjectSetting p, CancellationToken ct = default)
    {
        var cs = await Run(p, null, ct, "client", "-o", p.Workspace);
        // `\ballwrite\b` does not match inside "noallwrite", because there is no word boundary
        // between "o" and "a"; a workspace that is already noallwrite is left alone.
        if (!cs.Ok || !Regex.IsMatch(cs.Out, @"(?m)^Options:.*\ballwrite\b")) return;
        var newSpec = Regex.Replace(cs.Out, @"(?m)^(Options:.*)\ballwrite\b", "$1noallwrite");
        var set = await Run(p, newSpec, ct, "client", "-i");
        if (!set.Ok)
            AppLog.Write("Çalışma alanı salt okunura döndürülemedi: " + LastLineOf(set.Err));
    }

}
