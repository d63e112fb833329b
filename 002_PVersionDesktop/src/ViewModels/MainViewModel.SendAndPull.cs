/*
 * Handles the actions that send, pull, undo and discard changes. It also watches the working
 * folder, drives the progress bar and handles login. Risky actions use a two-step prompt: one
 * command parks the work in a pending field and sets an Armed flag, and a confirm or cancel
 * command clears both before doing anything. Commands that talk to the server set Busy for their
 * duration and then call CheckAsync to refresh the file lists. StartBar and EndBar bracket each
 * progress-reporting operation, and the _bar* fields they reset are shared by BarSync and BarSend.
 * PullAsync publishes its cancellation source in _syncCts so StopSync can reach it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ConfirmUndoAsync()
    {
        // A null _undoPending or one that doesn't deconstruct into a change and depot path just
        // disarms the prompt. Nothing is sent to the server in that case.
        if (Selected == null || _undoPending is not (var change, var depotPath))
        {
            UndoArmed = false;
            return;
        }

        UndoArmed = false;
        var p = Selected.Setting;
        try
        {
            Busy = true;
            SetStatus(L.T("Sunucuda geri alınıyor…"), "muted");
            var undone = await _console.Undo(p.ProjectId, change, depotPath);
            // The server undid nothing because every file was held by someone else, so the method
            // stops with only a warning and skips both the pull and the refresh.
            if (undone.Files.Count == 0 && undone.Blocked.Count > 0)
            {
                SetStatus(L.T("Geri alınamadı: dosya başkasında açık."), "warn");
                // Shows at most five blocked files, each trimmed to the text after its last slash,
                // so "//depot/a/b.uasset" becomes "b.uasset". A path with no slash stays whole,
                // because LastIndexOf gives -1 and the slice starts at 0.
                Say(L.T("Atlandı: {0}", string.Join(", ",
                    undone.Blocked.Take(5).Select(b => b.DepotFile[(b.DepotFile.LastIndexOf('/') + 1)..] + " (" + b.User + ")"))));
                return;
            }
            Say(undone.NewChange > 0
                ? L.T("Geri alındı: {0} dosya önceki haline döndü ({1} numaralı yeni değişiklik).", undone.Files.Count, undone.NewChange)
                : L.T("Geri alınacak bir şey yoktu."));
            if (undone.Blocked.Count > 0)
                Say(L.T("Atlandı (başkasında açık): {0}", string.Join(", ",
                    undone.Blocked.Take(5).Select(b => b.DepotFile[(b.DepotFile.LastIndexOf('/') + 1)..] + " (" + b.User + ")"))));
            // While the engine has the project open, the undone versions are not pulled to disk;
            // the user is told to close it first.
            if (!P4Service.UnrealOpenOn(p))
            {
                var (pulled, updated) = await PullAsync(p);
                NoteSyncResult(p, pulled);
                // A null result is how PullAsync reports a user cancellation, so it gets its own
                // message instead of being treated as a failure.
                if (pulled == null) Say(L.T("Güncel alma durduruldu; Güncelle ve aç kaldığı yerden devam eder."));
                else if (pulled.Ok) Say(updated == 0 ? L.T("Kopyan güncel.") : L.T("{0:N0} dosya güncellendi.", updated));
            }
            else
                Say(L.T("{0} açık; kapatıp Güncelle ve aç deyince önceki sürümler bilgisayarına gelir.", EngineName));
            await RefreshServerAsync();
            await CheckAsync();
            SetStatus(L.T("Geri alındı."), "ok");
        }
        catch (Exception ex)
        {
            SetStatus(L.T("Geri alınamadı: {0}", ex.Message), "bad");
        }
        finally
        {
            Busy = false;
            // Cleared on every exit path, including errors, so a stale change and path can never
            // be confirmed twice.
            _undoPending = null;
        }
    }

    private void StartWatcher(string root)
    {
        // Asking again for the same root, compared case-insensitively, keeps the running watcher.
        // A different root replaces it, and a missing folder leaves no watcher at all.
        if (_watcher != null && System.String.Equals(_watcher.Path, root,
            System.StringComparison.OrdinalIgnoreCase))
            return;
        _watcher?.Dispose();
        _watcher = null;
        if (!Directory.Exists(root)) return;
        try
        {
            var w = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536,
            };
            FileSystemEventHandler h = (_, e) => OnDiskChanged(e.FullPath);
            w.Created += h;
            w.Changed += h;
            w.Deleted += h;
            // Renames pass the new full path, so the debounced check sees the file under its
            // current name.
            w.Renamed += (_, e) => OnDiskChanged(e.FullPath);
            w.EnableRaisingEvents = true;
            _watcher = w;
        }
        catch (Exception e)
        {
            Say(L.T("Klasör izlenemiyor: {0}", e.Message));
        }
    }

    private void OnDiskChanged(string path)
    {
        // Scratch-area files, .tmp files and local-only media paths are ignored, so editor and
        // tool churn does not keep triggering checks.
        if ((_watcher != null && Engine.IsScratchPath(path, _watcher.Path))
            || path.EndsWith(".tmp", System.StringComparison.OrdinalIgnoreCase))
            return;
        if (_watcher != null && MediaProject.IsLocalOnly(_watcher.Path, path))
            return;
        // Each event cancels the previous token, so in a burst of events only the newest
        // CheckAfterDelayAsync call still holds a live token.
        _watchDebounce?.Cancel();
        var cts = _watchDebounce = new CancellationTokenSource();
        _ = CheckAfterDelayAsync(cts);
    }

    [RelayCommand]
    private async Task RevertFileAsync(ChangeItem? f)
    {
        if (f == null || Selected == null) return;
        // A file that is only opened for add has no server copy to return to, so it goes through
        // the drop confirmation instead of a plain revert.
        if (f.Opened && f.Row.Action == "add")
        {
            _dropPending = f;
            DropQuestion = L.T("{0} henüz sunucuda yok. Listeden çıkarılıp Geri Dönüşüm Kutusu'na taşınsın mı?", f.Name);
            DropArmed = true;
            return;
        }
        try
        {
            Busy = true;
            if (!f.Opened)
            {
                Say(L.T("{0}: sunucuda açılmadı; göndermek istemiyorsan Güncelle ve aç dosyayı eski haline getirir.", f.Name));
                // This return sits inside the try, so the finally block still clears Busy.
                return;
            }
            var r = await _p4.RevertFile(Selected.Setting, f.DepotPath);
            Say(r.Ok ? (f.IsNew
                ? L.T("{0} listeden çıkarıldı; dosya bilgisayarında duruyor.", f.Name)
                : L.T("{0} bırakıldı; sunucudaki kopya geri geldi.", f.Name)) : LastLine(r.Text));
            await CheckAsync();
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void CancelDrop()
    {
        DropArmed = false;
        _dropPending = null;
    }

    [RelayCommand]
    private async Task ConfirmDropAsync()
    {
        var f = _dropPending;
        DropArmed = false;
        _dropPending = null;
        if (f == null || Selected == null) return;
        var p = Selected.Setting;
        try
        {
            Busy = true;
            // The matching .meta file is looked up next to the local path DiscardNew returns. If
            // discarding it fails, that is only reported, and the main file counts as removed.
            var res = await _p4.DiscardNew(p, f.DepotPath, false);
            if (!res.Ok)
            {
                SetStatus(L.T("{0} kaldırılamadı: {1}", f.Name, res.Why ?? ""), "bad");
                return;
            }
            if (System.IO.File.Exists(res.Local + ".meta"))
            {
                var m = await _p4.DiscardNew(p, res.Local + ".meta", false);
                if (!m.Ok && m.Why != null) Say(m.Why);
            }
            Say(L.T("{0} Geri Dönüşüm Kutusu'na taşındı.", f.Name));
        }
        catch (Exception ex)
        {
            SetStatus(L.T("{0} kaldırılamadı: {1}", f.Name, ex.Message), "bad");
        }
        finally { Busy = false; }
        // This refresh runs after success or after an exception. The early return on a failed
        // discard skips it.
        await CheckAsync();
    }

    private async Task<int> CleanOldNamesAsync(
        ProjectSetting p, IEnumerable<NameCheck.Issue> renamed)
    {
        // Counts only successful discards. A failure or exception on one file is reported and the
        // loop moves on to the rest.
        var cleaned = 0;
        foreach (var file in UnrealTools.LeftAtOldNames(renamed))
        {
            try
            {
                var res = await _p4.DiscardNew(p, file, true);
                if (res.Ok) cleaned++;
                else if (res.Why != null) Say(res.Why);
            }
            catch (Exception e)
            {
                Say(System.IO.Path.GetFileName(file) + ": " + e.Message);
            }
        }
        return cleaned;
    }

    /// <summary>
    /// A description typed by the user, trimmed, takes priority; otherwise the caller's generated
    /// text is used.
    /// </summary>
    private string Desc(string fallback) =>
        !string.IsNullOrWhiteSpace(SubmitDescription) ? SubmitDescription.Trim() : fallback;

    private bool AskBeforeIncompleteSend(Func<Task> send)
    {
        // Returns false, meaning go ahead, when the user already approved an incomplete send or no
        // files are blocked. Otherwise it parks the send delegate, arms the prompt and returns
        // true, and the caller must stop.
        if (_sendIncompleteOk || BlockedCount == 0) return false;
        _sendPending = send;
        SendQuestion = L.T(
            "{0} dosya bu gönderime dahil değil (adları kurala uymuyor). Gönderim eksik olacak. Yine de gönderilsin mi?",
            BlockedCount);
        SendArmed = true;
        SetStatus(L.T("Gönderim onay bekliyor: {0} dosya adları yüzünden gönderilmeyecek.", BlockedCount), "warn");
        return true;
    }

    [RelayCommand]
    private async Task SendIncompleteAsync()
    {
        var send = _sendPending;
        SendArmed = false;
        _sendPending = null;
        if (send == null) return;
        // The flag is raised only while the parked send runs again, so its own
        // AskBeforeIncompleteSend check passes. The finally block lowers it, so the next send asks
        // again.
        _sendIncompleteOk = true;
        try { await send(); }
        finally { _sendIncompleteOk = false; }
    }

    [RelayCommand]
    private void FixNamesFirst()
    {
        SendArmed = false;
        _sendPending = null;
        NavIndex = NavNames;
        SetStatus(L.T("Gönderilmedi. Adları düzelt, sonra yeniden gönder."), "warn");
    }

    private void SentStatus(IReadOnlyList<ChangeItem> held)
    {
        // At most three waiting file names appear in the status. For example, BlockedCount 2 with
        // nothing held gives the warning that mentions only the two blocked files.
        var names = string.Join(", ", held.Take(3).Select(h => h.Name));
        if (BlockedCount > 0)
            SetStatus(held.Count == 0
                ? L.T("Gönderildi; {0} dosya adları yüzünden gönderilmedi.", BlockedCount)
                : L.T("Gönderildi; {0} dosya adları yüzünden gönderilmedi, {1} dosya bekliyor: {2}.",
                    BlockedCount, held.Count, names), "warn");
        else
            SetStatus(held.Count == 0
                ? L.T("Gönderildi.")
                : L.T("Gönderildi; {0} dosya bekliyor: {1}.", held.Count, names),
                held.Count == 0 ? "ok" : "warn");
    }

    [RelayCommand]
    private async Task SendOneAsync(ChangeItem? f)
    {
        if (f == null || Selected == null || !f.CanSend) return;
        // The lambda re-runs this command for the same file if the user later confirms the
        // incomplete send.
        if (AskBeforeIncompleteSend(() => SendOneAsync(f))) return;
        try
        {
            Busy = true;
            StartBar();
            var paths = new List<string> { f.DepotPath };
            // Pairs a file with its .meta partner in both directions: "Foo.png" pairs with
            // "Foo.png.meta", and "Foo.png.meta" pairs with "Foo.png". The partner is added only
            // if it is in MyFiles and can be sent.
            var partner = f.DepotPath.EndsWith(".meta", System.StringComparison.OrdinalIgnoreCase)
                ? f.DepotPath[..^".meta".Length] : f.DepotPath + ".meta";
            if (MyFiles.Any(m => m.DepotPath == partner && m.CanSend)) paths.Add(partner);
            var r = await _p4.SubmitFiles(Selected.Setting, Desc($"{f.Name} · {System.DateTime.Now:dd.MM HH:mm}"), paths, CancellationToken.None, new Progress<P4Service.SyncState>(BarSend));
            // Shelf tidying runs only for a successful submit and covers exactly the submitted
            // paths.
            if (r.Ok) await _p4.TidyShelf(Selected.Setting, paths);
            EndBar();
            Say(r.Ok ? L.T("{0} gönderildi.", f.Name) : Clip(r.Text));
            await CheckAsync();
            if (!r.Ok) { SetStatus(L.T("Gönderilemedi: {0}", LastLine(r.Text)), "bad"); return; }
            // Only needed when files were blocked; the empty list means no held files are
            // reported.
            if (BlockedCount > 0) SentStatus([]);
        }
        catch (Exception ex) { EndBar(); SetStatus(L.T("Gönderim takıldı: {0}", ex.Message), "bad"); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task SendNewAsync()
    {
        if (Selected == null) return;
        // Keeps new, sendable files whose depot path, compared case-insensitively, does not
        // already appear among the server copies.
        var files = MyFiles.Where(i => i.IsNew && i.CanSend
            && !ServerCopies.Any(s => string.Equals(s.DepotPath, i.DepotPath, System.StringComparison.OrdinalIgnoreCase)))
            .Select(i => i.DepotPath).ToList();
        // With nothing to send, the method returns before any prompt or progress bar appears.
        if (files.Count == 0) return;
        if (AskBeforeIncompleteSend(SendNewAsync)) return;
        try
        {
            Busy = true;
            StartBar();
            var r = await _p4.SubmitFiles(Selected.Setting, Desc(L.T("{0} yeni dosya · {1}", files.Count,
                $"{System.DateTime.Now:dd.MM HH:mm}")), files, CancellationToken.None, new Progress<P4Service.SyncState>(BarSend));
            EndBar();
            Say(r.Ok ? L.T("{0} yeni dosya gönderildi.", files.Count) : Clip(r.Text));
            if (r.Ok) await _p4.TidyShelf(Selected.Setting, files);
            await CheckAsync();
            if (!r.Ok) { SetStatus(L.T("Gönderilemedi: {0}", LastLine(r.Text)), "bad"); return; }
            if (BlockedCount > 0) SentStatus([]);
        }
        catch (Exception e) { EndBar(); SetStatus(L.T("Gönderim takıldı: {0}", e.Message), "bad"); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task TakeTheirsAsync(ChangeItem? f)
    {
        if (f == null || Selected == null) return;
        try
        {
            Busy = true;
            var r = await _p4.TakeTheirs(Selected.Setting, f.DepotPath);
            Say(!r.Ok ? LastLine(r.Text)
                : r.Backup.Length > 0 ? L.T("{0}: sunucudaki sürüm alındı; seninki yedeklendi: {1}", f.Name, r.Backup)
                : L.T("{0}: sunucudaki sürüm alındı, senin değişikliğin bırakıldı.", f.Name));
            await CheckAsync();
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task KeepMineAsync(ChangeItem? f)
    {
        if (f == null || Selected == null) return;
        try
        {
            Busy = true;
            var r = await _p4.KeepMine(Selected.Setting, f.DepotPath);
            Say(r.Ok ? L.T("{0}: senin sürümün kalacak; şimdi gönderebilirsin.", f.Name) : LastLine(r.Text));
            await CheckAsync();
        }
        finally { Busy = false; }
    }

    private void Recompute()
    {
        // Both flags are false when signed out, and when signed in exactly one of them is true.
        ShowSetup = SignedIn && NeedsSetup;
        ShowProject = SignedIn && !NeedsSetup;
        // ShowLoginNotice is computed from other properties, so it gets no change notice of its
        // own and has to be raised here.
        OnPropertyChanged(nameof(ShowLoginNotice));
    }
    public bool ShowLoginNotice => NeedPassword && !ShowSetup;

    private void StartBar(string phase = "")
    {
        // _barActive gates BarSync and BarSend. Progress<T> delivers reports asynchronously, so a
        // report can arrive after EndBar, and this flag makes those late reports ignored.
        _barActive = true;
        ProgressVisible = true;
        Progress = 0;
        ProgressText = L.T("hazırlanıyor…");
        _barPhase = phase;
        _barDone = 0;
        _barTotal = 0;
    }

    private void EndBar()
    {
        _barActive = false;
        ProgressVisible = false;
        _barPhase = "";
        _barDone = 0;
        _barTotal = 0;
    }

    [RelayCommand]
    private void StopSync()
    {
        // Does nothing unless a pull is running, because _syncCts is set only inside PullAsync.
        _syncCts?.Cancel();
    }

    private async Task<(P4Service.Result?, int)> PullAsync(ProjectSetting p)
    {
        var cts = _syncCts = new CancellationTokenSource();
        CanStopSync = true;
        StartBar("pull");
        // Starting at -1 makes the first report always count as progress. lastChange then records
        // when DoneBytes last moved, which gives the quiet-seconds value.
        long last = -1;
        var lastChange = DateTime.UtcNow;
        var prog = new Progress<P4Service.SyncState>(s =>
        {
            if (s.DoneBytes != last) { last = s.DoneBytes; lastChange = DateTime.UtcNow; }
            BarSync(s, (int)(DateTime.UtcNow - lastChange).TotalSeconds);
        });
        try { return await _p4.SyncWithProgress(p, prog, cts.Token); }
        catch (OperationCanceledException) { return (null, 0); }
        finally
        {
            EndBar();
            CanStopSync = false;
            // _syncCts is cleared before the source is disposed, so StopSync cannot cancel a
            // disposed source.
            _syncCts = null;
            cts.Dispose();
        }
    }

    private void BarSync(P4Service.SyncState s, int quietSecs)
    {
        if (!_barActive) return;
        _barDone = s.Done;
        _barTotal = s.Total;
        if (s.Total == 0) { Progress = 0; ProgressText = L.T("hazırlanıyor…"); return; }
        // Uses bytes when the total size is known and file counts otherwise. For example, 50 MB of
        // 200 MB gives 25%.
        double frac = s.TotalBytes > 0 ? (double)s.DoneBytes / s.TotalBytes : (double)s.Done / s.Total;
        Progress = frac * 100;
        var txt = L.T("{0:N0} dosya · {1} / {2} · %{3}", s.Total,
            P4Service.SizeText(s.DoneBytes), P4Service.SizeText(s.TotalBytes), (int)(frac * 100));
        if (s.Speed > 0 && s.Done < s.Total)
        {
            txt += " · " + P4Service.SpeedText(s.Speed);
            // Treats Speed as bytes per second. Under 5 seconds no estimate is shown, under 90 it
            // is shown in seconds, and otherwise in minutes rounded up, so 200 seconds shows as 4
            // minutes.
            double left = (s.TotalBytes - s.DoneBytes) / (double)s.Speed;
            if (left >= 5)
                txt += left < 90 ? L.T(" · ~{0} sn kaldı", (int)left)
                    : L.T(" · ~{0} dk kaldı", (int)Math.Ceiling(left / 60));
        }
        else if (quietSecs >= 15 && s.Done < s.Total)
            txt += L.T(" · sunucudan yanıt bekleniyor ({0}:{1:00})", quietSecs / 60, quietSecs % 60);
        ProgressText = txt;
    }

    private void BarSend(P4Service.SyncState s)
    {
        if (!_barActive) return;
        _barDone = s.Done;
        _barTotal = s.Total;
        if (s.Total == 0)
        {
            Progress = 0;
            ProgressText = L.T("hazırlanıyor…");
            return;
        }
        double frac = s.TotalBytes > 0 ? (double)s.DoneBytes / s.TotalBytes : (double)s.Done / s.Total;
        Progress = frac * 100;
        var txt = L.T("{0:N0} / {1:N0} dosya · {2} / {3} · %{4}", s.Done, s.Total,
            P4Service.SizeText(s.DoneBytes), P4Service.SizeText(s.TotalBytes), (int)(frac * 100));
        // Unlike BarSync, this checks the remaining bytes rather than files, so the estimate
        // disappears once the upload is complete.
        if (s.Speed > 0 && s.DoneBytes < s.TotalBytes)
        {
            txt += " · " + P4Service.SpeedText(s.Speed);
            double left = (s.TotalBytes - s.DoneBytes) / (double)s.Speed;
            if (left >= 5)
                txt += left < 90
                    ? L.T(" · ~{0} sn kaldı", (int)left)
                    : L.T(" · ~{0} dk kaldı", (int)Math.Ceiling(left / 60));
        }
        ProgressText = txt;
        if (s.Current.Length > 0)
            SetStatus(L.T("Gönderiliyor: {0} ({1}/{2})", s.Current, Math.Min(s.Done + 1, s.Total), s.Total), "muted");
        else if (s.TotalBytes > 0 && s.DoneBytes >= s.TotalBytes)
            SetStatus(L.T("Dosyalar yüklendi; sunucu gönderimi kaydediyor…"), "muted");
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (Selected == null || string.IsNullOrEmpty(Password)) return;
        try
        {
            Busy = true;
            var r = await _p4.Login(Selected.Setting, Password);
            // The typed password is cleared once Login returns, whether or not it was accepted.
            Password = "";
            if (r.Ok)
            {
                Say(L.T("Oturum açıldı."));
                await CheckAsync();
            }
            else if (P4Service.TrustProblem(r))
            {
                Say(r.Text);
                SetStatus(L.T("Sunucunun kimliği doğrulanamadı; Kur'a basıp yeniden dene."), "bad");
            }
            else
            {
                SetStatus(L.T("Parola kabul edilmedi: {0}", LastLine(r.Text)), "bad");
            }
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void OpenP4V()
    {
        if (Selected == null) return;
        // Checks the install first, so an exception from OpenP4V is left for real launch failures.
        if (!_p4.P4VInstalled) { SetStatus(L.T("P4V kurulu değil; önce Kur'a bas."), "warn"); return; }
        try
        {
            _p4.OpenP4V(Selected.Setting);
            Say(L.T("P4V açılıyor."));
        }
        catch (Exception e)
        {
            SetStatus(L.T("P4V açılamadı: {0}", e.Message), "bad");
        }
    }
}
