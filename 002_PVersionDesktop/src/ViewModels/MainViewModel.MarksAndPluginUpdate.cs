/*
 * Keeps per-file marks (status, tags, note), milestones on changes, file review sessions and
 * automatic Unreal plugin updates in step with the main screen. Mark loading reads open-note
 * counts and marks for a depot folder, writes them onto the shared `_allTiles` and refreshes the
 * status chips, filter and mark editor. Milestones live in `_milestones`, and every add or remove
 * rebuilds the change rows from it. Plugin updates pick the best offered package and install it
 * only when it is newer. Per-project retry times in `_pluginRetryAt` and the `_pluginUpdating` and
 * `Busy` flags decide whether an attempt may run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.ConsoleClient;

namespace PVersion.Desktop.ViewModels;

/// <summary>Unreal/Perforce sürümleme masaüstü uygulamasının ana ekranı.</summary>
public partial class MainViewModel : ObservableObject
{
    // ---- Dosyalar ---------------------------------------------------------

    private async Task LoadMarksAsync(ProjectSetting p, string depotDir, int gen)
    {
        // A failure reading note counts is only logged, so the marks below still load.
        try
        {
            // When the `FilesNotes` delegate is set, it replaces the console call.
            var notes = FilesNotes != null ? FilesNotes(depotDir) : await _console.OpenNotes(p.ProjectId, depotDir);
            // `_filesGen` changes when another load starts, so a reply for an older folder is
            // dropped rather than written onto the current tiles.
            if (gen != _filesGen) return;
            // The copy uses a case-insensitive comparer, so depot paths that differ only in letter
            // case still match their tile.
            var nm = new Dictionary<string, int>(notes, StringComparer.OrdinalIgnoreCase);
            // A tile with no entry gets 0, which clears any count left from an earlier load.
            foreach (var t in _allTiles) t.OpenNotes = nm.TryGetValue(t.DepotPath, out var n) ? n : 0;
        }
        catch (Exception ex) { AppLog.Write("Dosyalar: notlar okunamadı: " + ex.Message); }

        // If reading marks fails, the method returns and tiles keep the marks they already had.
        List<FileMark> marks;
        try { marks = FilesMarks != null ? FilesMarks(depotDir) : await _console.Marks(p.ProjectId, depotDir); }
        catch (Exception ex) { AppLog.Write("Dosyalar: işaretler okunamadı: " + ex.Message); return; }
        // A second generation check is needed because the tiles may have changed during the second
        // await.
        if (gen != _filesGen) return;

        // Bir dosyanın yalnız EN SON sürüm işareti sayılır.
        var byFile = marks
            .GroupBy(m => m.DepotFile, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(m => m.Rev).First(),
                          StringComparer.OrdinalIgnoreCase);

        // Lookup goes through the latest-revision map, so a file marked at revisions 3 and 5
        // carries its revision 5 mark; a tile with no mark is set to null.
        foreach (var t in _allTiles) t.Mark = byFile.TryGetValue(t.DepotPath, out var m) ? m : null;
        CountStatusChips();   // durum süzgeçlerinin sayısı, imlerden sonra gerçeğe oturur
        // The list is filtered again only when the active filter is a status filter, because only
        // those depend on the marks just written.
        if (_filesFilter.StartsWith("st:", StringComparison.Ordinal)) ApplyFilesFilter();

        // The editor is reloaded for the selected tile so its buttons and line show the freshly
        // loaded mark.
        var tile = SelectedTile;
        if (tile != null) LoadMarkEditor(tile);
    }

    /// <summary>Durum süzgeçlerinin sayısı, dosyaların kendi imlerinden sayılır.</summary>
    private void CountStatusChips()
    {
        // A chip keyed "st:X" counts the tiles whose `StatusKey` equals X; `[3..]` drops the
        // three-character prefix.
        foreach (var c in FilesChips.Where(c => c.Key.StartsWith("st:", StringComparison.Ordinal)))
            c.Count = _allTiles.Count(t => t.StatusKey == c.Key[3..]);
    }

    // ---- İşaret ekranı ---------------------------------------------------

    /// <summary>Durum düğmelerinden hangisinin etkin olduğunu bildirir.</summary>
    public bool MarkNone => MarkStatus.Length == 0;
    /// <summary>
    /// These compare exact, case-sensitive strings, so a status outside these four values turns
    /// none of them on, and `MarkNone` is true only for an empty status.
    /// </summary>
    public bool MarkDraft => MarkStatus == "draft";
    public bool MarkReview => MarkStatus == "review";
    public bool MarkApproved => MarkStatus == "approved";
    public bool MarkChanges => MarkStatus == "changes";

    /// <summary>
    /// Called after marks load, after a save and when a tile is selected; the mark shown depends on
    /// how its revision compares with the head revision.
    /// </summary>
    private void LoadMarkEditor(FileTile t)
    {
        // Fields are cleared first so that an early return never leaves values from the previously
        // selected tile.
        MarkStatus = ""; MarkTags = ""; MarkNote = ""; MarkLine = "";
        // Dosya sunucuda olmalı, bir sürümü bulunmalı ve yalnız yerelde olmamalı.
        CanMark = t != null && t.OnServer && t.HeadRev > 0 && !t.LocalOnly;
        // A null tile leaves the editor blank with `CanMark` false.
        if (t == null) return;
        // A local-only file gets no hint line; a file that is not yet on the server or has no
        // revision gets the hint to submit it first.
        if (!CanMark) { MarkLine = t.LocalOnly ? "" : L.T("Durum vermek için dosya önce sunucuya gönderilmeli."); return; }
        var mk = t.Mark;
        if (mk == null) return;
        // An empty `UpdatedBy` falls back to a generic word, and the time is shown in local time
        // as day.month hour:minute.
        var who = mk.UpdatedBy.Length > 0 ? mk.UpdatedBy : L.T("biri");
        var when = mk.UpdatedAt.ToLocalTime().ToString("dd.MM HH:mm");
        // Example: a mark at revision 3 on a file whose head is 5 shows only as a description
        // line; saving then writes a new mark for revision 5.
        if (mk.Rev < t.HeadRev)
        {
            // İşaret eski bir sürüme ait: düğmeler boş kalır, kaydetmek son sürüme yazar.
            MarkLine = mk.Status.Length > 0
                ? L.T("{0}. sürüm: {1} ({2}). Bu sürüm henüz işaretlenmedi.", mk.Rev, StatusLabel(mk.Status), L.T("{0} · {1}", who, when))
                : L.T("{0}. sürümde not var ({1}). Bu sürüm henüz işaretlenmedi.", mk.Rev, L.T("{0} · {1}", who, when));
            return;
        }
        // The mark belongs to the head revision, so its status, tags and note fill the editor.
        MarkStatus = mk.Status;
        MarkTags = string.Join(", ", mk.Tags);
        MarkNote = mk.Note;
        MarkLine = L.T("Son: {0}", L.T("{0} · {1}", who, when));
    }

    /// <summary>
    /// A null key clears the status, the same as choosing "none".
    /// </summary>
    [RelayCommand]
    private void SetMarkStatus(string key) => MarkStatus = key ?? "";

    /// <summary>Seçili dosyanın işaretini düzenleyicideki durum, not ve etiketlerle kaydeder.</summary>
    [RelayCommand]
    private async Task SaveMarkAsync()
    {
        // `MarkBusy` blocks a second save while one is in flight, and `CanMark` repeats the
        // editor's server and revision rule.
        if (Selected == null || SelectedTile is not { } t || !CanMark || MarkBusy) return;
        var p = Selected.Setting;
        // Empty pieces are dropped and each piece is trimmed, so "a, , b " becomes the two tags
        // "a" and "b".
        var tags = MarkTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The mark is always written for the head revision, whatever revision the loaded mark had.
        var mark = new FileMark { DepotFile = t.DepotPath, Rev = t.HeadRev, Status = MarkStatus, Note = MarkNote.Trim(), Tags = tags.ToList() };
        await StoreMarkAsync(p, t, mark);
    }

    /// <summary>
    /// The value the server returns, not the one sent, is stored on the tile and drives the counts
    /// and the message.
    /// </summary>
    private async Task StoreMarkAsync(ProjectSetting p, FileTile t, FileMark mark)
    {
        try
        {
            // Set inside the try so that the finally always clears it, even when the call throws.
            MarkBusy = true;
            // When `BridgeMarkSink` is set, it replaces the console call.
            var r = BridgeMarkSink != null ? BridgeMarkSink(mark) : await _console.SetMark(p.ProjectId, mark);
            // Sunucu boş gelen işareti siler.
            var blank = r.Status.Length == 0 && r.Tags.Count == 0 && r.Note.Length == 0;
            // A returned mark with empty status, no tags and an empty note counts as removed, so
            // the tile's mark becomes null.
            t.Mark = blank ? null : r;
            CountStatusChips();            // sayı, kendi imlerinden sayılır
            if (_filesFilter.StartsWith("st:", StringComparison.Ordinal)) ApplyFilesFilter();   // öğe durumu anında
            // The editor is reloaded only if this tile is still selected, because the user may
            // have moved on during the await.
            if (SelectedTile == t) LoadMarkEditor(t);
            Say(blank ? L.T("{0}: işaret kaldırıldı.", t.Name)
                      : L.T("{0}: {1} olarak kaydedildi.", t.Name, r.Status.Length > 0 ? StatusLabel(r.Status) : L.T("not ve etiketler")));
        }
        catch (Exception ex) { Say(L.T("İşaret kaydedilemedi: {0}", ex.Message)); }
        finally { MarkBusy = false; }
    }

    // ---- İşaretler (etiketler) -------------------------------------------

    /// <summary>Testlerde sunucu yerine okunacak işaretler.</summary>
    internal List<Milestone>? MilestonesFake { get; set; }

    /// <summary>Seçili değişikliğin işareti yoksa ve form kapalıysa işaret eklenebilir.</summary>
    public bool CanAddMilestone => ChangeMilestone == null && !MilestoneFormOpen;

    /// <summary>
    /// `MilestonesFake` bypasses the console, and on failure the current `_milestones` list is
    /// returned, so the flags stay as they were.
    /// </summary>
    private async Task<List<Milestone>> ReadMilestonesAsync(ProjectSetting p)
    {
        var fake = MilestonesFake;
        if (fake != null) return fake;
        try { return await _console.Milestones(p.ProjectId); }
        catch (Exception ex) { AppLog.Write("Geçmiş: işaretler okunamadı: " + ex.Message); return _milestones; }
    }

    /// <summary>Bir değişikliğe verilmiş işaretlerin adları, orta noktayla ayrılmış.</summary>
    private string MilestonesOf(int change) =>
        string.Join(" · ", _milestones.Where(m => m.Change == change).Select(m => m.Name));

    /// <summary>Değişiklik satırlarındaki işaret adlarını yeniler, seçimi korur ve
    /// seçili değişikliğin işaretini bulur.</summary>
    private void RefreshMilestoneFlags()
    {
        // The selected number is kept because replacing items in `ServerChanges` can drop the
        // selection.
        var shown = SelectedChange?.Number;
        for (var i = 0; i < ServerChanges.Count; i++)
        {
            var x = ServerChanges[i];
            var m = MilestonesOf(x.Number);
            // Items are replaced with `with` copies only when the joined names differ, which
            // avoids needless collection change notifications.
            if (x.Milestones != m) ServerChanges[i] = x with { Milestones = m };
        }
        // If replacing an item lost the selection, the change with the same number is selected
        // again.
        if (shown is { } n && SelectedChange?.Number != n)
            SelectedChange = ServerChanges.FirstOrDefault(c => c.Number == n);

        // Only the first milestone for the selected change is tracked; it is null when there is
        // none or nothing is selected.
        ChangeMilestone = shown is { } cn ? _milestones.FirstOrDefault(m => m.Change == cn) : null;
    }

    /// <summary>
    /// Clears the name and note so the form never opens with text from a previous use.
    /// </summary>
    [RelayCommand] private void OpenMilestoneForm() { MilestoneName = ""; MilestoneNote = ""; MilestoneFormOpen = true; }
    [RelayCommand] private void CancelMilestone() => MilestoneFormOpen = false;

    [RelayCommand]
    private async Task AddMilestoneAsync()
    {
        // A name that is blank after trimming does nothing.
        if (Selected is not { } p || SelectedChange is not { } ch || MilestoneName.Trim().Length == 0) return;
        try
        {
            var m = await _console.AddMilestone(p.Setting.ProjectId, MilestoneName.Trim(), MilestoneNote.Trim(), ch.Number);
            // The new milestone is inserted at the front, so its name comes first when
            // `MilestonesOf` joins names in list order.
            _milestones.Insert(0, m);
            MilestoneFormOpen = false;
            RefreshMilestoneFlags();
            Say(L.T("#{0} \"{1}\" olarak işaretlendi.", ch.Number, m.Name));
        }
        catch (Exception ex) { Say(L.T("İşaret eklenemedi: {0}", ex.Message)); }
    }

    [RelayCommand]
    private async Task RemoveMilestoneAsync()
    {
        // Only `ChangeMilestone` is removed, which is the first milestone of the selected change.
        if (Selected is not { } p || ChangeMilestone is not { } m) return;
        try
        {
            await _console.DeleteMilestone(p.Setting.ProjectId, m.Id);
            // The local list changes only after the server call succeeds, so a failure leaves the
            // flags untouched.
            _milestones.RemoveAll(x => x.Id == m.Id);
            RefreshMilestoneFlags();
            Say(L.T("\"{0}\" işareti kaldırıldı.", m.Name));
        }
        catch (Exception ex) { Say(L.T("İşaret kaldırılamadı: {0}", ex.Message)); }
    }

    // ---- Konuşma ----------------------------------------------------------

    /// <summary>Bir dosyanın konuşması açıldığında kabuk onu göstersin diye bildirilir.</summary>
    public event System.Action<ReviewViewModel>? ReviewOpened;

    /// <summary>Testlerde konsol yerine konuşma notlarını veren kaynak.</summary>
    internal Func<string, List<ReviewNote>>? ReviewNotesFake { get; set; }

    /// <summary>Dosyanın son sürümü üstünde konuşmayı açar; video ise kareler yalnız
    /// bu bilgisayardaki aynı sürümden gösterilir.</summary>
    [RelayCommand]
    private async Task OpenReviewAsync(FileTile? t)
    {
        // `CanReview` decides which tiles may open a review; nothing is created otherwise.
        if (Selected == null || t == null || !t.CanReview) return;
        var p = Selected.Setting;
        // The review is tied to the head revision, and its subtitle names that revision and the
        // folder, or the project folder when the folder is empty.
        var rvm = new ReviewViewModel(_console, p.ProjectId, _myUserId, t.DepotPath, t.HeadRev,
            t.Name, L.T("{0}. sürüm · {1}", t.HeadRev, t.Folder.Length > 0 ? t.Folder : L.T("proje klasörü")),
            t.Kind == Thumbs.Kind.Video);
        // The tile's OpenNotes follows the review's open-note count for as long as the review
        // raises the event.
        rvm.OpenCountChanged += n =>
        {
            t.OpenNotes = n;
        };
        // The shell gets the review before loading starts, so it can show it while notes and the
        // picture are still loading.
        ReviewOpened?.Invoke(rvm);

        // Video kareleri yalnız bu bilgisayardaki, değiştirilmemiş aynı sürümden gösterilir.
        var local = t.Here && t.HaveRev == t.HeadRev && t.Mine.Length == 0;
        // With `ReviewNotesFake` set, the picture and notes are filled directly and `Loading` is
        // cleared by hand; the video step is skipped.
        if (ReviewNotesFake is { } fake)
        {
            rvm.Picture = await Thumbs.Get(t.Local, ReviewPx);
            rvm.Loading = false;
            rvm.SetNotes(fake(t.DepotPath));
        }
        else
        {
            // `LoadAsync` receives the thumbnail load as a function, so the picture is fetched as
            // part of the review's own loading.
            await rvm.LoadAsync(() => Thumbs.Get(t.Local, ReviewPx));
            if (rvm.IsVideo)
            {
                // Frames play only when the local file is at the head revision with no changes of
                // the user's own; otherwise notes are still timed but no frames show.
                if (local) await rvm.UseVideoAsync(t.Local);
                else rvm.VideoLine = L.T("Bu sürüm bu bilgisayarda değil; kareler gösterilmiyor, notlar zamanıyla yazılır.");
            }
        }
    }

    // ---- Eklentiyi otomatik güncelle -------------------------------------

    /// <summary>Uygulamayla gelen eklenti paketlerinin klasörü; boşsa varsayılan kullanılır.</summary>
    internal string? PluginPackagesDir { get; set; }

    /// <summary>İndirilen paketlerin yazılacağı klasör; boşsa varsayılan kullanılır.</summary>
    internal string? PluginDownloadDir { get; set; }

    /// <summary>Bu projede eklenti güncellemesi için bir yeniden deneme zamanı kayıtlı mı.</summary>
    internal bool PluginRetryPending(string projectId) => _pluginRetryAt.ContainsKey(projectId);

    [RelayCommand]
    private void DismissPluginUpdatedNote() => PluginUpdatedNote = "";

    /// <summary>Paketin nereden geldiğini yazar.</summary>
    private static string SourceText(PluginUpdate.Package p) => p.Source switch
    {
        "console" => L.T("konsolda yayında"),
        _ => L.T("uygulamayla gelen"),
    };

    /// <summary>Yüklü eklentiyi Ayarlar bilgisine yazar.</summary>
    private PluginUpdate.PluginVersion? ShowInstalledPlugin(ProjectSetting p)
    {
        // The installed version is read from the plugin folder under the project root; null means
        // no plugin is installed.
        var installed = PluginUpdate.ReadVersion(PluginUpdate.PluginDir(p.LocalRoot));
        PluginInstalledText = installed == null ? L.T("Kurulu değil")
            : UnrealPlugin.IsTestInstall(p.LocalRoot) ? L.T("{0} · bu bilgisayarda deneme derlemesi", installed.Text)
            : installed.Text;
        return installed;
    }

    /// <summary>Konsolda yayındaki ve uygulamayla gelen paketlerden en iyisini bulur ve
    /// Ayarlar bilgisine yazar.</summary>
    private async Task<(PluginUpdate.Package? best, string? engine)> PluginOfferAsync(ProjectSetting p)
    {
        // Without a project file or a known engine version, nothing is offered and
        // `PluginAvailableText` is left unchanged.
        var uproject = UnrealTools.ProjectFile(p.LocalRoot);
        var engine = uproject == null ? null : UnrealPlugin.VersionFor(uproject);
        if (engine == null) return (null, null);

        PluginUpdate.Package? console = null;
        // The console is asked only when signed in, and a failure is logged, so the bundled
        // package can still be chosen.
        if (SignedIn)
        {
            try { console = await PluginUpdate.Published(_console, engine, CancellationToken.None); }
            catch (Exception ex) { AppLog.Write("eklenti sürümü konsoldan alınamadı: " + ex.Message); }
        }
        // `Best` chooses between the console and bundled packages; `PluginPackagesDir` overrides
        // the default bundle folder.
        var best = PluginUpdate.Best(console, PluginUpdate.Bundled(PluginPackagesDir ?? UnrealPlugin.PackagesDir, engine));
        PluginAvailableText = best == null ? L.T("Unreal {0} için yok", engine)
            : best.Text + " · " + SourceText(best);
        return (best, engine);
    }

    /// <summary>Ayarlar'daki eklenti bilgisini yeniler.</summary>
    internal async Task RefreshPluginInfoAsync()
    {
        // Does nothing for a project that is not an Unreal project or when no project is selected.
        if (Selected == null || !IsUnrealProject) return;
        var p = Selected.Setting;
        ShowInstalledPlugin(p);
        try { await PluginOfferAsync(p); }
        catch (Exception ex) { AppLog.Write("eklenti bilgisi: " + ex.Message); }
    }

    /// <summary>Elle denetim: bekleme süresini kaldırıp güncellemeyi dener; yeni sürüm yoksa
    /// ve başka bir not yazılmadıysa eklentinin güncel olduğunu yazar.</summary>
    [RelayCommand]
    private async Task CheckPluginUpdateAsync()
    {
        if (Selected == null) return;
        var p = Selected.Setting;
        // Removing the retry time lets a manual check run at once, even during a waiting period.
        _pluginRetryAt.Remove(p.ProjectId);
        // The note is saved so a change made during the attempt can be detected afterwards.
        var before = PluginUpdateNote;
        // Null comes back from many paths, such as no newer version, Unreal open or Busy taken, so
        // the note check below decides whether "up to date" is shown.
        if (await UpdatePluginIfNewerAsync(busyAlready: false) == null)
        {
            // "Up to date" is written only if no other note was set during the attempt, no other
            // operation holds Busy (a newer plugin then waits for the next try), a plugin is
            // installed, and it is not a test build.
            if (PluginUpdateNote == before && !Busy
                && PluginUpdate.ReadVersion(PluginUpdate.PluginDir(p.LocalRoot)) != null
                && !UnrealPlugin.IsTestInstall(p.LocalRoot))
                PluginUpdateNote = Stamp(L.T("Eklenti güncel."));
        }
    }

    /// <summary>
    /// Prefixes the text with the local day.month hour:minute and a middle dot.
    /// </summary>
    private static string Stamp(string text) => $@"{DateTime.Now:dd.MM HH:mm} · {text}";

    /// <summary>Sunucudaki eklenti yüklüden yeniyse indirir ve projeye kurar; sonucu döner.
    /// busyAlready: çağıran Busy'yi zaten tutuyor.</summary>
    internal async Task<PluginUpdate.Outcome?> UpdatePluginIfNewerAsync(bool busyAlready)
    {
        // `_pluginUpdating` keeps two update attempts from running at the same time.
        if (Selected == null || _pluginUpdating || !IsUnrealProject) return null;
        var p = Selected.Setting;
        var installed = ShowInstalledPlugin(p);
        // A project with no plugin installed is never given one automatically.
        if (installed == null) return null;
        if (UnrealPlugin.IsTestInstall(p.LocalRoot))
        {
            PluginUpdateNote = L.T("Bu projedeki eklenti bu bilgisayarda denenen bir derleme; kendiliğinden güncellenmez.");
            return null;
        }
        if (!_p4.Installed) return null;
        // A stored retry time still in the future means the last attempt failed recently, so this
        // call waits.
        if (_pluginRetryAt.TryGetValue(p.ProjectId, out var retryAt) && DateTime.UtcNow < retryAt) return null;

        _pluginUpdating = true;
        var tookBusy = false;
        try
        {
            PluginChecking = true;
            var (offer, engine) = await PluginOfferAsync(p);
            // When nothing newer is offered, the retry time is removed, so a later newer package
            // is tried without waiting.
            if (offer == null || engine == null || offer.Version <= installed.Version)
            { _pluginRetryAt.Remove(p.ProjectId); return null; }
            // With Unreal open no retry time is set, so the next call tries again as soon as it
            // runs.
            if (P4Service.UnrealOpenOn(p))
            {
                PluginUpdateNote = Stamp(L.T("PVersion eklentisi {0} hazır; Unreal kapalıyken kurulacak.", offer.Text));
                return null;
            }

            var pkg = await PluginUpdate.Download(_console, engine, offer, PluginDownloadDir ?? PluginBuild.DownloadRoot, CancellationToken.None);
            // A failed download schedules a retry after `PluginRetryAfter` and returns a Failed
            // outcome that carries the note.
            if (pkg == null)
            { PluginUpdateNote = Stamp(L.T("PVersion eklentisi {0} indirilemedi; daha sonra yeniden denenecek.", offer.Text)); _pluginRetryAt[p.ProjectId] = DateTime.UtcNow + PluginRetryAfter; return new PluginUpdate.Outcome(PluginUpdate.Result.Failed, 0, null, PluginUpdateNote, null); }

            if (!busyAlready)
            {
                // If another operation holds `Busy`, the retry time is set to now, so the next
                // call is not delayed but `PluginRetryPending` reports it.
                if (Busy) { _pluginRetryAt[p.ProjectId] = DateTime.UtcNow; return null; }
                tookBusy = Busy = true;
            }
            // The update waits for any running check and sets `_checking` while it runs; the
            // finally clears it even if `UpdatePlugin` throws.
            await WaitForCheckAsync();
            _checking = true;
            PluginUpdate.Outcome o;
            try
            {
                SetStatus(L.T("PVersion eklentisi {0} sürümüne güncelleniyor…", pkg.Text), "muted");
                o = await _p4.UpdatePlugin(p, pkg, CancellationToken.None);
            }
            finally { _checking = false; }

            // Updated and UpToDate clear the retry time; HeldByOthers, OpenHere and Failed set it
            // `PluginRetryAfter` ahead.
            switch (o.Result)
            {
                case PluginUpdate.Result.Updated:
                    _pluginRetryAt.Remove(p.ProjectId);
                    PluginUpdatedNote = L.T("PVersion eklentisi {0} sürümüne güncellendi ve ekibe gönderildi.", pkg.Text);
                    PluginUpdateNote = Stamp(PluginUpdatedNote);
                    Say(PluginUpdatedNote);
                    SetStatus(PluginUpdatedNote, "ok");
                    break;
                case PluginUpdate.Result.UpToDate:
                    _pluginRetryAt.Remove(p.ProjectId);
                    PluginUpdateNote = Stamp(L.T("Eklenti güncel ({0}); ekip daha önce göndermiş.", o.Installed?.Text ?? pkg.Text));
                    SetConnectedStatus();
                    break;
                case PluginUpdate.Result.HeldByOthers:
                    _pluginRetryAt[p.ProjectId] = DateTime.UtcNow + PluginRetryAfter;
                    PluginUpdateNote = Stamp(L.T("PVersion eklentisi {0} sürümüne güncellenemedi: eklenti dosyaları başkasında açık ({1}). Daha sonra yeniden denenecek.", pkg.Text, string.Join(", ", o.HeldBy ?? Array.Empty<string>())));
                    Say(PluginUpdateNote);
                    SetConnectedStatus();
                    break;
                case PluginUpdate.Result.OpenHere:
                    _pluginRetryAt[p.ProjectId] = DateTime.UtcNow + PluginRetryAfter;
                    PluginUpdateNote = Stamp(L.T("PVersion eklentisi {0} sürümüne güncellenemedi: bu bilgisayarda gönderilmemiş eklenti dosyaları var ({1}). Gönderince ya da geri alınca yeniden denenecek.", pkg.Text, o.Detail));
                    Say(PluginUpdateNote);
                    SetConnectedStatus();
                    break;
                case PluginUpdate.Result.Failed:
                    _pluginRetryAt[p.ProjectId] = DateTime.UtcNow + PluginRetryAfter;
                    PluginUpdateNote = Stamp(L.T("PVersion eklentisi {0} sürümüne güncellenemedi: {1}. Değişiklikler geri alındı; daha sonra yeniden denenecek.", pkg.Text, o.Detail));
                    Say(PluginUpdateNote);
                    SetConnectedStatus();
                    break;
                default:
                    _pluginRetryAt.Remove(p.ProjectId);
                    break;
            }
            // The installed text is refreshed so Settings shows the version after the attempt.
            ShowInstalledPlugin(p);
            // `Busy` is released before `CheckAsync` so the check can take it, and `tookBusy` is
            // cleared so the finally does not release it again.
            if (!busyAlready && o.Result is PluginUpdate.Result.Updated or PluginUpdate.Result.Failed)
            {
                Busy = false; tookBusy = false;
                await CheckAsync();
            }
            return o;
        }
        catch (Exception ex) { AppLog.Write("eklenti güncellemesi: " + ex); _pluginRetryAt[p.ProjectId] = DateTime.UtcNow + PluginRetryAfter; PluginUpdateNote = Stamp(L.T("Eklenti güncellemesi denetlenemedi: {0}", ex.Message)); return null; }
        finally
        {
            // Releases `Busy` only if this call took it, so a caller passing `busyAlready` keeps
            // its hold.
            if (tookBusy) Busy = false;
            _pluginUpdating = false;
            PluginChecking = false;
        }
    }
}
