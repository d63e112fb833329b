/*
 * Queries and repair steps for a project's depot, built on p4 commands sent through Run, mostly
 * with -ztag so that Tagged can turn the output into one key/value dictionary per record. Audit is
 * the main flow. It compares the disk with the server through CompareDisk, re-syncs missing files,
 * opens changed and new files, then collects long-open files and clears stale shelves, adding
 * everything to one AuditReport. The other public methods are single queries or actions (local
 * work, forced re-download, shelves, sync preview, history, restoring a revision) that share the
 * same Run/Tagged pattern and the ProjectSetting fields Depot, User and Workspace.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    /// <summary>
    /// Denetim: eksik dosyaları getirir, çalışma kopyasını sunucudaki kayıtla karşılaştırır,
    /// değişenleri listeye alır, sunucuda olmayan yeni dosyaları ekler ve uzun süredir açık
    /// duranları bildirir. Hiçbir şeyi teslim etmez.
    /// </summary>
    public async Task<AuditReport> Audit(ProjectSetting p, IProgress<string>? progress, CancellationToken ct = default)
    {
        // Each step below only adds to this report; no step reads back what an earlier step wrote,
        // except the name-check dedupe further down.
        var rep = new AuditReport();

        // Önce yerel ağacı sunucuyla karşılaştır: hangi dosya yok, hangisi değişmiş.
        progress?.Report(L.T("Dosyalar sunucudakiyle karşılaştırılıyor… (büyük projede birkaç dakika sürebilir)"));
        // Each entry carries a Status of "missing", "diff" or "same", plus its local path, depot
        // path and whether the file is writable; every later step filters this one list.
        var disk = await CompareDisk(p, ct);
        AppLog.Write($"denetim: {disk.Count:N0} dosya karşılaştırıldı ({disk.Count(d => d.Status == "missing")} eksik, {disk.Count(d => d.Status == "diff")} farklı)");

        // 1. Eksik dosyaları getir; yerinde varsa hiç indirmiyoruz.
        var missing = disk.Where(d => d.Status == "missing" && !File.Exists(d.Local)).ToList();
        int done = 0;
        // Syncing 200 paths per command keeps each argument list bounded. For 450 missing files
        // there are three calls (200, 200, 50), and progress shows 0/450, 200/450 and 400/450,
        // since it is reported before each chunk.
        foreach (var chunk in missing.Chunk(200))
        {
            progress?.Report(L.T("Eksik dosyalar indiriliyor: {0}/{1}", done, missing.Count));
            await RunOnFiles(p, ct, chunk.Select(d => d.DepotPath), "sync", "-f");
            done += chunk.Length;
        }
        // The count comes from checking the disk again after the sync, not from the sync output,
        // so a file the server could not deliver is not counted.
        rep.Redownloaded = missing.Count(d => File.Exists(d.Local));

        // 2. Sunucudan farklı olanları listeye al; herkes yazamıyorsa değişmemiş yazılabilir dosyalar salt okunur yapılır.
        var changed = disk.Where(d => d.Status == "diff").Select(d => d.DepotPath).ToList();
        if (changed.Count > 0)
        {
            progress?.Report(L.T("Değişen {0} dosya listeye alınıyor…", changed.Count));
            // Opening for edit can fail for some files, so the result is checked file by file
            // below.
            await RunOnFiles(p, ct, changed, "edit");
            var opened = await OpenedAs(p, changed, "edit", ct);
            // Files actually opened as edit are counted; the rest go to ChangedHeld as depot
            // paths.
            rep.ChangedOpened = changed.Count(opened.Contains);
            rep.ChangedHeld.AddRange(changed.Where(c => !opened.Contains(c)));
        }
        // Only unchanged files that are still writable are touched. A file that cannot be changed
        // is skipped by the empty catch, so the loop goes on and MadeReadOnly counts only the
        // successes.
        if (!await AllWrite(p, ct))
            foreach (var d in disk.Where(d => d.Status == "same" && d.Writable))
            {
                try { File.SetAttributes(d.Local, File.GetAttributes(d.Local) | FileAttributes.ReadOnly); rep.MadeReadOnly++; }
                catch { /* kilitli */ }
            }

        // 3. Sunucuda olmayan yeni dosyalar.
        progress?.Report(L.T("Sunucuda olmayan yeni dosyalar aranıyor…"));
        // LocalAdds splits unknown local files into fresh ones and ones that also exist on the
        // server; the second group is settled into an exact-match count and copies that differ.
        var (fresh, serverSide) = await LocalAdds(p, ct);
        var (matched, serverCopies) = await SettleServerCopies(p, serverSide, ct);
        rep.MatchedServer = matched;
        rep.ServerToo.AddRange(serverCopies);
        // New files whose depot name fails GoodName are reported by local path and are never
        // opened for add.
        rep.NameBlocked.AddRange(fresh.Where(f => !GoodName(f.depot)).Select(f => f.local));

        // Ad kuralına takılan diğer dosyalar da eklenir (klasörler sayılmaz).
        var misnamed = await Task.Run(() =>
            NameCheck.Scan(p.LocalRoot).Where(i => !i.IsDir).Select(i => i.FullPath).ToList(), ct);
        // The comparison ignores case, so a file already blocked above is not listed twice.
        rep.NameBlocked.AddRange(misnamed.Where(s => !rep.NameBlocked.Contains(s, StringComparer.OrdinalIgnoreCase)));

        var good = fresh.Where(f => GoodName(f.depot)).ToList();
        if (good.Count > 0)
        {
            progress?.Report(L.T("{0} yeni dosya listeye alınıyor…", good.Count));
            // add takes local paths, but OpenedAs below is asked with depot paths, so the report
            // holds depot paths.
            await RunOnFiles(p, ct, good.Select(f => f.local), "add");   // yerel yol
            // Yalnızca gerçekten add ile açılanlar sayılır.
            var added = await OpenedAs(p, good.Select(f => f.depot).ToList(), "add", ct);
            rep.NewOpened.AddRange(good.Where(f => added.Contains(f.depot)).Select(f => f.depot));
        }

        // 4. Uzun süredir bekleyen dosyalar.
        progress?.Report(L.T("Uzun süredir bekleyen dosyalara bakılıyor…"));
        rep.LongOpen.AddRange(await LongOpenFiles(p, ct));

        // 5. Bayat raf kopyalarının temizliği; hata denetimi durdurmaz.
        try { rep.ShelfDropped = await TidyStaleShelf(p, ct); }
        catch (Exception ex) { AppLog.Write("denetim: raf temizliği: " + ex.Message); }

        AppLog.Write($"denetim bitti: {rep.Redownloaded} yeniden indirildi, {rep.ChangedOpened} değişiklik listeye alındı ({rep.ChangedHeld.Count} başkasında), {rep.MadeReadOnly} salt okunur yapıldı, {rep.NewOpened.Count} yeni, {rep.NameBlocked.Count} ad kuralına takıldı, {rep.LongOpen.Count} uzun süredir açık, raftan {rep.ShelfDropped} kopya, sunucudakiyle aynı {rep.MatchedServer}, sunucuda da olan ve farklı {rep.ServerToo.Count}");
        return rep;
    }

    /// <summary>
    /// Uzun süredir açık duran dosyalar: bekleyen listenin açılış zamanına, liste bulunamazsa
    /// dosyanın son yazılma zamanına bakılır.
    /// </summary>
    async Task<List<string>> LongOpenFiles(ProjectSetting p, CancellationToken ct)
    {
        var limit = DateTimeOffset.UtcNow - LongOpenAfter;

        // Bekleyen listelerin açılış zamanları.
        var lists = new Dictionary<string, DateTimeOffset>();
        // Maps each pending changelist of this user and workspace to its opening time, which is
        // given as Unix seconds; records with no change or unparsable time are skipped.
        foreach (var t in Tagged((await Run(p, null, ct, "-ztag", "changes", "-s", "pending", "-u", p.User, "-c", p.Workspace)).Out))
            if (t.TryGetValue("change", out var c) && long.TryParse(t.GetValueOrDefault("time"), out var start))
                lists[c] = DateTimeOffset.FromUnixTimeSeconds(start);

        // -Ro limits fstat to files opened in this workspace, and -T keeps only the four fields
        // used below.
        var r = await Run(p, null, ct,
            "-ztag", "fstat", "-Ro", "-T", "depotFile,clientFile,action,change", $"//{p.Depot}/...");

        var late = new List<string>();
        foreach (var t in Tagged(r.Out))
        {
            // Personal depot paths are never reported as long-open.
            if (!t.TryGetValue("depotFile", out var d) || Engine.IsPersonalDepotPath(d)) continue;

            DateTimeOffset since;
            // A file in a list not found above, such as one with no change field (the "" default
            // matches nothing), falls back to its last write time. With neither, the file is
            // skipped.
            if (lists.TryGetValue(t.GetValueOrDefault("change", ""), out var start))
                since = start;
            else if (t.TryGetValue("clientFile", out var local) && File.Exists(local))
                since = File.GetLastWriteTimeUtc(local);
            else continue;

            // The comparison is strict. If LongOpenAfter is 14 days, a file opened 20 days ago is
            // late and one opened 10 days ago is not.
            if (since < limit) late.Add(d);
        }
        return late;
    }

    /// <summary>
    /// Bu makinedeki yerel iş: açık dosyalar, sunucudan farklı olanlar ve sunucuda olmayan yeni dosyalar.
    /// </summary>
    public async Task<LocalWork> FindLocalWork(ProjectSetting p, CancellationToken ct = default)
    {
        var w = new LocalWork();

        var fs = await Run(p, null, ct, "-ztag", "fstat", "-Ro", "-T", "depotFile", $"//{p.Depot}/...");
        // Empty depot paths are dropped, and duplicates differing only in case collapse to one
        // entry.
        w.Opened.AddRange(Tagged(fs.Out).Select(t => t.GetValueOrDefault("depotFile", "")).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));

        bool allwrite = await AllWrite(p, ct);

        // Sunucudan farklı olanlar: dosya yazılabilirse (ya da herkes yazabiliyorsa) düzenleme,
        // değilse bozulmuş sayılır.
        foreach (var d in (await CompareDisk(p, ct)).Where(d => d.Status == "diff"))
            (allwrite || d.Writable ? w.Edited : w.Damaged).Add(d.DepotPath);

        var fresh = await NewLocalFiles(p, ct);
        w.New.AddRange(fresh.Select(f => f.depot));
        return w;
    }

    /// <summary>
    /// Açık ve değişmiş dosyalar dışındaki her şeyi sahip olunan sürümüyle yeniden indirir.
    /// Değişen dosyalar önce listeye alınır; iptal yalnızca parçalar arasında dinlenir.
    /// </summary>
    public async Task<(int Done, int Total, int Opened, bool Stopped)> ForceRedownload(ProjectSetting p, LocalWork work, IProgress<(int Done, int Total)>? progress, CancellationToken ct = default)
    {
        int opened = 0;
        if (work.Edited.Count > 0)
        {
            // The edit and every query here use CancellationToken.None, so opening changed files
            // and building the list always finish; ct is only checked between sync chunks.
            await RunOnFiles(p, CancellationToken.None, work.Edited, "edit");
            var nowOpen = await OpenedAs(p, work.Edited, "edit", CancellationToken.None);
            // Only entries that look like depot paths ("//…") are counted as opened.
            opened = nowOpen.Count(x => x.StartsWith("//", StringComparison.Ordinal));
        }

        var fs = await Run(p, null, CancellationToken.None, "-ztag", "fstat", "-Ro", "-T", "depotFile", $"//{p.Depot}/...");
        // Files opened now (this query runs after the edit above) are kept, together with the
        // caller's Edited and Opened lists. The set ignores case, so a kept path in different case
        // is not re-synced.
        var keep = new HashSet<string>(
            Tagged(fs.Out).Select(t => t.GetValueOrDefault("depotFile", "")).Where(d => d.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        keep.UnionWith(work.Edited);
        keep.UnionWith(work.Opened);

        // have lists every file this workspace holds; whatever is not kept is re-synced.
        var have = await Run(p, null, CancellationToken.None, "-ztag", "have", $"//{p.Depot}/...");
        var list = Tagged(have.Out).Select(t => t.GetValueOrDefault("depotFile", ""))
                                   .Where(d => d.Length > 0 && !keep.Contains(d)).ToList();
        AppLog.Write($"tümünü yeniden indir: {list.Count:N0} dosya, korunan {keep.Count:N0}");

        int done = 0;
        progress?.Report((0, list.Count));
        foreach (var chunk in list.Chunk(200))
        {
            // Cancellation is checked before each chunk, so a chunk already started always
            // finishes. With 450 files, cancelling during the first chunk returns (200, 450,
            // opened, true).
            if (ct.IsCancellationRequested)
            {
                AppLog.Write($"tümünü yeniden indir durduruldu: {done:N0}/{list.Count:N0}");
                return (done, list.Count, opened, true);
            }
            // "#have" re-syncs the revision the workspace already holds, and -f forces the file to
            // be rewritten even if it is writable.
            await RunOnFiles(p, CancellationToken.None, chunk.Select(d => d + "#have"), "sync", "-f");
            done += chunk.Length;
            progress?.Report((done, list.Count));
        }
        AppLog.Write($"tümünü yeniden indir bitti: {done:N0} dosya, {opened} değişen dosya listeye alındı");
        return (done, list.Count, opened, false);
    }

    /// <summary>
    /// Kullanıcının bu uygulamanın açtığı raflarını dosya sayılarıyla listeler.
    /// </summary>
    public async Task<List<ShelfRow>> MyShelves(ProjectSetting p, CancellationToken ct = default)
    {
        // -l returns the full description, which IsShelf and the sender parsing below depend on.
        var r = await Run(p, null, ct, "-ztag", "changes", "-l", "-s", "shelved",
                          "-u", p.User, $"//{p.Depot}/...");
        var shelves = new List<ShelfRow>();
        foreach (var t in Tagged(r.Out))
        {
            if (!int.TryParse(t.GetValueOrDefault("change"), out var no)) continue;
            var desc = t.GetValueOrDefault("desc", "").Trim();
            if (!IsShelf(desc)) continue;                               // benim açmadığım raflara dokunma

            // Dosya sayısı için her satırın "depotFileN" anahtarı alınır; N sıfırdan başlar.
            var d = await Run(p, null, ct, "-ztag", "describe", "-S", "-s", no.ToString());
            // The count adds up the depotFile keys over all records of the describe output, so a
            // shelf with depotFile0 and depotFile1 counts 2.
            int n = Tagged(d.Out).Sum(x => x.Keys.Count(k => k.StartsWith("depotFile")));

            // A missing or unparsable time becomes MinValue instead of skipping the shelf.
            var when = long.TryParse(t.GetValueOrDefault("time"), out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : DateTimeOffset.MinValue;
            // Açıklamada '·' varsa kimden geldiği ondan sonra yazılıdır; yoksa çalışma alanı adı kullanılır.
            var from = desc.Contains('·') ? desc[(desc.IndexOf('·') + 1)..].Trim() : t.GetValueOrDefault("client", "");

            shelves.Add(new ShelfRow(no, t.GetValueOrDefault("client", ""), from, when, n));
        }
        return shelves;
    }

    /// <summary>Rafı çalışma kopyasına, varsayılan listeye alır.</summary>
    public Task<Result> Unshelve(ProjectSetting p, int change, CancellationToken ct = default)
        => Run(p, null, ct, "unshelve", "-s", change.ToString(), "-c", "default");

    /// <summary>
    /// Teslim çıktısından "Change N (...) submitted" satırının değişiklik numarasını çıkarır;
    /// değişiklik yeniden numaralandıysa yeni numara döner, bulunamazsa 0.
    /// </summary>
    public static int SubmittedChange(Result r)
    {
        // Out and Err are joined so the line is found in either stream. "Change 120 renamed change
        // 125 and submitted" gives 125, and "Change 120 submitted" gives 120.
        var m = Regex.Match(r.Out + "\n" + r.Err, @"Change (\d+) (?:renamed change (\d+) and )?submitted");
        return m.Success ? int.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value) : 0;
    }

    /// <summary>
    /// `p4 sync`'in yapacaklarını (indir/sil) değiştirmeden verir.
    /// </summary>
    public async Task<(List<PullPlanRow>? Rows, Result Raw)> PullPlan(ProjectSetting p, CancellationToken ct = default)
    {
        // -n lists what sync would do without changing any file.
        var r = await Run(p, null, ct, "-ztag", "sync", "-n", $"//{p.Depot}/...");
        // On failure Rows is null and the raw result is returned so the caller can show the error.
        if (!r.Ok) return (null, r);
        return (Tagged(r.Out)
            .Where(t => t.ContainsKey("depotFile") && t.GetValueOrDefault("clientFile", "").Length > 0)
            .Select(t => new PullPlanRow(t["depotFile"], t["clientFile"], t.GetValueOrDefault("action", "")))
            .ToList(), r);
    }

    /// <summary>
    /// Teslimlerin kaç dosya taşıdığı; hepsi tek describe çağrısıyla sorulur.
    /// </summary>
    public async Task<Dictionary<int, int>> ChangeFileCounts(ProjectSetting p, IEnumerable<int> changes, CancellationToken ct = default)
    {
        var ids = changes.Distinct().Select(c => c.ToString()).ToList();
        var counts = new Dictionary<int, int>();
        // With no change numbers, describe is never run and the result is empty.
        if (ids.Count == 0) return counts;

        var args = new List<string> { "-ztag", "describe", "-s" };
        args.AddRange(ids);
        foreach (var t in Tagged((await Run(p, null, ct, args.ToArray())).Out))
            if (int.TryParse(t.GetValueOrDefault("change"), out var ch))
                counts[ch] = t.Keys.Count(k => k.StartsWith("depotFile", StringComparison.Ordinal));
        return counts;
    }

    /// <summary>
    /// Depo dosyasının son 50 sürümlük geçmişi, tam açıklamalarıyla.
    /// </summary>
    public async Task<List<RevRow>> History(ProjectSetting p, string depotPath, CancellationToken ct = default)
    {
        // -m 50 caps the revisions, and -l returns full descriptions instead of shortened ones.
        var r = await Run(p, null, ct, "-ztag", "filelog", "-m", "50", "-l", depotPath);
        var rows = new List<RevRow>();
        foreach (var t in Tagged(r.Out))
            foreach (var k in t.Keys.Where(k => k.StartsWith("rev", StringComparison.Ordinal) && int.TryParse(k.AsSpan(3), out _))
                                    .Select(k => int.Parse(k.AsSpan(3))).Order())
            {
                // A value that fails to parse leaves rev or ch at 0 instead of dropping the row.
                int.TryParse(t[$"rev{k}"], out var rev);
                int.TryParse(t.GetValueOrDefault($"change{k}"), out var ch);
                var when = long.TryParse(t.GetValueOrDefault($"time{k}"), out var s)
                    ? DateTimeOffset.FromUnixTimeSeconds(s) : DateTimeOffset.MinValue;
                rows.Add(new RevRow(rev, ch, t.GetValueOrDefault($"action{k}", ""),
                                    t.GetValueOrDefault($"user{k}", ""), when,
                                    t.GetValueOrDefault($"desc{k}", "").Trim()));
            }
        return rows;
    }

    /// <summary>
    /// Bir sürümü (#rev) çalışma kopyasına koyar. Yerel değişiklik varsa önce yedeği alınır;
    /// sunucuda silinmiş dosya yeniden eklenir, değilse düzenlemeye açılır.
    /// </summary>
    public async Task<Result> RestoreVersion(ProjectSetting p, string depotPath, int rev, CancellationToken ct = default, string? backupRoot = null)
    {
        var rs = await Run(p, null, ct, "-ztag", "where", depotPath);
        // where maps the depot path to this machine's path; without one nothing is changed.
        var local = Tagged(rs.Out).FirstOrDefault()?.GetValueOrDefault("path");
        if (string.IsNullOrEmpty(local))
            return new Result(1, "", L.T("dosyanın bu bilgisayardaki yeri bulunamadı"));

        string backup = "";
        // The local file is copied aside only when it differs from the server. A failed copy stops
        // the restore before anything is overwritten.
        if ((await LocalState(p, depotPath, ct)).changed)
        {
            var k = KeepCopy(p, local, backupRoot);
            backup = k.Backup;
            if (k.Failure != null) return k.Failure;
        }

        var hs = await Run(p, null, ct, "-ztag", "fstat", "-T", "headAction", depotPath);
        // A head revision of "delete" or "move/delete" means the file is re-added after printing
        // instead of being opened for edit.
        var deleted = Tagged(hs.Out).FirstOrDefault()?.GetValueOrDefault("headAction") is "delete" or "move/delete";

        if (!deleted)
        {
            await Run(p, null, ct, "sync", depotPath);
            var ed = await Run(p, null, ct, "edit", depotPath);
            // An edit that fails only because the file is already open is accepted, so restoring
            // twice in a row works.
            if (!ed.Ok && !ed.Out.Contains("currently opened")) return ed;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        // The read-only flag is cleared so print -o can overwrite a file that is not opened.
        if (File.Exists(local)) File.SetAttributes(local, File.GetAttributes(local) & ~FileAttributes.ReadOnly);

        // print writes the chosen revision's content over the local file, while the open edit or
        // add decides what a later submit sends.
        var pr = await Run(p, null, ct, "print", "-q", "-o", local, $"{depotPath}#{rev}");
        if (!pr.Ok) return pr with { Backup = backup };
        // Each result returned after the backup step carries the backup path, which is empty when
        // no copy was made.
        return (deleted ? await Run(p, null, ct, "add", local) : pr) with { Backup = backup };
    }

    /// <summary>Dosyayı sunucuya en son teslim eden kullanıcı.</summary>
    public async Task<string> LastSubmitter(ProjectSetting p, string depotPath, CancellationToken ct = default)
    {
        // -m 1 returns only the newest revision, whose fields end in 0. With no record, or no user
        // field, the result is "".
        var l = Tagged((await Run(p, null, ct, "-ztag", "filelog", "-m", "1", depotPath)).Out).FirstOrDefault();
        return l?.GetValueOrDefault("user0", "") ?? "";
    }
}
