/*
 * Refreshes the server panel, scans file names, resolves files that differ from the server copy,
 * tracks files that cannot be sent, renames bad names and shows the project's Unreal version.
 * RefreshServerAsync fills ServerChanges, TeamFiles and their headers from the P4 service, guarded
 * by _refreshingServer. ScanNamesAsync runs NameCheck.Scan off the UI thread, merges the paths it
 * collects with _offlineBlocked and hands the result to SetBlocked. The rename and copy commands
 * end by calling ScanNamesAsync and/or CheckAsync so the lists match the disk again. _localEngine,
 * _engineAssociation and EngineLine are shared by ResetEngine, DetectEngineAsync and
 * SetLocalEngine.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using System.IO;
using Avalonia.Platform.Storage;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    async Task RefreshServerAsync()
    {
        // _refreshingServer stops overlapping refreshes; it is set inside the try and cleared in
        // finally, so an exception cannot leave it stuck and block later refreshes.
        if (Selected is null || !_p4.Installed || NeedPassword || _refreshingServer) return;
        var p = Selected.Setting;
        try
        {
            _refreshingServer = true;
            var changes = await _p4.RecentChanges(p, 30);
            var have = await _p4.HaveChange(p);
            // Picks the newest listed change not above the synced one: with changes 105, 103, 100
            // and have 104, here is 103; if no change qualifies it is 0.
            var here = changes.FirstOrDefault(c => c.Number <= have)?.Number ?? 0;
            _milestones = await ReadMilestonesAsync(p);
            // The selected change is remembered by number because Clear drops the selection; after
            // refilling it is looked up again and becomes null if that change is no longer listed.
            var keepChange = SelectedChange?.Number;
            ServerChanges.Clear();
            foreach (var c in changes)
                ServerChanges.Add(c with { IsNew = have > 0 && c.Number > have, IsHere = c.Number == here, Milestones = MilestonesOf(c.Number) });
            if (keepChange is { } num)
                SelectedChange = ServerChanges.FirstOrDefault(c => c.Number == num);
            var behind = await _p4.Behind(p);
            BehindCount = behind;
            Behind = behind > 0;
            // Records which project BehindCount belongs to.
            _behindFor = p.ProjectId;

            ServerHeader = Behind ? L.T("Sunucu ({0} yeni)", BehindCount) : L.T("Sunucu");
            ServerNote = Behind
                ? L.T("Ekip {0} değişiklik gönderdi; bilgisayarındaki kopya geride. Güncelle ve aç ile al.", BehindCount)
                : (changes.Count > 0 ? L.T("Kopyan sunucuyla aynı.") : L.T("Henüz gönderilmiş değişiklik yok."));

            var opened = await _p4.TeamOpened(p);   // öteki çalışma alanlarının açık dosyaları
            TeamFiles.Clear();
            // Only entries matching both the user and the workspace are skipped, so the same
            // user's other workspaces still appear as team files.
            foreach (var f in opened.Where(f => f.User != p.User || f.Workspace != p.Workspace))
                TeamFiles.Add(f);
            TeamHeader = TeamFiles.Count > 0 ? L.T("Ekip ({0})", TeamFiles.Count) : L.T("Ekip");
            // Tested before the status is touched: the connected line is restored only when
            // nothing is offline or blocked and the status was already neutral or connected, so an
            // existing warning is not overwritten.
            var wasConnected = Status.Length > 0 && Status == _connectedLine;
            _serverRefreshedFor = p.ProjectId;
            if (OfflineCount == 0 && BlockedCount == 0 &&
                (StatusTone is "ok" or "muted" || wasConnected))
                SetConnectedStatus();
            // The synced change number is passed along for the preview sync.
            SyncPreviewsSoon(p, have);
        }
        catch (Exception e)
        {
            Say(L.T("Sunucu bilgisi alınamadı: {0}", e.Message));
        }
        finally
        {
            _refreshingServer = false;
            // Stamped in finally, so a failed refresh also counts as the latest attempt.
            _serverRefreshedAt = DateTime.UtcNow;
        }
    }

    [RelayCommand]
    async Task ScanNamesAsync()
    {
        if (Selected is null) return;
        var p = Selected.Setting;
        var root = p.LocalRoot;
        var walked = new List<string>();
        // Scan runs on the thread pool and fills walked, which is used below as the candidate list
        // of files that cannot be sent.
        var issues = await Task.Run(() => NameCheck.Scan(root, walked));
        NameIssues.Clear();
        foreach (var i in issues) NameIssues.Add(i);
        HasNameIssues = issues.Count > 0;
        NamesHeader = issues.Count > 0 ? L.T("Dosya adları ({0})", issues.Count) : L.T("Dosya adları");
        if (issues.Count > 0) Say(L.T("Ad kuralına aykırı {0} dosya/klasör var; 'Dosya adları' sekmesine bak.", issues.Count));

        // Case-insensitive so paths differing only in letter case are not counted twice.
        var seen = new HashSet<string>(_offlineBlocked, StringComparer.OrdinalIgnoreCase);
        var extra = walked.Where(f => !seen.Contains(f)).ToList();
        // The server is asked only when P4 is usable and _countsFor shows the counts belong to
        // this project; otherwise every new walked path stays blocked.
        if (extra.Count > 0 && _p4.Installed && !NeedPassword && _countsFor == p.ProjectId)
        {
            try
            {
                // Sunucuda olan ya da düzenleme/silme için açılmış dosyalar engelli sayılmaz.
                var facts = await _p4.Facts(p, extra);
                var known = facts.Values
                    .Where(f => f.OnServer || f.Action is "edit" or "delete")
                    .Select(f => f.ClientFile).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // If Facts throws, the catch below keeps extra unfiltered.
                extra = extra.Where(f => !known.Contains(f)).ToList();
            }
            catch { /* uzak bakılamadıysa bildiğimizle yetin */ }
        }
        // The final blocked list is the union of both sources, deduplicated ignoring case.
        SetBlocked(root, _offlineBlocked.Concat(extra).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    [RelayCommand]
    void RevealInExplorer(string? path)
    {
        try
        {
            // A false result reports the path; after a successful reveal of an asset an extra hint
            // is shown. Exceptions are only logged, not shown.
            if (!Explorer.Reveal(path))
                Say(L.T("Klasör açılamadı: {0}", path ?? ""));
            else if (Explorer.IsAsset(path))
                Say(Explorer.AssetHint);
        }
        catch (Exception e)
        {
            AppLog.Write("Klasörde göster: " + e.Message);
        }
    }

    void SetServerCopies(IEnumerable<P4Service.ServerCopy> files)
    {
        // Keeps the first entry per depot path, ignoring case, then sorts by path, so the count
        // and header reflect unique files.
        var list = files.GroupBy(f => f.DepotPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).OrderBy(f => f.DepotPath, StringComparer.OrdinalIgnoreCase).ToList();
        ServerCopies.Clear();
        foreach (var f in list) ServerCopies.Add(f);
        ServerCopyCount = list.Count;
        ServerCopyHeader = L.T("Sunucuda da var ({0})", list.Count);
        // The note is empty for an empty list and uses the plugin-binary wording if any entry is a
        // plugin binary.
        ServerCopyNote = list.Count == 0 ? ""
            : (list.Any(f => f.PluginBinary)
                ? L.T("Bu dosyalar sunucuda da var ve bilgisayarındaki kopyalar ondan farklı; yeni dosya olarak gönderilmezler. Eklentilerin derlenmiş dosyaları (Plugins/…/Binaries) için Sunucudakini al önerilir: ekip aynı sürümle çalışır, seninki yedeklenir.")
                : L.T("Bu dosyalar sunucuda da var ve bilgisayarındaki kopyalar ondan farklı; yeni dosya olarak gönderilmezler. Her biri için birini seç: Sunucudakini al (seninki yedeklenir) ya da Benimkini gönder (sunucudakinin üstüne yazılır, eskisi geçmişte kalır)."));
    }

    // Sunucudaki kopyayı alır; seninki yedeklenir.
    [RelayCommand]
    async Task TakeServerCopyAsync(P4Service.ServerCopy f)
    {
        if (f is null || Selected is null) return;
        // Taking the server copy writes the local file, so it is refused while the engine holds
        // the project open.
        if (P4Service.UnrealOpenOn(Selected.Setting))
        {
            SetStatus(L.T("{0} açık; dosyayı yazabilmek için önce {0} uygulamasını kapat.", EngineName), "warn");
            return;
        }
        try
        {
            Busy = true;
            var (res, backup) = await _p4.TakeServerCopy(Selected.Setting, f);
            if (res.Ok)
            {
                // Rebuilt through SetServerCopies so the count, header and note stay in step with
                // the shorter list.
                SetServerCopies(ServerCopies.Where(x => x.DepotPath != f.DepotPath));
                Say(backup.Length > 0 ? L.T("{0}: sunucudaki alındı; seninki yedeklendi: {1}", f.Name, backup) : L.T("{0}: sunucudaki alındı.", f.Name));
            }
            else SetStatus(L.T("{0} alınamadı: {1}", f.Name, LastLine(res.Text)), "bad");
            // Runs after success and failure alike, so the changes view is refreshed either way;
            // Busy is cleared in finally.
            await CheckAsync();
        }
        catch (Exception ex) { SetStatus(L.T("{0} alınamadı: {1}", f.Name, ex.Message), "bad"); }
        finally { Busy = false; }
    }

    // Sizin kopyanız gönderilecek; sunucudaki üstüne yazacak.
    [RelayCommand]
    async Task KeepLocalCopyAsync(P4Service.ServerCopy f)
    {
        if (f is null || Selected is null) return;
        try
        {
            Busy = true;
            // Unlike taking the server copy, this path does not check whether the engine is open.
            var res = await _p4.KeepLocalCopy(Selected.Setting, f);
            if (res.Ok)
            {
                SetServerCopies(ServerCopies.Where(x => x.DepotPath != f.DepotPath));
                Say(L.T("{0}: senin kopyan değişikliklerine alındı; gönderince sunucudakinin üstüne yazılır.", f.Name));
            }
            else SetStatus(L.T("{0} listeye alınamadı: {1}", f.Name, LastLine(res.Text)), "bad");
            await CheckAsync();
        }
        catch (Exception ex) { SetStatus(L.T("{0} listeye alınamadı: {1}", f.Name, ex.Message), "bad"); }
        finally { Busy = false; }
    }

    void SetBlocked(string root, List<string> files)
    {
        BlockedFiles.Clear();
        foreach (var f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            // Depot paths starting with // are kept as they are; local paths are shown relative to
            // root.
            var display = f.StartsWith("//", StringComparison.Ordinal) ? f : Path.GetRelativePath(root, f);
            // The name is the text after the last / or \; for //depot/Game/Tree.uasset that is
            // Tree.uasset.
            var name = display[(Math.Max(display.LastIndexOf('/'), display.LastIndexOf('\\')) + 1)..];
            // Dropping the leading // lets GetDirectoryName return the folder part, e.g.
            // depot/Game for the example above.
            var folder = display.StartsWith("//", StringComparison.Ordinal) ? display[2..] : display;
            BlockedFiles.Add(new BlockedFile(f, name, Path.GetDirectoryName(folder) ?? ""));
        }
        BlockedCount = files.Count;
        BlockedHeader = L.T("Gönderilemeyenler ({0})", files.Count);
        BlockedNote = files.Count == 0 ? ""
            : L.T("{0} dosya sunucuya gönderilmiyor: adlarında izin verilmeyen harfler var (ör. ü, ş, Kiril). Ekip arkadaşların bu dosyaları alamaz; bunları kullanan sahne ve varlıklar onlarda eksik görünür. Adları düzeltip yeniden gönder.", files.Count);
        // Sayı azaldıysa (dosya düzeldi ya da silindi) yeni uyarı gösterilebilsin.
        if (files.Count < _blockedSnoozedAt) _blockedSnoozedAt = files.Count;
        // The notice reopens only when the count rises above the snoozed level: snoozed at 5,
        // dropping to 3 lowers the level to 3, and a later 4 reopens it.
        BlockedNoticeOpen = files.Count > 0 && files.Count > _blockedSnoozedAt;
    }

    [RelayCommand]
    void SnoozeBlocked()
    {
        // Snoozing records the current count, so the same number of blocked files does not reopen
        // the notice.
        _blockedSnoozedAt = BlockedCount;
        BlockedNoticeOpen = false;
    }

    [RelayCommand]
    void FixNames()
    {
        // NavNames is the file names tab that the status message points to.
        NavIndex = NavNames;
        // The warning is shown only when there are name issues; the tab switch always happens.
        if (NameIssues.Count > 0)
            SetStatus(L.T("Önerilen adlarla düzelt'e bas ({0} kapalı olmalı); sonra yeniden gönder.", EngineName), "warn");
    }

    [RelayCommand]
    async Task RenameAllInUnrealAsync()
    {
        // Nothing to do without a project or without issues.
        if (Selected is null || NameIssues.Count == 0) return;
        var p = Selected.Setting;
        if (P4Service.UnrealOpenOn(p)) { SetStatus(L.T("{0} açık; adlandırma için önce {0}'ı kapat.", EngineName), "warn"); return; }

        var engine = Engine.Detect(p.LocalRoot);

        // Unreal dışındaki motorlarda adları tek tek değiştir.
        if (engine != EngineKind.Unreal)
        {
            // En uzun yol önce: önce içindeki dosyalar, sonra içine konan klasör.
            int failed = 0;
            // Renaming a folder first would change the stored FullPath of everything inside it, so
            // those later renames would point at paths that no longer exist.
            foreach (var i in NameIssues.OrderByDescending(x => x.FullPath.Length).ToList())
            {
                try
                {
                    var err = NameCheck.Rename(i);
                    if (err is null) Say(i.Name + " → " + i.Suggested);
                    else { Say(err); failed++; }
                }
                catch (Exception ex) { Say(i.Name + ": " + ex.Message); failed++; }
            }
            // This hint appears for every engine kind except Unity, including undetected ones.
            if (engine != EngineKind.Unity) Say(L.T("Adı değişen dosyalara bağlı Blender dosyaları ya da kurgu projeleri varsa o programda bağlantıları yeniden gösterin."));
            // Rescanning rebuilds NameIssues from disk, so fixed items drop out and failed ones
            // stay.
            await ScanNamesAsync();
            await CheckAsync();
            SetStatus(failed == 0
                ? L.T("Adlar düzeltildi; değişiklikler 'Değişikliklerim'de, Sunucuya gönder ile gider.")
                : L.T("{0} ad düzeltilemedi; Son olanlar'a bak.", failed),
                failed == 0 ? "ok" : "warn");
            return;
        }

        // In an Unreal project only assets and folders go through the editor; if there are none
        // the command ends without a status message.
        if (!NameIssues.Any(i => i.IsAsset || i.IsDir)) return;
        try
        {
            Busy = true;
            SetStatus(L.T("Unreal içinde yeniden adlandırılıyor…"), "muted");
            var renamed = NameIssues.Where(i => i.IsAsset || i.IsDir).ToList();
            // Progress lines are shown as they arrive; the returned text is shown afterwards line
            // by line.
            var (ok, text) = await UnrealTools.RenameInUnreal(p.LocalRoot, renamed, new Progress<string>(Say));
            foreach (var l in text.Split('\n').Where(l => l.Trim().Length > 0)) Say(l.Trim());
            // Leftover files under the old names are counted and reported only when there are any.
            var cleaned = await CleanOldNamesAsync(p, renamed);
            if (cleaned > 0) Say(L.T("Eski adlarda kalan {0} yönlendirme dosyası listeden çıkarıldı ve Geri Dönüşüm Kutusu'na taşındı.", cleaned));
            await ScanNamesAsync();
            await CheckAsync();
            SetStatus(ok
                ? L.T("Adlar Unreal içinde düzeltildi; değişiklikler 'Değişikliklerim'de, Sunucuya gönder ile gider.")
                : L.T("Bazı adlar düzeltilemedi; Son olanlar'a bak."),
                ok ? "ok" : "warn");
        }
        catch (Exception e) { SetStatus(L.T("Unreal ile adlandırma yapılamadı: {0}", e.Message), "bad"); }
        finally { Busy = false; }
    }

    [RelayCommand]
    async Task RenameIssueAsync(NameCheck.Issue? i)
    {
        // Only issues marked renamable here are handled; others need the engine.
        if (i is null || !i.CanRenameHere || Selected is null) return;
        if (i.Unity && P4Service.UnrealOpenOn(Selected.Setting))
        { SetStatus(L.T("Unity açık; adlandırma için önce Unity'yi kapat."), "warn"); return; }
        try
        {
            // A null result means the rename succeeded; otherwise the message is shown and no
            // rescan happens.
            var error = NameCheck.Rename(i);
            if (error is not null) { Say(error); return; }
            Say(i.Name + " → " + i.Suggested);
            await ScanNamesAsync();
            await CheckAsync();
        }
        catch (Exception e) { Say(L.T("Yeniden adlandırılamadı: {0}", e.Message)); }
    }
    /// <summary>
    /// Read from settings on every use, so turning the option off takes effect at the next check.
    /// </summary>
    internal bool VersionChecks => _settings.UnrealVersionChecks;

    void ResetEngine()
    {
        // Clears every engine field together so the line never shows a stale version.
        _localEngine = null;
        _engineAssociation = null;
        EngineLine = "";
    }

    /// <summary>Projenin hangi Unreal sürümüyle yapıldığını diskten okur.</summary>
    async Task DetectEngineAsync(ProjectSetting p)
    {
        try
        {
            ResetEngine();
            // Runs after ResetEngine, so with checks disabled or no project the engine line stays
            // empty.
            if (!VersionChecks || p is null) return;
            var root = p.LocalRoot;
            // The engine is the installed one the project's association resolves to.
            var (association, engine) = await Task.Run(() => UnrealVersion.ForProject(root));
            // Okurken seçim değişmiş olabilir.
            if (!ReferenceEquals(Selected?.Setting, p)) return;
            // Only reached when the selection is unchanged, so a slow read cannot overwrite the
            // line of another project.
            SetLocalEngine(engine, association);
        }
        catch (Exception e) { AppLog.Write("Unreal sürümü okunamadı: " + e); }
    }

    internal void SetLocalEngine(UnrealVersion.Version? engine, string? association)
    {
        try
        {
            // Checked again here because this method is internal and callable without going
            // through DetectEngineAsync.
            if (!VersionChecks) { ResetEngine(); return; }
            _localEngine = engine;
            _engineAssociation = association;
            // An installed engine shows its version; otherwise a parseable association is shown as
            // not found on this computer; anything else leaves the line empty.
            EngineLine = engine is not null
                ? L.T("Unreal {0}", engine.Text)
                : (association is { Length: > 0 } && UnrealVersion.Parse(association) is not null
                    ? L.T("Unreal {0} (bu bilgisayarda bulunamadı)", association) : "");
        }
        catch (Exception e) { AppLog.Write("Unreal sürümü gösterilemedi: " + e); }
    }

    /// <summary>
    /// Clears the team engine note; nothing else is reset.
    /// </summary>
    [RelayCommand]
    void DismissTeamEngineNote() => TeamEngineNote = "";
}
