/*
 * Builds the files view of the selected project by merging what a local folder holds with what the
 * server lists for the same relative folder. Each entry is then tagged with pending changes, other
 * users' locks, proxy-to-original media links and breadcrumbs. LoadFilesAsync reads the disk
 * through ReadFolder on a worker thread and queries the server or the FilesServer delegate. It
 * checks a generation counter after its awaits so that a newer load wins. ApplyFilesFilter narrows
 * the merged tiles by search text, filter chip and page limit into FilesEntries, and CompareAsync
 * fills the comparison pane before asking the server which revision to show.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.L;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Seçili projenin dosyalarını listeler: hem bu bilgisayardaki hem de
    /// sunucudaki, ikisini de aynı listede gösterir.</summary>
    internal async Task LoadFilesAsync()
    {
        // With no project selected nothing is loaded and FilesLoading is left as it was.
        if (Selected == null) return;
        // Each call takes a new generation number and later compares it with _filesGen, returning
        // if a newer load has started. For example, load A takes 5 and a folder click starts load
        // B with 6; when A resumes, 5 != 6 and A stops without touching the view.
        var gen = ++_filesGen;
        var p = Selected.Setting;
        var root = p.LocalRoot;
        // FilesFolder is a slash-separated path relative to the project root, and an empty string
        // means the root itself.
        var rel = FilesFolder;

        FilesLoading = true;
        // Opening a folder leaves project-wide search mode and clears its search text.
        _projectSearchMode = false;
        ProjectSearch = "";
        ProjectSearchLine = "";
        try
        {

            // Relative paths keep '/' and are converted to the OS separator only for disk access,
            // so "Art/Tex" on Windows becomes root\Art\Tex.
            var dir = rel.Length == 0 ? root : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));

            // Disk enumeration runs off the UI thread; the flag tells ReadFolder it is at the
            // project root so engine scratch folders get hidden.
            var (localFiles, localDirs) = await Task.Run(() => ReadFolder(root, dir, rel.Length == 0));

            var server = new List<P4Service.ServerEntry>();
            var serverDirs = new List<string>();
            // When FilesServer is set, its result replaces the server query entirely, even when p4
            // is not installed.
            var fake = FilesServer;
            if (fake != null) (server, serverDirs) = fake(rel);
            else if (_p4.Installed && !NeedPassword && !string.IsNullOrEmpty(p.Depot))
            {
                // A server failure is only logged, and the listing continues with local entries
                // alone.
                try { (server, serverDirs) = await _p4.ListFolder(p, rel); }
                catch (Exception ex) { AppLog.Write("Dosyalar: sunucu okunamadı: " + ex.Message); }
            }
            if (gen != _filesGen) return;

            IsVideoProject = MediaProject.IsVideo(root);
            // Video layout is offered only for a non-video project with no detected engine whose
            // root folder exists.
            CanMakeVideoLayout = !IsVideoProject && Engine.Detect(root) == EngineKind.None && Directory.Exists(root);

            // The originals index is cached for one minute; a rebuild is checked against the
            // generation again before it replaces the cache.
            if (IsVideoProject && (_originals == null || DateTime.UtcNow - _originalsAt > TimeSpan.FromMinutes(1)))
            {
                var index = await Task.Run(() => MediaProject.Index(root));
                if (gen != _filesGen) return;
                _originals = index;
                _originalsAt = DateTime.UtcNow;
            }

            var originals = IsVideoProject ? _originals : null;
            // The originals folder's own name identifies it at the root and as the first segment
            // of rel.
            var originalsName = originals == null ? "" : Path.GetFileName(originals.Dir);

            OriginalsNote = originals == null ? "" : originals.Count > 0
                ? T("Orijinaller: {0} dosya · {1} · bu bilgisayarda kalır, sunucuya gitmez. Ekip proxy'lerle çalışır.",
                    originals.Count, P4Service.SizeText(originals.TotalBytes))
                : T("Orijinaller klasörü bu bilgisayarda boş: proxy'lerle çalışıyorsun. "
                    + "Kurgu dönünce orijinaller kimdeyse program onlara orada bağlanır.");

            // Sözü edilen klasör denetilen dizinidiyse içindeki her şey orijinaldir.
            var inOriginals = originals != null && rel.Length > 0
                              && rel.Split('/')[0].Equals(originalsName, StringComparison.OrdinalIgnoreCase);

            // Maps the current user's pending actions by depot path, case-insensitively; TryAdd
            // keeps the first entry if a path repeats.
            var pendingState = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in MyFiles) pendingState.TryAdd(c.DepotPath, c.Row.Action);
            var lockedByOther = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A team file counts as someone else's when either the user or the workspace differs,
            // so the same user in another workspace also shows as a lock.
            foreach (var f in TeamFiles.Where(f => f.User != p.User || f.Workspace != p.Workspace))
                lockedByOther.TryAdd(f.DepotPath, f.User);

            // Depot path of the current folder, e.g. depot "Game" and rel "Art" give
            // "//Game/Art/"; it names files the server did not return and scopes the marks and
            // tags lookups.
            var depotDir = $"//{p.Depot}/" + (rel.Length > 0 ? rel + "/" : "");

            var folders = new Dictionary<string, FolderTile>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, count) in localDirs)
            {
                // Folders are local-only when everything here is inside the originals folder, or
                // when this is the originals folder itself listed at the root.
                var local = inOriginals || (rel.Length == 0 && name.Equals(originalsName, StringComparison.OrdinalIgnoreCase) && originals != null);
                folders[name] = new FolderTile
                {
                    Name = name, Rel = rel.Length > 0 ? rel + "/" + name : name, LocalOnly = local,
                    Note = local ? T("yalnızca bu bilgisayarda") : T("{0} öğe", count)
                };
            }
            // Server-only folders are added with their own note, while a name present both locally
            // and on the server keeps the local tile.
            foreach (var n in serverDirs.Where(n => !folders.ContainsKey(n)))
                folders[n] = new FolderTile { Name = n, Rel = rel.Length > 0 ? rel + "/" + n : n, Note = T("sende yok") };

            // Only server entries that are live or opened with an action count; duplicates by
            // name, ignoring case, collapse to the first one.
            var serverByName = server.Where(s => s.Live || s.Action.Length > 0).GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var tiles = new List<FileTile>();
            // The union of local and server names lists each file once, whether it exists only
            // here, only on the server, or in both places.
            foreach (var name in localFiles.Keys.Union(serverByName.Keys, StringComparer.OrdinalIgnoreCase))
            {
                serverByName.TryGetValue(name, out var s);
                var here = localFiles.TryGetValue(name, out var hereSize);
                // The server's depot path wins; otherwise one is built from depotDir.
                var depotPath = s?.DepotPath ?? (depotDir + name);
                var kind = Thumbs.KindOf(name);
                var original = "";
                var proxy = false;
                // A video outside the originals folder is a proxy only when the project has
                // originals and LooksLikeProxy accepts it. Original stays empty when no match is
                // found, while OriginalLooked still records that a lookup was made.
                if (originals != null && originals.Count > 0 && !inOriginals && kind == Thumbs.Kind.Video
                    && MediaProject.LooksLikeProxy(rel, name))
                {
                    proxy = true;
                    var o = originals.Find(name);
                    original = o is { } oo ? Path.GetFileName(oo.Path) + " · " + P4Service.SizeText(oo.Length) : "";
                }
                pendingState.TryGetValue(depotPath, out var mine);
                lockedByOther.TryGetValue(depotPath, out var lockedBy);
                // Local size wins over server size, and HeadRev stays 0 unless the server entry is
                // live. The user's pending action and team locks override what the server row
                // reports.
                tiles.Add(new FileTile
                {
                    Name = name, Local = Path.Combine(dir, name), DepotPath = depotPath, Folder = rel,
                    Kind = kind, Label = Thumbs.Label(name), Size = here ? hereSize : (s?.Size ?? 0),
                    HaveRev = s?.HaveRev ?? 0, HeadRev = s is { Live: true } ? s.HeadRev : 0,
                    Mine = mine ?? (s?.Action ?? ""), LockedBy = lockedBy ?? (s?.OtherUser ?? ""),
                    OnServer = s?.Live == true, Here = here, LocalOnly = inOriginals,
                    Original = original, OriginalLooked = proxy
                });
            }

            // Klasörler ve dosyalar ada göre sıralanır.
            _folders = folders.Values.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _allTiles = tiles.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Kind chips are recounted against all tiles, not the filtered view; chips keyed "st:"
            // are left to CountStatusChips.
            foreach (var c in FilesChips.Where(x => !x.Key.StartsWith("st:", StringComparison.Ordinal)))
                c.Count = c.Key == "all" ? _allTiles.Count : _allTiles.Count(t => FilterKey(t.Kind) == c.Key);
            CountStatusChips();

            FilesCrumbs.Clear();
            // The first crumb leads to the root with an empty path, and each later crumb carries
            // the cumulative path, so "A/B" yields crumbs "A" and "A/B".
            FilesCrumbs.Add(new Crumb(p.Name.Length > 0 ? p.Name : T("Proje"), "", First: true));

            var build = "";
            foreach (var part in rel.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                build = build.Length > 0 ? build + "/" + part : part;
                FilesCrumbs.Add(new Crumb(part, build, false));
            }

            var keep = SelectedTile?.DepotPath; // Seçili dosya aşağı gidilirken düşmesin
            // Paging restarts at FilesPage items whenever a folder is loaded.
            _filesLimit = FilesPage;
            ApplyFilesFilter();
            // Selection is matched by depot path in the rebuilt list and becomes null if that file
            // is no longer listed.
            SelectedTile = keep == null ? null : _allTiles.FirstOrDefault(t => t.DepotPath.Equals(keep, StringComparison.OrdinalIgnoreCase));

            // A missing local folder takes precedence over the empty-folder note.
            FilesNote = !Directory.Exists(dir) ? T("Bu klasör bilgisayarında yok; sunucudaki hali gösteriliyor.")
                : _allTiles.Count == 0 && _folders.Count == 0 ? T("Bu klasör boş.") : "";
            if (_allTiles.Any(t => t.OnServer))
            {
                // Marks and AI tags are fetched only when at least one tile is on the server, and
                // each receives the current generation.
                await LoadMarksAsync(p, depotDir, gen);
                await LoadAiTagsAsync(p, depotDir, gen);
            }
        }
        catch (Exception ex) { FilesNote = T("Klasör okunamadı: {0}", ex.Message); }
        finally
        {
            // Only the current generation clears the loading flag, so an abandoned older load
            // cannot end the loading state of a newer one.
            if (gen == _filesGen) FilesLoading = false;
        }
    }

    /// <summary>
    /// Maps a tile kind to the chip key used in filtering and counts; any unlisted kind falls into
    /// "other".
    /// </summary>
    internal static string FilterKey(Thumbs.Kind k) => k switch
    {
        Thumbs.Kind.Unreal => "unreal", Thumbs.Kind.Image => "image", Thumbs.Kind.Video => "video",
        Thumbs.Kind.Audio => "audio", Thumbs.Kind.Project => "project", Thumbs.Kind.Doc => "doc",
        _ => "other"
    };

    /// <summary>Bir klasörde gerçekten ne var, diskten.</summary>
    internal static (Dictionary<string, long> Files, List<(string Name, int Count)> Dirs)
        ReadFolder(string root, string dir, bool atTop)
    {
        var files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var dirs = new List<(string, int)>();
        // A missing folder yields empty collections instead of throwing, so server-only folders
        // can still be listed.
        if (!Directory.Exists(dir)) return (files, dirs);
        // Hidden and system entries are skipped, and inaccessible ones are ignored rather than
        // failing the walk.
        var opts = new EnumerationOptions { AttributesToSkip = FileAttributes.Hidden | FileAttributes.System, IgnoreInaccessible = true };
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", opts))
            files[f.Name] = f.Length;
        foreach (var d in new DirectoryInfo(dir).EnumerateDirectories("*", opts))
        {
            // Engine scratch folders are hidden only at the root, while media cache folders are
            // hidden at any depth.
            if (atTop && Engine.ScratchAtTop(Engine.Detect(dir)).Contains(d.Name, StringComparer.OrdinalIgnoreCase)) continue;
            if (MediaProject.CacheFolders.Contains(d.Name, StringComparer.OrdinalIgnoreCase)) continue;
            int n;
            // The child count stops at 1000 to bound the cost on huge folders, and any enumeration
            // error reports 0.
            try { n = d.EnumerateFileSystemInfos("*", opts).Take(1000).Count(); } catch { n = 0; }
            dirs.Add((d.Name, n));
        }
        return (files, dirs);
    }

    /// <summary>Arama metnine ve seçili filtreye uyan klasör ve dosyaları listeye koyar;
    /// dosyalar sayfa sınırında kesilir.</summary>
    private void ApplyFilesFilter()
    {
        var q = FilesSearch.Trim();
        var matches = _allTiles.Where(t => MatchesFilter(t, q)).ToList();
        FilesEntries.Clear();
        // Folders appear only under the "all" filter; files are cut at _filesLimit, and FilesMore
        // shows that more matches remain.
        if (_filesFilter == "all")
            foreach (var f in _folders.Where(f => FolderMatchesFilter(f, q))) FilesEntries.Add(f);
        foreach (var t in matches.Take(_filesLimit)) FilesEntries.Add(t);
        FilesMore = matches.Count > _filesLimit;
    }

    /// <summary>Dosyanın kendi eski bir sürümü gösteriliyor, disk ona baksın.</summary>
    internal Task<Avalonia.Media.Imaging.Bitmap?> RevisionThumbAsync(string depot, int rev, int px)
    {
        if (Selected == null) return Task.FromResult<Avalonia.Media.Imaging.Bitmap?>(null);
        var p = Selected.Setting;
        // Thumbs.GetRevision calls this with a temporary path, and it returns the path of a file
        // to build the thumbnail from, or null.
        async Task<string> Source(string tmp)
        {
            var local = LocalOf(p, depot);
            // Diskteki dosya tam bu sürümse ve üzerinde bekleyen bir değişiklik yoksa o kullanılır.
            if (File.Exists(local))
            {
                var here = await _p4.FactsOf(p, depot);
                // The disk copy is used only when its synced revision equals rev and it has no
                // pending action.
                if (here != null && here.HaveRev == rev && here.Action.Length == 0) return local;
            }
            var kind = Thumbs.KindOf(depot);
            var got = false;
            // Only Unreal and image files are printed from the server, capped at 150 MB
            // (157,286,400 bytes). Other kinds, or a failed print, fall back to a console preview
            // saved as tmp + ".jpg".
            if (kind is Thumbs.Kind.Unreal or Thumbs.Kind.Image) got = await _p4.PrintRevision(p, depot, rev, tmp, 150L * 1024 * 1024);
            return got ? tmp : await ConsolePreviewAsync(p, depot, rev, tmp + ".jpg");
        }
        return Thumbs.GetRevision(depot, rev, px, Source);
    }

    private async Task<string?> ConsolePreviewAsync(ProjectSetting p, string depot, int rev, string jpg)
    {
        // Without a project id, or with AI turned off for the project, no preview is requested.
        if (p.ProjectId.Length == 0 || _aiOff.Contains(p.ProjectId)) return null;
        try
        {
            // When PreviewImageFake is set, its bytes replace the console call.
            var b = PreviewImageFake != null ? PreviewImageFake(depot, rev)
                : await _console.PreviewImage(p.ProjectId, depot, rev);
            // Null or empty bytes mean there is no preview; any exception also yields null.
            if (b is not { Length: > 0 }) return null;
            await File.WriteAllBytesAsync(jpg, b);
            return jpg;
        }
        catch { return null; }
    }

    /// <summary>Dosyaların özeti ("3 değişti · 1 eklendi · …").</summary>
    internal static string Summarize(IEnumerable<P4Service.FileRow> files)
    {
        // The input is materialized once so the three counts do not enumerate it again; zero
        // categories are omitted, so no changes yield an empty string.
        var all = files.ToList();
        var parts = new List<string>();
        var changed = all.Count(f => f.IsEdit);
        var added = all.Count(f => f.IsAdd);
        var removed = all.Count(f => f.IsDelete);
        if (changed > 0) parts.Add(T("{0} değişti", changed));
        if (added > 0) parts.Add(T("{0} eklendi", added));
        if (removed > 0) parts.Add(T("{0} silindi", removed));
        return string.Join(" · ", parts);
    }

    /// <summary>Bir dosyanın sendeki halini sunucudakiyle karşılaştırma penceresini açar.</summary>
    [RelayCommand]
    private async Task CompareAsync(ChangeItem? item)
    {
        if (item == null || Selected == null) return;
        var p = Selected.Setting;
        CompareTitle = item.Name;
        CompareLocal = item.Local;
        CompareDepot = item.DepotPath;
        // CompareRev stays 0 until server facts succeed, meaning there is no server revision to
        // compare against.
        CompareRev = 0;
        CompareLeftText = T("Sunucudaki");
        var fi = new FileInfo(item.Local);
        CompareRightText = fi.Exists
            ? T("Sendeki · {0} · {1}", P4Service.SizeText(fi.Length), fi.LastWriteTime.ToString("dd.MM HH:mm"))
            : T("Sendeki");
        // The pane opens before the server query, so the local side shows at once and the left
        // label updates afterwards.
        CompareOpen = true;
        try
        {
            var facts = await _p4.FactsOf(p, item.DepotPath);
            if (facts == null || facts.HeadRev == 0) { CompareLeftText = T("Sunucuda henüz yok"); return; }
            // The synced revision is preferred over head, so have 3 and head 5 compare against 3;
            // head is used only when nothing is synced.
            var rev = facts.HaveRev > 0 ? facts.HaveRev : facts.HeadRev;
            var who = await _p4.LastSubmitter(p, item.DepotPath + "#" + rev);
            CompareLeftText = who.Length > 0 ? T("Sunucudaki · {0}. sürüm · {1}", rev, who) : T("Sunucudaki · {0}. sürüm", rev);
            CompareRev = rev;
        }
        catch (Exception ex) { CompareLeftText = T("Sunucudaki alınamadı: {0}", ex.Message); }
    }

    /// <summary>Durum anahtarının ("draft", "review", …) ekrandaki adı.</summary>
    internal static string StatusLabel(string key) => key switch
    {
        "draft" => T("Taslak"), "review" => T("İncelemede"), "approved" => T("Onaylandı"),
        "changes" => T("Revizyon"), _ => ""
    };

    internal Func<string, List<ConsoleClient.FileMark>>? FilesMarks { get; set; }

    internal Func<string, Dictionary<string, int>>? FilesNotes { get; set; }
}
