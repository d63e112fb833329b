/*
 * Holds the commands behind "update and open" and the file browser of the main view. OpenAsync
 * stops if the engine, or a document editor about to receive server files, is open; otherwise it
 * pulls, refreshes server state, may update the plugin and launches the project. The browser
 * commands change folder, filter, paging and selection state, then call LoadFilesAsync or
 * ApplyFilesFilter. Deleting takes two steps: AskDelete fills _deletePending and arms a
 * confirmation prompt, and ConfirmDeleteAsync consumes that list. OpenAsync shares _editorWarnedAt
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task OpenAsync()
    {
        // Returns quietly when nothing is selected, before Busy is set.
        var sel = Selected; if (sel == null) return;
        var p = sel.Setting;
        try
        {
            Busy = true;
            // An engine already open on this project stops the command before any server contact,
            // so nothing is pulled.
            if (P4Service.UnrealOpenOn(p))
            {
                SetStatus(L.T("{0} bu projede açık; güncel almak için önce {0} kapatılmalı.", EngineName), "warn");
                Say(L.T("{0} açıkken sunucudan güncel alınmaz. Kaydet, {0} uygulamasını kapat, sonra Güncelle ve aç.", EngineName));
                return;
            }
            // When a document editor (Blender, Max, AE, Houdini, Nuke…) already holds a file
            // that is about to change on the server, its version sits on the disk. Updating then
            // is the quiet overwrite everyone fears. A server that cannot say, and no editor
            // running, warn nobody without a reason.
            if (Engine.Detect(p.LocalRoot) == EngineKind.None && DateTime.UtcNow - _editorWarnedAt > TimeSpan.FromMinutes(2))
            {
                // The editor check runs only for projects with no detected engine and only when
                // the last warning is over two minutes old. Because a warning stamps
                // _editorWarnedAt, a second press within two minutes skips the check and goes on
                // to pull.
                var open = Engine.RunningDocumentEditors();
                if (open != null && open.Count > 0)
                {
                    // The pull plan is fetched only to learn which depot files would arrive; its
                    // second value is ignored, and a null plan lets the pull go ahead without a
                    // warning.
                    var (plan, _) = await _p4.PullPlan(p);
                    if (plan != null)
                    {
                        // A null result means none of the incoming depot files belongs to a
                        // running editor, so the pull proceeds.
                        var onto = Engine.DocumentEditorFor(open, plan.Select(f => f.DepotFile));
                        if (onto != null)
                        {
                            _editorWarnedAt = DateTime.UtcNow;
                            SetStatus(L.T("{0} açık; önce kaydedip kapat ya da yine de almak için Güncelle ve aç'a bir kez daha bas.", onto), "warn");
                            Say(L.T("{0} açık ve sunucudan bu programın dosyası gelecek. Dosya {0} içinde açıksa önce kaydet ve programı kapat: açık kalırsa bir sonraki kaydetme ekibin yeni sürümünün üstüne yazar. Yine de almak için Güncelle ve aç'a bir kez daha bas.", onto));
                            return;
                        }
                    }
                }
            }
            // Cleared once the pull is under way, so the next press after this one warns again if
            // needed.
            _editorWarnedAt = default;
            SetStatus(L.T("Sunucudan güncel alınıyor…"), "muted");
            // A null result means the pull was stopped; got counts the files it updated.
            var (res, got) = await PullAsync(p);
            // Called before the null check, so it also sees stopped pulls.
            NoteSyncResult(p, res);
            if (res == null)
            {
                SetStatus(L.T("Güncel alma durduruldu; proje açılmadı. Güncelle ve aç kaldığı yerden devam eder."), "warn");
                return;
            }
            // A failed pull still opens the project with what is on disk. LastSync is only stamped
            // and saved on success.
            if (!res.Ok) { Say(res.Text); SetStatus(L.T("Güncel alınamadı; eski sürümle açılıyor."), "warn"); }
            else
            {
                p.LastSync = DateTimeOffset.Now; _settings.Save();
                SetStatus(got == 0 ? L.T("Güncel.") : L.T("{0:N0} dosya güncellendi.", got), "ok");
                Say(got == 0 ? L.T("Her şey güncel.") : L.T("{0:N0} dosya güncellendi.", got));
            }
            await RefreshServerAsync();
            if (IsUnrealProject)
            {
                // Removes this project's entry in _pluginRetryAt before asking
                // UpdatePluginIfNewerAsync to check.
                _pluginRetryAt.Remove(p.ProjectId);
                await UpdatePluginIfNewerAsync(true);
            }
            // Any exception lands in the catch below as a "bad" status. The finally clears Busy on
            // every exit, early returns included.
            Say(Engine.Open(p));
        }
        catch (Exception ex) { SetStatus(L.T("Açılamadı: {0}", ex.Message), "bad"); }
        finally { Busy = false; }
    }

    [RelayCommand] private Task SendAsync() => SendCoreAsync(null);

    /// <summary>
    /// Returns the last line that is not blank after trimming, e.g. "a\n b \n\n" gives "b". If
    /// every line is blank, the input comes back unchanged.
    /// </summary>
    private static string LastLine(string s) =>
        s.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? s;

    /// <summary>
    /// Trims, then cuts to 900 characters plus an ellipsis: a 1000-character string becomes 901
    /// characters.
    /// </summary>
    private static string Clip(string s)
    {
        s = s.Trim();
        return s.Length <= 900 ? s : s.Substring(0, 900) + "…";
    }

    [RelayCommand] private void ToggleNav() => NavFolded = !NavFolded;

    /// <summary>
    /// Index 1 is dark, 2 follows the platform default, and any other value, 0 included, is light.
    /// Without a running Application nothing changes.
    /// </summary>
    private static void ApplyTheme(int index)
    {
        if (Application.Current is { } app)
            app.RequestedThemeVariant = index switch
            {
                1 => ThemeVariant.Dark,
                2 => ThemeVariant.Default,
                _ => ThemeVariant.Light,
            };
    }

    /// <summary>
    /// Debounces settings writes. Each call cancels the previous delay, so three calls 300 ms apart
    /// save once, 800 ms after the last. The save runs on the thread pool.
    /// </summary>
    private void SaveSoon()
    {
        _saveSoon?.Cancel();
        var cts = _saveSoon = new CancellationTokenSource();
        Task.Delay(800, cts.Token).ContinueWith(t => { if (!t.IsCanceled) _settings.Save(); }, TaskScheduler.Default);
    }

    [RelayCommand]
    private void OpenFolder(string rel)
    {
        // A null folder means the root, and slashes at either end are stripped. The search text is
        // cleared, and loading runs without being awaited.
        FilesFolder = (rel ?? "").Trim('/');
        FilesSearch = "";
        _ = LoadFilesAsync();
    }

    [RelayCommand]
    private void FilesUp()
    {
        // "a/b/c" goes to "a/b". "a" has no slash (-1) and goes to the root; the slashes were
        // trimmed in OpenFolder, so index 0 cannot occur.
        var i = FilesFolder.LastIndexOf('/');
        OpenFolder(i > 0 ? FilesFolder.Substring(0, i) : "");
    }

    [RelayCommand]
    private void SetFilesFilter(string key)
    {
        // A null key means "all". Only the matching chip stays on, and paging restarts at one
        // page.
        _filesFilter = key ?? "all";
        foreach (var chip in FilesChips) chip.On = chip.Key == _filesFilter;
        _filesLimit = FilesPage;
        ApplyFilesFilter();
    }

    [RelayCommand] private void FilesShowGrid() => FilesGrid = true;

    [RelayCommand] private void FilesShowList() => FilesGrid = false;

    [RelayCommand]
    private void FilesShowMore()
    {
        // Each press shows one more page of FilesPage entries.
        _filesLimit += FilesPage;
        ApplyFilesFilter();
    }

    [RelayCommand] private Task ReloadFiles() => LoadFilesAsync();

    [RelayCommand]
    private void OpenFile(FileTile t)
    {
        // Only tiles whose file is present locally are opened, with the shell's associated
        // program.
        if (t == null || !t.Here) return;
        try { Process.Start(new ProcessStartInfo(t.Local) { UseShellExecute = true }); }
        catch (Exception ex) { Say(L.T("Dosya açılamadı: {0}", ex.Message)); }
    }

    /// <summary>
    /// Builds a FileRow from the tile so NudgeAsync can be reused; unlocked tiles do nothing.
    /// </summary>
    [RelayCommand]
    private Task NudgeTile(FileTile t) =>
        t != null && t.IsLocked
            ? NudgeAsync(new P4Service.FileRow(t.DepotPath, "edit", t.LockedBy, "", "default"))
            : Task.CompletedTask;

    /// <summary>
    /// FilesManyCount is 0 for a single selection, so FilesMany is true only for two or more files.
    /// </summary>
    public bool FilesMany => FilesManyCount > 1;
    public bool ShowTileHint => SelectedTile == null && !FilesMany;
    public bool ShowTilePanel => SelectedTile != null && !FilesMany;
    public string DeleteMenuText => FilesMany ? L.T("{0} dosyayı sil", FilesManyCount) : L.T("Sil");

    /// <summary>
    /// Non-FileTile entries are dropped from _filesSelection, and the size part of the summary is
    /// omitted when the total is 0. With several picks, FilesPicked and SelectedTile keep their
    /// previous values.
    /// </summary>
    internal void FilesSelectionIs(IReadOnlyList<FilesEntry> picked)
    {
        _filesSelection = picked.OfType<FileTile>().ToList();
        FilesManyCount = _filesSelection.Count > 1 ? _filesSelection.Count : 0;
        if (!FilesMany) FilesManyLine = "";
        else
        {
            var size = _filesSelection.Sum(t => t.Size);
            FilesManyLine = L.T("{0} dosya seçili", FilesManyCount) + (size > 0 ? " · " + P4Service.SizeText(size) : "");
        }
        if (picked.Count > 1) return;
        FilesPicked = picked.FirstOrDefault();
        if (picked.FirstOrDefault() is FileTile tile) SelectedTile = tile;
    }

    /// <summary>
    /// For names a, b, c, d, e with show 3, the result is "a, b, c" followed by the "+2" note.
    /// </summary>
    private static string FewFiles(IReadOnlyList<string> names, int show = 3) =>
        string.Join(", ", names.Take(show)) + (names.Count > show ? " " + L.T("+{0} dosya", names.Count - show) : "");

    /// <summary>
    /// Passing the first selected tile lets AskDelete expand to the whole multi-selection.
    /// </summary>
    [RelayCommand] private void AskDeleteSelected() => AskDelete(_filesSelection.FirstOrDefault());

    [RelayCommand]
    private void AskDelete(FileTile t)
    {
        if (t == null || Selected == null) return;
        // A tile clicked outside the multi-selection is deleted alone.
        var chosen = _filesSelection.Count <= 1 || !_filesSelection.Contains(t) ? new List<FileTile> { t } : _filesSelection;
        var deletable = chosen.Where(f => f.CanDelete).ToList();
        if (deletable.Count == 0) return;
        var locked = deletable.Where(f => f.IsLocked).ToList();
        var free = deletable.Except(locked).ToList();
        // If every deletable file is locked by someone else, only a status is shown and no prompt
        // is armed.
        if (free.Count == 0)
        {
            SetStatus(locked.Count == 1
                ? L.T("{0}: {1} üstünde çalışıyor; o gönderince silinebilir.", locked[0].Name, locked[0].LockedBy)
                : L.T("Seçilen {0} dosyanın hepsi başkasında açık; gönderince silinebilir.", locked.Count), "warn");
            return;
        }
        // Deleting is refused while the engine is open on the project.
        if (P4Service.UnrealOpenOn(Selected.Setting))
        {
            SetStatus(L.T("{0} açık; dosya silmek için önce {0} uygulamasını kapat.", EngineName), "warn");
            return;
        }
        // Only unlocked files are queued; locked ones are listed in the note instead.
        _deletePending = free;
        // The number of local-only files picks the wording. With 4 files, 1 of them local-only,
        // the question asks about server deletion and the notes add the team-removal line and the
        // "1 not on server" line.
        var localOnly = free.Count(f => !f.OnServer);
        var names = free.Count > 1 ? " (" + FewFiles(free.Select(f => f.Name).ToList()) + ")" : "";
        DeleteQuestion = free.Count == 1
            ? free[0].OnServer
                ? L.T("{0} bilgisayarından ve sunucudan silinsin mi?", free[0].Name)
                : L.T("{0} henüz sunucuda yok. Listeden çıkarılıp Geri Dönüşüm Kutusu'na taşınsın mı?", free[0].Name)
            : localOnly == free.Count
                ? L.T("{0} dosya henüz sunucuda yok. Listeden çıkarılıp Geri Dönüşüm Kutusu'na taşınsın mı?", free.Count) + names
                : L.T("{0} dosya bilgisayarından ve sunucudan silinsin mi?", free.Count) + names;
        var notes = new List<string>();
        if (localOnly < free.Count)
            notes.Add(L.T("Ekipten de bir sonraki güncellemede kalkar; gerekirse Geçmiş sayfasından geri alınır."));
        if (localOnly > 0 && localOnly < free.Count)
            notes.Add(L.T("{0} tanesi henüz sunucuda yok; yalnızca Geri Dönüşüm Kutusu'na taşınır.", localOnly));
        if (free.Any(f => f.OnServer && f.IsMineEdit))
            notes.Add(L.T("Göndermediğin değişikliğin Geri Dönüşüm Kutusu'nda kalır."));
        if (free.Any(f => f.OnServer && f.Kind == Thumbs.Kind.Unreal))
            notes.Add(L.T("Başka asset'ler buna bağlıysa bozulabilir; öyleyse Unreal'ın içinden silmek daha güvenli."));
        if (locked.Count > 0)
            notes.Add(L.T("{0} dosya başkasında açık olduğu için silinmeyecek: {1}.", locked.Count, FewFiles(locked.Select(f => f.Name).ToList())));
        DeleteNote = string.Join(" ", notes);
        DeleteConfirmText = free.Count == 1 ? L.T("Evet, sil") : L.T("Evet, {0} dosyayı sil", free.Count);
        // Arming only shows the prompt; nothing is deleted until ConfirmDeleteAsync.
        DeleteArmed = true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        DeleteArmed = false;
        // Replacing the list makes a later confirm find nothing to delete.
        _deletePending = new List<FileTile>();
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // The list is taken and cleared before any await, so a second confirm sees an empty list
        // and returns.
        var files = _deletePending;
        DeleteArmed = false;
        _deletePending = new List<FileTile>();
        if (files.Count == 0 || Selected == null) return;
        var p = Selected.Setting;
        var what = files.Count == 1 ? files[0].Name : L.T("{0} dosya", files.Count);
        try
        {
            Busy = true;
            if (files.Count > 1) SetStatus(L.T("{0} siliniyor…", what), "muted");
            var server = files.Where(f => f.OnServer).ToList();
            var left = 0;
            if (server.Count > 0)
            {
                // Adds each file's .meta companion when one exists locally. The case-insensitive
                // Distinct removes a .meta path that was also selected on its own.
                var paths = server.Select(f => f.DepotPath)
                    .Concat(server.Where(f => File.Exists(f.Local + ".meta")).Select(f => f.DepotPath + ".meta"))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var description = server.Count == 1
                    ? L.T("Silindi: {0}", server[0].Name)
                    : L.T("Silindi: {0} dosya ({1})", server.Count, FewFiles(server.Select(f => f.Name).ToList()));
                // All server files go out in one DeleteNow call. On failure the method returns
                // before touching local-only files.
                var deleted = await _p4.DeleteNow(p, paths, description, CancellationToken.None);
                if (!deleted.Ok)
                {
                    SetStatus(L.T("{0} silinemedi: {1}", what, deleted.Why ?? ""), "bad");
                    return;
                }
                await _p4.TidyShelf(p, paths, CancellationToken.None);
                Say(L.T("{0} silindi ({1} numaralı gönderim). Geçmiş sayfasından geri alınabilir.",
                    server.Count == 1 ? server[0].Name : L.T("{0} dosya", server.Count), deleted.Change));
                foreach (var stayed in deleted.Left)
                    Say(L.T("Sunucudan silindi ama bilgisayarında kaldı: {0}", stayed));
                // Counts files removed from the server but still on disk.
                left = deleted.Left.Count;
                await RefreshServerAsync();
            }
            var failed = 0;
            foreach (var tile in files.Where(f => !f.OnServer))
            {
                // Local-only files are discarded one at a time; a failure is counted and the loop
                // continues.
                var discarded = await _p4.DiscardNew(p, tile.Local, false, CancellationToken.None);
                if (discarded.Ok) Say(L.T("{0} Geri Dönüşüm Kutusu'na taşındı.", tile.Name));
                else
                {
                    failed++;
                    Say(L.T("{0} kaldırılamadı: {1}", tile.Name, discarded.Why ?? ""));
                }
            }
            await CheckAsync();
            // All failing can only happen when every file was local-only. With 3 files, 1 left on
            // disk and 1 failed, the status is a warning naming 2 files.
            if (failed > 0 && failed == files.Count)
                SetStatus(L.T("{0} silinemedi; Günlük'e bak.", what), "bad");
            else if (left + failed > 0)
                SetStatus(L.T("{0} silindi; {1} dosya bilgisayarında kaldı, Günlük'e bak.", what, left + failed), "warn");
            else
                SetStatus(L.T("{0} silindi.", what), "ok");
            // Clears the detail panel if its tile was among the deleted files.
            if (files.Any(f => f.DepotPath == SelectedTile?.DepotPath)) SelectedTile = null;
            await LoadFilesAsync();
        }
        catch (Exception ex) { SetStatus(L.T("{0} silinemedi: {1}", what, ex.Message), "bad"); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task MakeVideoLayout()
    {
        if (Selected == null) return;
        var root = Selected.Setting.LocalRoot;
        try
        {
            // Builds the layout in English when the interface language is "en", then ensures the
            // app's ignore file. A null originals folder shows an empty name in the message.
            var made = MediaProject.MakeLayout(root, L.Lang == "en");
            P4Service.EnsureAppIgnore(root);
            Say(L.T("Video düzeni hazır ({0} klasör). Kamera orijinallerini {1} klasörüne koy: bu bilgisayarda kalır, sunucuya gitmez. Ekip Proxy klasöründekilerle çalışır.",
                made, Path.GetFileName(MediaProject.OriginalsDir(root) ?? "")));
            // Cleared so the reload below rebuilds it for the new layout.
            _originals = null;
            await LoadFilesAsync();
        }
        catch (Exception ex) { Say(L.T("Video düzeni kurulamadı: {0}", ex.Message)); }
    }

    /// <summary>
    /// Drops all browser state for a project switch.
    /// </summary>
    private void ResetFiles()
    {
        FilesFolder = "";
        FilesSearch = "";
        SelectedTile = null;
        _originals = null;
        _allTiles = new List<FileTile>();
        _folders = new List<FolderTile>();
        FilesEntries.Clear();
        // Files are reloaded only while NavIndex is NavFiles.
        if (NavIndex == NavFiles) _ = LoadFilesAsync();
    }

    /// <summary>
    /// Settable delegate from a string to server entries and a string list.
    /// </summary>
    internal Func<string, (List<P4Service.ServerEntry>, List<string>)> FilesServer { get; set; }
}
