/*
 * Uploads preview pictures of synced files to the console, loads the console's AI tags onto file
 * tiles, runs a project-wide AI search that replaces the tile list, shows the subscription note
 * and session state, finds Blender and installs its add-on, and builds the progress bar caption.
 * Async results are checked against the shared _filesGen counter, so a folder load or search
 * started later wins over a stale one. The _aiOff set turns the console's AI features off for a
 * project once the console reports them disabled or refuses with 403. Preview passes are throttled
 * by _previewsAt and _previewGate.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.P4Service;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PVersion.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{

    // Sınavlar için: konsol cevapları uydurma verisiyle dönsün (sınav ortamı).
    internal Func<string, ConsoleClient.PreviewList>? PreviewsFake { get; set; }
    internal Func<List<P4Service.SyncedFile>>? SyncedFake { get; set; }
    internal Func<string, int, byte[]>? PreviewImageFake { get; set; }
    internal Func<string, int, byte[], System.Threading.Tasks.Task>? PutPreviewFake { get; set; }

    /// <summary>
    /// Records the number before the pass starts, so repeated calls with the same number start
    /// nothing. SyncPreviewsAsync drops the record on failure or after a full batch, and that lets
    /// the next call with the same number run again.
    /// </summary>
    private void SyncPreviewsSoon(ProjectSetting p, int have)
    {
        if (_aiOff.Contains(p.ProjectId)) return;
        if (_previewsAt.TryGetValue(p.ProjectId, out var at) && at == have) return; // aynı numarayı zaten denedik
        _previewsAt[p.ProjectId] = have;
        _ = Task.Run(() => SyncPreviewsAsync(p));
    }

    /// <summary>
    /// Returns how many pictures were uploaded in this pass; max caps how many files one pass may
    /// handle.
    /// </summary>
    internal async Task<int> SyncPreviewsAsync(ProjectSetting p, int max = 400)
    {
        // WaitAsync(0) makes this a try-once gate: if another preview pass is already running,
        // this call returns 0 at once instead of queueing, so passes never overlap or pile up; its
        // number is forgotten so a later call tries it again.
        if (!await _previewGate.WaitAsync(0)) { _previewsAt.Remove(p.ProjectId); return 0; }
        var sent = 0;
        try
        {
            // The depot root is written as "//" + Depot + "/", so a depot "game" is asked for as
            // "//game/".
            var list = PreviewsFake != null ? PreviewsFake("//" + p.Depot + "/") : await _console.Previews(p.ProjectId, "//" + p.Depot + "/");
            // A disabled answer also stops SyncPreviewsSoon and LoadAiTagsAsync for this project,
            // because both check _aiOff first.
            if (!list.Enabled) { lock (_aiOff) _aiOff.Add(p.ProjectId); return 0; }

            // Keys are depot path plus "#" plus revision, compared without case, so
            // "//game/A.png#3" and "//game/a.png#3" count as one.
            var have = new HashSet<string>(list.Previews.Select(x => x.DepotFile + "#" + x.Rev), StringComparer.OrdinalIgnoreCase);
            var synced = SyncedFake != null ? SyncedFake() : await _p4.SyncedFiles(p);
            // A file is kept only if it is synced to its head revision and that revision is not a
            // delete. Its type must be wanted, the console must have no picture for that revision
            // yet, no earlier attempt may have failed, and the file must be on disk. Take(max)
            // applies after this filter.
            var todo = synced.Where(f => f.HeadRev > 0 && f.HaveRev == f.HeadRev
                    && !f.HeadAction.Contains("delete") && Previews.Wanted(f.DepotPath)
                    && !have.Contains(f.DepotPath + "#" + f.HeadRev) && !_noPicture.Contains(f.DepotPath + "#" + f.HeadRev)
                    && File.Exists(f.ClientFile))
                .Take(max).ToList();

            foreach (var f in todo)
            {
                byte[]? jpeg;
                // Failures are keyed by path and revision, so a newer revision of the same file is
                // tried again.
                try { jpeg = await Previews.Jpeg(f.ClientFile); }
                catch (Exception ex) { AppLog.Write("Önizleme yapılamadı (" + Path.GetFileName(f.ClientFile) + "): " + ex.Message); _noPicture.Add(f.DepotPath + "#" + f.HeadRev); continue; }
                // 1 << 20 is 1,048,576 bytes; a null or larger picture is marked like a failure
                // and never sent.
                if (jpeg == null || jpeg.Length > (1 << 20)) { _noPicture.Add(f.DepotPath + "#" + f.HeadRev); continue; }

                // A 403 turns AI features off for the project. Any other upload error forgets the
                // number so a later call retries. Both stop the loop, leaving the remaining files
                // for another pass.
                try
                {
                    if (PutPreviewFake != null) await PutPreviewFake(f.DepotPath, f.HeadRev, jpeg);
                    else await _console.PutPreview(p.ProjectId, f.DepotPath, f.HeadRev, jpeg);
                    sent++;
                }
                catch (ConsoleException x) when (x.Status == 403) { lock (_aiOff) _aiOff.Add(p.ProjectId); break; }
                catch (Exception x) { AppLog.Write("Önizleme gönderilemedi: " + x.Message); _previewsAt.Remove(p.ProjectId); break; }
                if (PutPreviewFake == null) await Task.Delay(150); // konsolu boğma
            }
            if (sent > 0) AppLog.Write($"Önizlemeler: {sent} dosya konsola gönderildi ({p.Name}).");
            if (todo.Count == max && PreviewsFake == null) _previewsAt.Remove(p.ProjectId); // toptan geldiyse sürüyordur; sıradaki tur devam eder
        }
        catch (Exception ex) { AppLog.Write("Önizlemeler: " + ex.Message); _previewsAt.Remove(p.ProjectId); }
        finally { _previewGate.Release(); }
        // Reaching this line after an early exit inside try still releases the gate through
        // finally.
        return sent;
    }

    internal Func<string, List<ConsoleClient.AiTag>>? AiTagsFake { get; set; }

    /// <summary>
    /// gen is the _filesGen value from when the folder load began; the result is thrown away if
    /// another load or search has started since.
    /// </summary>
    private async Task LoadAiTagsAsync(ProjectSetting p, string depotDir, int gen)
    {
        if (_aiOff.Contains(p.ProjectId)) return;
        try
        {
            var tags = AiTagsFake != null ? AiTagsFake(depotDir) : await _console.AiTags(p.ProjectId, depotDir);
            if (gen != _filesGen) return; // kullanıcı başka klasöre geçti, sonucu bekleme
            // Several tags for one file are reduced to the one with the highest Rev; tags for
            // revisions 2 and 5 leave only revision 5.
            var by = tags.GroupBy(t => t.DepotFile, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.Rev).First(), StringComparer.OrdinalIgnoreCase);
            // Every tile is assigned, so a tile with no tag in this answer loses any tag it had
            // before.
            foreach (var t in _allTiles) t.Ai = by.TryGetValue(t.DepotPath, out var x) ? x : null;
            if (FilesSearch.Trim().Length > 0) ApplyFilesFilter(); // sonuç geldikten sonra aradaysak yeniden aç
        }
        catch (Exception ex) { AppLog.Write("Dosyalar: yapay zekâ etiketleri okunamadı: " + ex.Message); }
    }


    internal Func<string, ConsoleClient.AiSearchResult>? AiSearchFake { get; set; }

    /// <summary>The note of the last failed project search; emptying the search box takes it away.</summary>
    private string? _searchError;

    /// <summary>
    /// True while a finished project search is showing; EndProjectSearch empties it.
    /// </summary>
    public bool InProjectSearch
    {
        get => ProjectSearch.Length > 0;
    }

    [RelayCommand]
    private async Task SearchProjectAsync(string? text)
    {
        // With no text the files box is used; fewer than two characters after trimming, no
        // project, or a search already running means nothing happens.
        var q = (text ?? FilesSearch).Trim();
        if (Selected is null || q.Length < 2 || _searching) return;
        var p = Selected.Setting;
        // Raising _filesGen makes pending folder loads and tag loads drop their results, and each
        // await below is followed by the same check.
        var gen = ++_filesGen;
        _searching = true;
        FilesLoading = true;
        try
        {
            var result = AiSearchFake != null ? AiSearchFake(q) : await _console.AiSearch(p.ProjectId, q);
            if (gen != _filesGen) return;
            // No hits means no call for file facts.
            var facts = result.Results.Count == 0
                ? new Dictionary<string, FileFacts>()
                : FilesServer != null
                    ? FactsFromFake(FilesServer, p, result.Results.Select(h => h.DepotFile))
                    : await _p4.Facts(p, result.Results.Select(h => h.DepotFile));
            if (gen != _filesGen) return;

            var tiles = new List<FileTile>();
            foreach (var h in result.Results)
            {
                // The name is what follows the last slash and the folder what comes before it.
                // "art/ui/icon.png" gives "icon.png" in "art/ui", and "icon.png" gives folder "".
                var rel = RelOf(p, h.DepotFile);
                var slash = rel.LastIndexOf('/');
                var local = LocalOf(p, h.DepotFile);
                facts.TryGetValue(h.DepotFile, out var ff);
                var name = rel[(slash + 1)..];
                tiles.Add(new FileTile
                {
                    Name = name, Local = local, DepotPath = h.DepotFile,
                    Folder = slash > 0 ? rel[..slash] : "",
                    Kind = Thumbs.KindOf(name), Label = Thumbs.Label(name),
                    HaveRev = ff?.HaveRev ?? 0, HeadRev = ff?.HeadRev ?? h.Rev,
                    Mine = ff?.Action ?? "", LockedBy = ff is { OtherLock: true } ? ff.OtherUser : "",
                    OnServer = true, Here = File.Exists(local), Ai = h,
                });
            }

            _allTiles = tiles;
            _folders = []; // arama klasör ağacını ezmesin (biz zaten aramadayız)
            _projectSearchMode = true;
            ProjectSearch = q;
            ProjectSearchLine = tiles.Count == 0
                ? result.Semantic ? L.T("\"{0}\" için bir şey bulunamadı.", q) : L.T("\"{0}\" için bir şey bulunamadı. Yapay zekâ makinesi kapalı: yalnızca sözcükle arandı.", q)
                : result.Semantic ? L.T("\"{0}\": {1} dosya, anlamına göre de arandı.", q, tiles.Count) : L.T("\"{0}\": {1} dosya. Yapay zekâ makinesi kapalı: yalnızca sözcükle arandı.", q, tiles.Count);
            FilesCrumbs.Clear();
            FilesCrumbs.Add(new Crumb(p.Name.Length > 0 ? p.Name : L.T("Proje"), "", true));
            FilesCrumbs.Add(new Crumb(L.T("Arama: {0}", q), FilesFolder, false));
            // Type chips are recounted from the hits; chips keyed "st:" are skipped by this loop.
            foreach (var c in FilesChips.Where(c => !c.Key.StartsWith("st:", StringComparison.Ordinal)))
                c.Count = c.Key == "all" ? _allTiles.Count : _allTiles.Count(t => FilterKey(t.Kind) == c.Key);
            CountStatusChips();
            // Paging starts over from the first page for the new results.
            _filesLimit = FilesPage;
            ApplyFilesFilter();
            // The selection survives only if the same depot path is among the hits; otherwise it
            // becomes null.
            SelectedTile = _allTiles.FirstOrDefault(t => t.DepotPath.Equals(SelectedTile?.DepotPath, StringComparison.OrdinalIgnoreCase));
            FilesNote = tiles.Count == 0 ? ProjectSearchLine : "";
            // Marks are loaded for the whole depot root with the same gen, so a newer load
            // discards them too.
            if (tiles.Count > 0) await LoadMarksAsync(p, "//" + p.Depot + "/", gen);
        }
        catch (Exception ex) { FilesNote = _searchError = L.T("Arama yapılamadı: {0}", ex.Message); }
        finally { _searching = false; if (gen == _filesGen) FilesLoading = false; }
    }

    /// <summary>
    /// Builds file facts from the folder listing function: each depot path's parent folder is
    /// listed and the entry is matched by path without case. Paths with no entry are left out of
    /// the map, and the lock owner field is always "".
    /// </summary>
    private static Dictionary<string, FileFacts> FactsFromFake(
        Func<string, (List<ServerEntry> Entries, List<string> Deleted)> fake, ProjectSetting p, IEnumerable<string> depots)
    {
        var m = new Dictionary<string, FileFacts>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in depots)
        {
            var rel = RelOf(p, d);
            var sl = rel.LastIndexOf('/');
            var e = fake(sl > 0 ? rel[..sl] : "").Entries.FirstOrDefault(x => x.DepotPath.Equals(d, StringComparison.OrdinalIgnoreCase));
            if (e is not null) m[d] = new FileFacts(d, e.HeadRev, e.HaveRev, e.HeadAction, e.OtherOpen, e.OtherLock, "", e.Action);
        }
        return m;
    }

    [RelayCommand]
    private void EndProjectSearch()
    {
        // Does nothing when no project search is showing.
        if (!_projectSearchMode) return;
        _projectSearchMode = false;
        // The box is emptied too, or the folder would come back filtered by the search words.
        FilesSearch = "";
        ProjectSearch = "";
        ProjectSearchLine = "";
        LoadFilesAsync();
    }

    /// <summary>
    /// Maps each workspace's project id to its account's billing; if two accounts list the same
    /// project id, the later one wins.
    /// </summary>
    private void RememberBilling(ConsoleClient.P4Accounts accounts)
    {
        _billing.Clear();
        foreach (var a in accounts.Accounts)
            foreach (var ws in a.Workspaces) _billing[ws.ProjectId] = a.Billing;
        ShowBilling();
    }

    /// <summary>
    /// With no selection or no billing for it, the note is cleared. An expired subscription sets
    /// _billingEnded and ServerDown. Dismissing hides only a note that has not expired; an expired
    /// one keeps showing.
    /// </summary>
    private void ShowBilling()
    {
        var b = Selected is { } s && _billing.TryGetValue(s.Setting.ProjectId, out var x) ? x : null;
        _billingEnded = b?.State == "expired";
        if (_billingEnded) ServerDown = true; // sunucu zaten durmuş demektir
        if (b is null || _billingDismissed && b.State != "expired")
        { BillingNote = ""; BillingCanRenew = false; return; }

        // The end date is shown in local time with the app's culture, as day, full month name and
        // year.
        var date = b.PeriodEnd.ToLocalTime().ToString("d MMMM yyyy", L.Culture);
        var say = b.State == "expired"
            ? L.T("{0} aboneliği {1} tarihinde sona erdi; sunucu durduruldu. Dosyalar silinmedi.", b.Org, date)
            : L.T("{0} aboneliği {1} tarihinde bitiyor.", b.Org, date);
        var what = b.Owner
            ? (b.State == "expired" ? L.T("Dönemi yenilediğinde sunucu kendiliğinden açılır.") : L.T("Kesinti olmaması için dönemi yenile; süre dolunca sunucu durur."))
            : L.T("Yenilemek için stüdyonun sahibiyle iletişime geç.");
        BillingNote = say + " " + what;
        BillingCanRenew = b.Owner;
        // A billing URL starting with "http" is used as given; otherwise the console URL, with
        // trailing slashes removed, gets "/#/billing".
        _billingUrl = b.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? b.Url : _settings.ConsoleUrl.TrimEnd('/') + "/#/billing";
    }

    /// <summary>
    /// Server actions need the app to be idle and the server not marked down.
    /// </summary>
    public bool CanUseServer => !Busy && !ServerDown;

    /// <summary>
    /// Open and Unreachable both clear NeedPassword; any other session state asks for the password
    /// and leaves ServerDown as it was. The unreachable message depends on _billingEnded, which
    /// ShowBilling sets.
    /// </summary>
    private async Task<bool> SessionOpenAsync(ProjectSetting p)
    {
        var s = await _p4.SessionState(p);
        switch (s)
        {
            case P4Service.Session.Open:
                NeedPassword = false;
                ServerDown = false;
                return true;
            case P4Service.Session.Unreachable:
                NeedPassword = false;
                ServerDown = true;
                SetStatus(_billingEnded
                    ? L.T("Abonelik sona erdiği için sunucu durduruldu; dönem yenilenince kendiliğinden açılır.")
                    : L.T("Sunucuya ulaşılamıyor; internet bağlantını kontrol edip Yenile'ye bas."), "warn");
                return false;
            default:
                NeedPassword = true;
                SetStatus(L.T("Oturum açılmamış; parolanı bir kez yaz."), "warn");
                return false;
        }
    }

    [RelayCommand]
    private void RenewSubscription() => OpenUrl(_billingUrl);

    [RelayCommand]
    private void DismissBillingNote() { _billingDismissed = true; ShowBilling(); }

    [RelayCommand]
    public void LookForBlender()
    {
        // The saved program paths are handed to BlenderAddon before Find runs.
        BlenderAddon.Chosen = _settings.BlenderPrograms;
        var found = BlenderAddon.Find();
        // One line per Blender found, with the add-on version in three parts or a note that it is
        // missing.
        BlenderLine = found.Count == 0 ? L.T("Bu bilgisayarda Blender bulunamadı (3.6 ya da daha yenisi gerekir).")
            : string.Join("\n", found.Select(b => b.Text + " · " + (b.Addon is { } a ? L.T("eklenti {0}", a.ToString(3)) : L.T("eklenti yok"))));
    }

    // El ile gösterilen bir yol; geçerliyse yarın da kullanmak üzere kaydedilir.
    public void ChooseBlender(string path)
    {
        // Pick must give both a program and a version; otherwise only the note is set. A program
        // already saved, compared without case, is not added or saved again.
        if (BlenderAddon.Pick(path) is not (var program, var version)) { BlenderNote = L.T("Bu dosya bir Blender programına benzemiyor: {0}", Path.GetFileName(path)); return; }
        if (!_settings.BlenderPrograms.Contains(program, StringComparer.OrdinalIgnoreCase))
        { _settings.BlenderPrograms.Add(program); _settings.Save(); }
        BlenderNote = L.T("Blender {0} eklendi; eklentiyi şimdi kurabilirsiniz.", version.ToString(2));
        LookForBlender();
    }

    [RelayCommand]
    private async Task InstallBlenderAddonAsync()
    {
        // A second click during installation is ignored; finally scans again so the list shows the
        // new add-on version.
        if (BlenderInstalling) return;
        BlenderInstalling = true;
        BlenderNote = L.T("Blender eklentisi kuruluyor…");
        try { var r = await BlenderAddon.InstallAsync(); BlenderNote = r.Message; Say(r.Message); }
        catch (Exception ex) { BlenderNote = L.T("Blender eklentisi kurulamadı: {0}", ex.Message); }
        finally { BlenderInstalling = false; LookForBlender(); }
    }

    public event Action? FocusRequested;

    /// <summary>
    /// Formats in UTC with invariant culture, to the second, ending in "Z".
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the first online entry for the same user, compared without case, that has a non-empty
    /// name; otherwise the user id itself.
    /// </summary>
    private string NameOf(string user) => _online.FirstOrDefault(x => string.Equals(x.User, user, StringComparison.OrdinalIgnoreCase) && x.Name.Length > 0)?.Name ?? user;

    /// <summary>
    /// Depot slashes become local separators under LocalRoot; if GetFullPath throws, the relative
    /// depot path is returned unchanged.
    /// </summary>
    internal static string LocalOf(ProjectSetting p, string depotPath)
    {
        var rel = RelOf(p, depotPath);
        try { return Path.GetFullPath(Path.Combine(p.LocalRoot, rel.Replace('/', Path.DirectorySeparatorChar))); } catch { return rel; }
    }

    /// <summary>
    /// Relative input is resolved against LocalRoot. The root itself, a path whose relative form
    /// starts with "..", and a path on another root are all rejected, and both outputs stay ""
    /// then. Any exception also returns false.
    /// </summary>
    internal static bool InProject(ProjectSetting p, string file, out string depotPath, out string full)
    {
        depotPath = "";
        full = "";
        try
        {
            full = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(p.LocalRoot, file));
            var rel = Path.GetRelativePath(p.LocalRoot, full);
            if (rel == "." || rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel)) return false;
            depotPath = DepotOf(p, full);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// An entry is left out only when both user and workspace match the project's, so the same user
    /// in another workspace is still listed.
    /// </summary>
    private List<OpenedBy> OthersFor(ProjectSetting p) =>
        TeamFiles.Where(f => f.User != p.User || f.Workspace != p.Workspace)
                 .Select(f => new OpenedBy(RelOf(p, f.DepotPath), f.User, LocalOf(p, f.DepotPath), NameOf(f.User), f.Locked, f.Action))
                 .ToList();

    // Panel için sunucu bilgisini taze tut; meşgulsek ya da az önce baktıysak vazgeçeriz.
    private void KeepFreshForBridge(ProjectSetting p)
    {
        // Skipped while a refresh runs, the app is busy, a password is needed, Perforce is
        // missing, the user is signed out or setup is unfinished.
        if (_refreshingServer || Busy || NeedPassword || !_p4.Installed || !SignedIn || NeedsSetup) return;
        // The timestamp is taken before the refresh starts, so calls within BridgeFreshness are
        // skipped even while it is running.
        if (_serverRefreshedFor == p.ProjectId && DateTime.UtcNow - _serverRefreshedAt < BridgeFreshness) return;
        _serverRefreshedAt = DateTime.UtcNow;
        RefreshServerAsync();
    }

    /// <summary>
    /// A hidden bar or no phase gives Frac -1 and empty text.
    /// </summary>
    private (string Phase, double Frac, int Done, int Total, string Caption) BarFacts()
    {
        if (!ProgressVisible || _barPhase.Length == 0) return ("", -1, 0, 0, "");
        // Progress runs 0 to 100 and is clamped into 0..1, so 42 gives 0.42 and 130 gives 1.
        var frac = Math.Clamp(Progress / 100.0, 0, 1);
        // Order matters: "send" with no total yet comes first, then all files done, which means
        // the server is writing. Any other phase shows ProgressText.
        var caption = _barPhase switch
        {
            "send" when _barTotal == 0 => L.T("Gönderim hazırlanıyor…"),
            "send" when _barDone >= _barTotal => L.T("Sunucuya yazılıyor…"),
            "send" => L.T("Gönderiliyor: {0}/{1} dosya", _barDone, _barTotal),
            "pull" when _barTotal == 0 => L.T("Güncel alma hazırlanıyor…"),
            "pull" => L.T("Güncel alınıyor: {0}", ProgressText),
            _ => ProgressText,
        };
        return (_barPhase, frac, _barDone, _barTotal, caption);
    }
}
