using System.IO;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    /// <summary>How many submitted changes the depot holds beyond the newest one this workspace has.</summary>
    public async Task<int> Behind(ProjectSetting p, CancellationToken ct = default)
    {
        var head = await Run(p, null, ct, "-ztag", "changes", "-m", "1", "-s", "submitted", $"//{p.Depot}/...");
        int.TryParse(Tagged(head.Out).FirstOrDefault()?.GetValueOrDefault("change"), out var h);
        var o = await HaveChange(p, ct);
        // h is 0 when no submitted change exists or the output has no parsable number, and h <= o
        // means the workspace already has the newest change. Either way nothing is behind.
        if (h == 0 || h <= o) return 0;
        // Change numbers are shared across the whole server, so the range is counted rather than
        // subtracted. For example, o = 120 and h = 125 list the changes 121 to 125 that touch this
        // depot, which may be fewer than 5.
        var all = await Run(p, null, ct, "-ztag", "changes", "-s", "submitted", $"//{p.Depot}/...@{o + 1},@{h}");
        return Tagged(all.Out).Count(t => t.ContainsKey("change"));
    }

    /// <summary>
    /// Open for add, edit or delete whatever the workspace changed under the depot. Files that already exist at the
    /// head revision on the server (opened for add without a have revision, or found as new by reconcile) are settled
    /// separately and handed back in ServerToo; names the rule rejects and test plugin paths are left out.
    /// </summary>
    public async Task<Result> ReconcileNow(ProjectSetting p, CancellationToken ct = default)
    {
        var opened = await Run(p, null, ct, "-ztag", "fstat", "-Ro", "-T", "depotFile,action,headRev,headAction,haveRev",
            $"//{p.Depot}/...");
        // An open add with no have revision whose head is still live means the server already
        // holds the file, so it is settled instead of being submitted as new.
        var openedAtHead = Tagged(opened.Out)
            .Where(t => t.GetValueOrDefault("action") == "add" && !t.ContainsKey("haveRev")
                && int.TryParse(t.GetValueOrDefault("headRev"), out var hr) && hr > 0
                && t.GetValueOrDefault("headAction", "") is not ("delete" or "move/delete" or "purge" or "archive"))
            .Select(t => t["depotFile"]).ToList();

        var dry = await Run(p, null, ct, "-ztag", "reconcile", "-n", "-m", $"//{p.Depot}/...");
        // Everything reconcile says it would open.
        var found = Tagged(dry.Out).Where(t => t.ContainsKey("depotFile")).ToList();
        var adds = found.Where(t => t.GetValueOrDefault("action") == "add").Select(t => t["depotFile"]).ToList();

        var atHead = await AtHead(p, adds, ct);

        // New files the server already holds at head are settled instead of being opened for add.
        var (_, both) = await SettleServerCopies(p, openedAtHead.Concat(atHead), ct);

        // With nothing to reconcile, the dry run's own result is returned, still carrying the
        // settled files.
        if (found.Count == 0) return dry with { ServerToo = both };

        // Files settled as server copies are left out here so they are not opened a second time.
        var files = found.Where(t => !IsBlockedAdd(t.GetValueOrDefault("action", ""), t["depotFile"])
            && !TestPluginPath(p, t["depotFile"]) && !atHead.Contains(t["depotFile"]) && !NeverSent(p, t["depotFile"]))
            .Select(t => t["depotFile"]).ToList();
        // New files whose name breaks the rule are not opened; they are only logged.
        var bad = found.Count(t => IsBlockedAdd(t.GetValueOrDefault("action", ""), t["depotFile"]));
        if (bad > 0) AppLog.Write($"adı kurala uymayan {bad} yeni dosya listeye alınmadı: {string.Join(", ", found.Where(t => IsBlockedAdd(t.GetValueOrDefault("action", ""), t["depotFile"])).Take(5).Select(t => t["depotFile"]))}{(bad > 5 ? " …" : "")}");

        return files.Count == 0 ? new Result(0, "", "") { ServerToo = both }
            : await RunOnFiles(p, ct, [.. files], "reconcile", "-m") with { ServerToo = both };
    }

    /// <summary>A new file (add or move/add) whose depot path does not pass the naming rule.</summary>
    internal static bool IsBlockedAdd(string action, string depotPath) =>
        action is "add" or "move/add" && !GoodName(depotPath);

    /// <summary>Revert the opened adds whose name the rule rejects, keeping the files on disk (revert -k), and return their client paths.</summary>
    public async Task<List<string>> DropBlockedAdds(ProjectSetting p, CancellationToken ct = default)
    {
        var bad = Tagged((await Run(p, null, ct, "-ztag", "fstat", "-Ro", "-T", "depotFile,clientFile,action",
                $"//{p.Depot}/...")).Out)
            .Where(t => t.TryGetValue("depotFile", out var d) && IsBlockedAdd(t.GetValueOrDefault("action", ""), d))
            .ToList();
        if (bad.Count == 0) return [];
        // When the revert fails nothing is logged and an empty list is returned, as if nothing had
        // been dropped.
        if (!(await RunOnFiles(p, ct, bad.Select(t => t["depotFile"]), "revert", "-k")).Ok) return [];
        AppLog.Write($"adı kurala uymayan {bad.Count} yeni dosya gönderim listesinden çıkarıldı (revert -k): {string.Join(", ", bad.Take(5).Select(t => t["depotFile"]))}{(bad.Count > 5 ? " …" : "")}");
        // A missing client path falls back to the depot path.
        return bad.Select(t => t.GetValueOrDefault("clientFile", t["depotFile"])).ToList();
    }

    /// <summary>Revert the opened adds that lie in the personal folder or are the personal ignore file, keeping the files on disk, and return how many were reverted.</summary>
    public async Task<int> DropPersonalAdds(ProjectSetting p, CancellationToken ct = default)
    {
        var mine = Tagged((await Run(p, null, ct, "-ztag", "fstat", "-Ro", "-T", "depotFile,action", $"//{p.Depot}/...")).Out)
            .Where(t => t.GetValueOrDefault("action") == "add").Select(t => t.GetValueOrDefault("depotFile", ""))
            .Where(d => Engine.IsPersonalDepotPath(d) || d.EndsWith("/.p4ignore.pversion", StringComparison.OrdinalIgnoreCase)).ToList();
        if (mine.Count == 0) return 0;
        var r = await RunOnFiles(p, ct, mine, "revert", "-k");
        if (r.Ok) AppLog.Write($"kişisel klasörden {mine.Count} dosya listeden çıkarıldı (revert -k): {string.Join(", ", mine.Take(5))}{(mine.Count > 5 ? " …" : "")}");
        // The count is reported only when the revert succeeded; a failed revert returns 0.
        return r.Ok ? mine.Count : 0;
    }

    /// <summary>Revert the opened adds whose client file is no longer on disk and return how many were reverted.</summary>
    public async Task<int> DropMissingAdds(ProjectSetting p, CancellationToken ct = default)
    {
        var gone = Tagged((await Run(p, null, ct, "-ztag", "fstat", "-Ro", "-T", "depotFile,clientFile,action",
                $"//{p.Depot}/...")).Out)
            .Where(t => t.GetValueOrDefault("action") is "add" or "move/add")
            .Where(t => t.TryGetValue("clientFile", out var c) && c.Length > 0 && !File.Exists(c))
            .Select(t => t.GetValueOrDefault("depotFile", "")).Where(d => d.Length > 0).ToList();
        if (gone.Count == 0) return 0;
        // Files are counted as dropped only if the revert succeeded.
        return (await RunOnFiles(p, ct, gone, "revert", "-k")).Ok ? gone.Count : 0;
    }

    /// <summary>
    /// Revert everything opened under the depot, keeping the files on disk, then remove the empty changes that
    /// are left behind. A revert that only says nothing was opened counts as success.
    /// </summary>
    public async Task<Result> ResetList(ProjectSetting p, CancellationToken ct = default)
    {
        var r = await Run(p, null, ct, "revert", "-k", $"//{p.Depot}/...");
        // A revert that only reports "not opened" is treated as success, so tidying still runs.
        if (!r.Ok && !r.Text.Contains("not opened")) return r;
        await TidyEmptyChanges(p, ct);
        return new Result(0, r.Out, "");
    }

    public async Task<Dictionary<string, FileFacts>> Facts(ProjectSetting p, IEnumerable<string> depotPaths, CancellationToken ct = default)
    {
        // Duplicates are dropped before the query; results are keyed case-insensitively by depot
        // path.
        var paths = depotPaths.Distinct().ToList();
        var facts = new Dictionary<string, FileFacts>(StringComparer.OrdinalIgnoreCase);
        if (paths.Count == 0) return facts;
        var r = await RunOnFiles(p, ct, paths, "-ztag", "fstat", "-T",
            "depotFile,clientFile,action,headRev,haveRev,headAction,otherOpen,otherOpen0,otherLock");
        foreach (var t in Tagged(r.Out))
            if (t.TryGetValue("depotFile", out var d))
            {
                // A missing revision parses as 0.
                int.TryParse(t.GetValueOrDefault("headRev"), out var head);
                int.TryParse(t.GetValueOrDefault("haveRev"), out var have);
                facts[d] = new FileFacts(d, head, have, t.GetValueOrDefault("headAction", ""),
                    t.GetValueOrDefault("otherOpen0", ""), t.ContainsKey("otherLock"),
                    t.GetValueOrDefault("clientFile", ""), t.GetValueOrDefault("action", ""));
            }
        return facts;
    }

    public async Task<FileFacts?> FactsOf(ProjectSetting p, string path, CancellationToken ct = default) =>
        (await Facts(p, [path], ct)).Values.FirstOrDefault();

    /// <summary>
    /// Move a new file that is not on the server into the recycle bin. If it is opened for add, that is reverted
    /// first (keeping the file). With <paramref name="onlyRedirector"/> set, anything that is not a redirector is
    /// left alone and a file already on the server is skipped without a message.
    /// </summary>
    public async Task<Discarded> DiscardNew(ProjectSetting p, string path, bool onlyRedirector, CancellationToken ct = default)
    {
        // The name is taken after the last slash of either kind, so "//d/a/b.uasset" and
        // "C:\\a\\b.uasset" both give "b.uasset".
        var name = path[(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1)..];
        var f = await FactsOf(p, path, ct);
        // The client file is preferred; without one the given path is used as it stands.
        var local = f?.ClientFile is { Length: > 0 } c ? c : path;
        // A depot path with no client file has no working copy on this machine: there is nothing here to recycle.
        if (local.StartsWith("//", StringComparison.Ordinal)) return new Discarded(false, path, L.T("{0} bu bilgisayarda bulunamadı.", name));
        if (onlyRedirector && !UnrealTools.IsRedirector(local)) return new Discarded(false, local, null);
        if (f is { OnServer: true }) return new Discarded(false, local, onlyRedirector ? null : L.T("{0} sunucuda var; silinmedi.", name));
        if (f?.Action is { Length: > 0 })
        {
            // An open action other than add means the file has a server revision, so it is not
            // recycled.
            if (f.Action != "add") return new Discarded(false, local, L.T("{0} sunucuda var; silinmedi.", name));
            var r = await RevertKeep(p, [f.DepotPath], ct);
            // A revert that reports files it did not touch leaves the add open, so the file is
            // kept.
            if (!r.Ok || MissedFiles(r)) return new Discarded(false, local, LastLineOf(r.Text));
        }
        var fail = Trash.Recycle(local);
        return new Discarded(fail is null, local, fail);
    }

    /// <summary>
    /// Delete those files on the server and submit the deletion (delete -k), then move the local copies to the Recycle Bin. Files that
    /// somebody else has open, that are moved and not yet submitted, or that another program holds open are refused
    /// before anything changes. Files already open are reverted first and files behind the head are marked as synced
    /// without touching the disk, then the deletion is staged in a new numbered change and submitted.
    /// </summary>
    public async Task<Deleted> DeleteNow(ProjectSetting p, IEnumerable<string> depotPaths, string description, CancellationToken ct = default)
    {
        // Paths without a server revision are dropped silently; only an empty result is reported.
        var files = (await Facts(p, depotPaths, ct)).Values.Where(f => f.OnServer).ToList();
        if (files.Count == 0) return NotDeleted(L.T("Dosya sunucuda bulunamadı."));
        var foreign = files.FirstOrDefault(f => f.OtherOpen.Length > 0);
        if (foreign is not null) return NotDeleted(L.T("{0}: {1} üstünde çalışıyor; o gönderince silinebilir.", FileName(foreign), foreign.OtherUser));
        var moved = files.FirstOrDefault(f => f.Action.StartsWith("move/", StringComparison.Ordinal));
        if (moved is not null) return NotDeleted(L.T("{0} taşındı ve henüz gönderilmedi; önce gönder.", FileName(moved)));
        // A file another program holds open is reported before anything is changed.
        if (await Task.Run(() => files.FirstOrDefault(f => f.ClientFile.Length > 0 && InUse(f.ClientFile))) is { } elsewhere)
            return NotDeleted(L.T("{0} başka bir programda açık; önce kapat.", FileName(elsewhere)));

        var paths = files.Select(f => f.DepotPath).ToList();

        // Files that are already open are reverted, keeping their content, so they can be opened for delete.
        var stale = files.Where(f => f.Action.Length > 0).Select(f => f.DepotPath).ToList();
        if (stale.Count > 0)
        {
            var r = await RevertKeep(p, stale, ct);
            if (!r.Ok) return NotDeleted(LastLineOf(r.Text));
        }

        // Files behind the head are marked as synced without touching the disk, so the delete is against the head revision.
        var behind = files.Where(f => f.HaveRev != f.HeadRev).ToList();
        if (behind.Count > 0)
        {
            var r = await RunOnFiles(p, ct, behind.Select(f => f.DepotPath), "sync", "-k");
            if (!r.Ok) return NotDeleted(LastLineOf(r.Text));
        }

        // A return of 0 means no change number could be created.
        var no = await NewChange(p, description, ct);
        if (no == 0) return NotDeleted(L.T("Gönderim listesi oluşturulamadı."));
        // Staged in the numbered change, not the default one, so a refused submit can be undone on its own.
        var marked = await RunOnFiles(p, ct, paths, "delete", "-k", "-c", no.ToString());
        // The numbered change must hold exactly the files to delete. If any path failed to open
        // for delete, the change is discarded before a partial deletion can be submitted.
        if (Tagged((await Run(p, null, ct, "-ztag", "opened", "-c", no.ToString())).Out).Count(t => t.ContainsKey("depotFile")) != paths.Count)
            return await Discard(LastLineOf(marked.Text));
        var sent = await Run(p, null, ct, "submit", "-c", no.ToString());
        if (!sent.Ok) return await Discard(LastLineOf(sent.Text));
        // The local copies go to the Recycle Bin; Left holds those that could not be moved there.
        var left = await Task.Run(() => paths.Where(d => DepotFile.TryClient(p, d, out var f) && Trash.Recycle(f) is not null).ToList());
        return new(true, SubmittedChange(sent), "", Left: left);

        // A refused delete leaves nothing open: the files leave the numbered change, kept as they are on disk, and the change goes.
        async Task<Deleted> Discard(string why)
        {
            await Run(p, null, ct, "revert", "-k", "-c", no.ToString(), $"//{p.Depot}/...");
            await Run(p, null, ct, "change", "-d", no.ToString());
            return NotDeleted(why);
        }
    }

    /// <summary>True when another program holds the file open so that it cannot be opened exclusively.</summary>
    private static bool InUse(string file)
    {
        if (!File.Exists(file)) return false;
        try
        {
            // FileShare.None fails with IOException while another process has the file open.
            // Access denied means the test cannot be made, so the file is treated as not in use.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Revert the files but keep their local content.</summary>
    public Task<Result> RevertKeep(ProjectSetting p, IEnumerable<string> paths, CancellationToken ct = default) =>
        RunOnFiles(p, ct, paths, "revert", "-k");

    /// <summary>Put the chosen files into a new numbered changelist (from the default one) and submit it. If anything breaks, the files go back to the default list.</summary>
    public async Task<Result> SubmitFiles(ProjectSetting p, string description, IEnumerable<string> depotPaths, CancellationToken ct = default, IProgress<SyncState>? progress = null)
    {
        var paths = depotPaths.Distinct().ToList();
        // An empty or all-duplicate selection fails before any change is created.
        if (paths.Count == 0) return new(1, "", L.T("Gönderilecek dosya yok."));
        var no = await NewChange(p, description, ct);
        if (no == 0) return new(1, "", L.T("Gönderim listesi oluşturulamadı."));
        var m = await RunOnFiles(p, ct, paths, "reopen", "-c", no.ToString());
        var opened = Tagged((await Run(p, null, ct, "-ztag", "opened", "-c", no.ToString())).Out).Count(t => t.ContainsKey("depotFile"));
        // A reopen can fail for some or all files. If none reached the new change, the empty
        // change is deleted so it is not left behind.
        if (opened == 0)
        {
            await Run(p, null, ct, "change", "-d", no.ToString());
            return m.Ok ? new(1, "", L.T("Seçilen dosyalar açık değil; gönderilecek bir şey yok.")) : m;
        }
        var r = progress is null ? await Run(p, null, ct, "submit", "-c", no.ToString())
                                 : await SubmitWithProgress(p, no, opened, progress, ct);
        if (!r.Ok)
        {
            // On a failed submit the files go back to the default list before the numbered change
            // is deleted, since a change that still has files cannot be deleted.
            await RunOnFiles(p, ct, paths, "reopen", "-c", "default");
            await Run(p, null, ct, "change", "-d", no.ToString());
        }
        return r;
    }

    /// <summary>Submit a numbered change while reporting progress by file count and by the bytes the send plan expects.</summary>
    private async Task<Result> SubmitWithProgress(ProjectSetting p, int no, int total, IProgress<SyncState> progress, CancellationToken ct)
    {
        var plan = await SendPlan(p, no, ct);
        var totalBytes = plan.Sum(x => x.Bytes);
        progress.Report(new SyncState(0, total, 0, totalBytes, 0, ""));
        string? current = null;
        long seen = 0;
        int named = 0;
        var samples = new Queue<(DateTime At, long Bytes)>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This polls every 750 ms so that bytes move within a large file between server lines. The
        // delay ignores the token, so cancelling only ends the loop at its next check and never
        // throws; the finally block waits for it.
        var watch = Task.Run(async () =>
        {
            while (!stop.Token.IsCancellationRequested)
            {
                await Task.Delay(750, CancellationToken.None);
                // The bytes of the current file are estimated from its size on disk, added to the
                // bytes of the files already finished.
                if (current is not { Length: > 0 } file || IsQuiet || !File.Exists(file)) continue;
                long now;
                try { now = new FileInfo(file).Length; } catch (IOException) { continue; }
                TransferRate.Slide(samples, seen + now);
                progress.Report(new SyncState(named, total, seen + now, totalBytes, TransferRate.RateOf(samples), file));
            }
        });
        Result r;
        try
        {
            r = await RunStreaming(p, ct, line =>
            {
                if (ProgressNumbers.StreamSending(line) is { } n)
                {
                    // A file number never goes backwards, even if lines arrive out of order.
                    if (n > named) named = n;
                    // Once the server names a later file, seen jumps to the planned bytes of all
                    // earlier files, and the rate samples restart so the jump does not count as
                    // speed.
                    if (seen < ProgressNumbers.SentBefore(plan, named))
                    {
                        seen = ProgressNumbers.SentBefore(plan, named);
                        lock (samples) samples.Clear();
                    }
                    // Only file numbers the send plan covers are mapped to a path; beyond the plan
                    // the previous path is kept.
                    if (named <= plan.Count) current = plan[named - 1].Path;
                    progress.Report(new SyncState(named, total, seen, totalBytes, TransferRate.RateOf(samples), current ?? ""));
                }
            }, process => TransferWatch.Attach(process, p, samples, "göndererek", l => progress.Report(new SyncState(named, total, seen, totalBytes, TransferRate.RateOf(samples), current ?? "", Transfer: l))), "submit", "-c", no.ToString());
        }
        finally { stop.Cancel(); await watch; }
        // A final full report is sent, since the last file line may come before its bytes are
        // counted.
        if (r.Ok) progress.Report(new SyncState(total, total, totalBytes, totalBytes, 0, ""));
        return r;
    }
}
