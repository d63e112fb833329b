/*
 * Handles the main window's sign-in, project list refresh, local change check, help-guide actions,
 * support tickets and self-update. Sign-in runs a device-code flow against the console and stores
 * the token in _settings. It then calls RefreshAsync, which rebuilds Projects from the console's
 * accounts and, for the selected project, runs CheckCoreAsync and the server queries.
 * CheckCoreAsync collects opened and offline files from _p4, annotates and sorts them into
 * MyFiles, and picks one status line. Busy, Status, _lastError, Selected and Log are shared by
 * these methods: Say feeds Log and AppLog, and SetStatus records failures that later become a
 * support ticket's title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Raised only after _updater.Apply reports success, so the host can close the running app.
    /// </summary>
    public event Action? ExitRequested;

    [RelayCommand]
    private async Task RunHelpActionAsync(HelpItem? item)
    {
        var action = item?.Entry.Action;
        // A help item without an action, or any click while another operation holds Busy, does
        // nothing; because of this check, item is known to be non-null below.
        if (action is null || Busy) return;
        Say(L.T("Rehber: {0} → {1}", item!.Title, item.ActionLabel));
        // Each action name maps to a command or a settings step; a name not listed here is logged
        // and then has no effect.
        switch (action)
        {
            case "trust":
                if (Selected is null) return;
                // Trust works on the selected project's settings; the recheck that follows
                // refreshes files and status whether or not the write succeeded.
                var fixTrust = await _p4.Trust(Selected.Setting, CancellationToken.None);
                Say(fixTrust.Ok ? L.T("Sunucu kimliği yenilendi.") : L.T("Kimlik yazılamadı: {0}", LastLine(fixTrust.Text)));
                await CheckAsync();
                break;
            case "login":
                // Only reveals the password field and closes the help panel; signing in happens
                // when the user submits.
                NeedPassword = true;
                HelpOpen = false;
                SetStatus(L.T("Parolanı yaz ve Oturum aç'a bas."), "warn");
                break;
            case "sync":
                await OpenAsync();
                break;
            case "revert-unchanged":
                if (Selected is null) return;
                // After unchanged files are reverted, the recheck rebuilds the change list without
                // them.
                var reverted = await _p4.RevertUnchanged(Selected.Setting, CancellationToken.None);
                Say(reverted.Ok ? L.T("Değişmemiş dosyalar bırakıldı.") : LastLine(reverted.Text));
                await CheckAsync();
                break;
            case "reinstall-tools":
                // Setting NeedsSetup sends the user back to the setup step rather than running
                // anything here.
                NeedsSetup = true;
                HelpOpen = false;
                SetStatus(L.T("Kurulumu yenilemek için Kur ve projeyi indir'e bas."), "muted");
                break;
            case "unreal-settings":
                if (Selected is null) return;
                // WriteUnrealSettings returns false when the folder has no .uproject, and the
                // message says so.
                Say(P4Service.WriteUnrealSettings(Selected.Setting)
                    ? L.T("Unreal bağlantı dosyası yazıldı; Unreal'ı yeniden aç.")
                    : L.T("Klasörde Unreal projesi (.uproject) yok."));
                break;
            case "p4v-config":
                if (Selected is null) break;
                Say(_p4.ConfigureP4V(Selected.Setting));
                break;
            case "p4v":
                OpenP4V();
                break;
            case "update":
                // Without a ready update nothing is downloaded; the log just reports that none is
                // pending.
                if (UpdateReady) await ApplyUpdateAsync();
                else Say(L.T("Bekleyen güncelleme yok."));
                break;
            case "send":
                HelpOpen = false;
                await SendAsync();
                break;
            case "console":
                // TrimEnd stops a trailing slash in ConsoleUrl from doubling before "/#/connect".
                Process.Start(new ProcessStartInfo(_settings.ConsoleUrl.TrimEnd('/') + "/#/connect") { UseShellExecute = true });
                break;
            case "ticket":
                await OpenTicketAsync();
                break;
            case "audit":
                HelpOpen = false;
                await AuditAsync();
                break;
        }
    }

    [RelayCommand]
    private async Task OpenTicketAsync()
    {
        if (Selected is null)
        {
            SetStatus(L.T("Önce bir proje seç."), "warn");
            return;
        }
        // Kullanıcı soru yazmadıysa başlık olarak ekrandaki son hata kullanılır.
        try {
            Busy = true;
            var s = Selected.Setting;
            // Title priority is the typed help query, then the last "bad" status, then generic
            // text; for example, a 300-character error becomes its first 120 characters.
            var title = HelpQuery.Trim().Length > 0 ? HelpQuery.Trim() : _lastError.Length > 0 ? _lastError : L.T("Masaüstü uygulamasından destek");
            if (title.Length > 120) title = title[..120];
            // The body lists the question, app version, machine and OS, connection fields, folder,
            // current status and last error. It ends with recent activity: AppLog's last 80 lines,
            // or, if that tail is empty, the newest 30 Log entries, since Log keeps the newest
            // first.
            var desc = string.Join("\n", new[]
            {
                L.T("Soru: {0}", HelpQuery.Trim().Length > 0 ? HelpQuery.Trim() : "-"),
                "",
                L.T("Uygulama: PVersion {0} · {1}", Updater.CurrentText, Environment.MachineName) + " · " + Environment.OSVersion,
                L.T("Proje: {0}", $"{s.Name} · {s.Port} · {s.User} · {s.Workspace}"),
                L.T("Klasör: {0}", s.LocalRoot),
                L.T("Durum: {0}", Status),
                L.T("Son hata: {0}", _lastError.Length > 0 ? _lastError : "-"),
                "",
                L.T("Son olanlar:"),
                AppLog.Tail(80).Length > 0 ? AppLog.Tail(80) : string.Join("\n", Log.Take(30)),
            });
            // The returned ticket number is logged and shown in HelpNote; HelpNoMatch is cleared
            // so the help panel shows the note rather than a no-match state.
            var number = await _console.CreateTicket(Selected.OrgId, s.ProjectId, title, desc, CancellationToken.None);
            Say(L.T("Destek talebi açıldı: {0}. Yanıt e-postana ve konsoldaki Destek sayfasına gelir.", number));
            HelpNote = L.T("Destek talebi açıldı: {0}.", number);
            HelpNoMatch = false;
        }
        catch (Exception e) { SetStatus(L.T("Destek talebi açılamadı: {0}", e.Message), "bad"); }
        finally { Busy = false; }
    }

    // Güncelleme denetimini öne alır: bekleyen güncelleme varsa ya da son
    // denemenin üzerinden yeterince zaman geçmediyse hiçbir şey yapmaz.
    public void CheckUpdatesSoon()
    {
        if (UpdateReady || DateTimeOffset.Now - _lastUpdateCheck < UpdateNotBefore) return;
        // Releasing only when the count is zero keeps at most one pending wake, so repeated calls
        // do not pile up releases.
        if (_updateWake.CurrentCount == 0) _updateWake.Release();
    }

    private async Task MoveOffPortAsync()
    {
        // A null address means no change; otherwise the new address is saved to settings and
        // mirrored into the bound ConsoleUrl property.
        var address = await ConsoleClient.PortlessAddress(_settings.ConsoleUrl, null, CancellationToken.None);
        if (address is null) return;
        AppLog.Write($"Konsol adresi güncellendi: {_settings.ConsoleUrl} → {address}");
        _settings.ConsoleUrl = address;
        _settings.Save();
        ConsoleUrl = address;
    }

    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        // Guards against a second run and against starting while another operation holds Busy.
        if (!UpdateReady || Busy) return;
        try
        {
            Busy = true;
            Say(L.T("Güncelleme başlatıldı."));
            Notifier.Clear();
            // Ancak yeni tamamen inince kapanır; kesintide eski açık kalır.
            if (await _updater.Apply(new Progress<string>(Say), CancellationToken.None))
                ExitRequested?.Invoke();
            else
            {
                // When Apply returns false, the update is treated as finished and the app keeps
                // running: the pending flag and text are cleared and the status reports the tools
                // as current.
                UpdateReady = false;
                UpdateText = "";
                SetStatus(L.T("Araçlar güncel."), "ok");
            }
        }
        catch (Exception e) { SetStatus(L.T("Güncelleme yapılamadı: {0}", e.Message), "bad"); }
        finally { Busy = false; }
    }

    private void Say(string line)
    {
        // Entries are inserted at index 0 with an HH:mm prefix, and the list is capped at 200 by
        // dropping the oldest from the end; AppLog still receives every line.
        Log.Insert(0, $"{DateTime.Now:HH:mm}  {line}");
        while (Log.Count > 200) Log.RemoveAt(Log.Count - 1);
        AppLog.Write(line);
    }

    /// <summary>
    /// Lets outside callers log through the same path as Say.
    /// </summary>
    public void Note(string line) => Say(line);

    private void SetStatus(string text, string tone)
    {
        Status = text;
        StatusTone = tone;
        // Only the "bad" tone records _lastError, and later success does not clear it, so a ticket
        // can still cite an earlier failure.
        if (tone == "bad") _lastError = text;
    }

    // Bağlı durumda durum satırı sunucudaki yeni değişiklikleri de söyler.
    private void SetConnectedStatus()
    {
        // When Behind is set, the tone is "warn" and the count of new server changes is shown;
        // otherwise the tone is "ok".
        SetStatus(Behind
            ? L.T("Sunucuda {0} yeni değişiklik var; Güncelle ve aç ile al.", BehindCount)
            : L.T("Bağlı · gönderilmemiş iş yok."), Behind ? "warn" : "ok");
        // Keeps the exact connected text in _connectedLine after Status is set.
        _connectedLine = Status;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        try
        {
            Busy = true;
            _settings.ConsoleUrl = ConsoleUrl.Trim();
            // The old token is dropped before the device flow starts, so it is not kept in
            // _settings while a new one is obtained.
            _settings.ApiToken = null;
            var start = await _console.StartDevice();
            // An 8-character code is shown split in half, for example "ABCD1234" becomes
            // "ABCD-1234"; codes of other lengths are shown unchanged.
            DeviceCode = start.UserCode.Length == 8 ? $"{start.UserCode[..4]}-{start.UserCode[4..]}" : start.UserCode;
            SetStatus(L.T("Tarayıcıda açılan sayfada kodu onayla."), "muted");
            Process.Start(new ProcessStartInfo(start.Url) { UseShellExecute = true });

            // The wait lasts at least 60 seconds: ExpiresIn 30 gives 60 s, and 600 gives 600 s.
            // Polling happens every 2 s, starting after the first delay.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(60, start.ExpiresIn));
            string? token = null;
            while (token is null && DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);
                token = await _console.PollDevice(start.Code);
            }
            if (token is null)
            {
                SetStatus(L.T("Onay gelmedi; yeniden dene."), "warn");
                DeviceCode = "";
                return;
            }
            // The token is set before GetMe but written to disk only with the e-mail; if GetMe
            // throws, the token stays in memory unsaved.
            _settings.ApiToken = token;
            var me = await _console.GetMe();
            DeviceCode = "";
            _settings.UserEmail = me.User.Email;
            _settings.Save();
            _myUserId = me.User.Id;
            SignedIn = true;
            UserLabel = string.IsNullOrEmpty(me.User.Name) ? me.User.Email : $"{me.User.Name} · {me.User.Email}";
            Say(L.T("Giriş yapıldı: {0}", me.User.Email));
            // Projects are loaded first, then the language, then the guide; a guide failure is
            // only logged, so sign-in still counts as done.
            await RefreshAsync();
            await SyncLanguageAsync();
            // PollAsync fetched no guide while signed out and waits hours for its next pass.
            try { await _guide.Refresh(CancellationToken.None); } catch (Exception e) { AppLog.Write("rehber alınamadı: " + e.Message); }
        }
        catch (Exception e) { SetStatus(L.T("Giriş olmadı: {0}", e.Message), "bad"); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            Busy = true;
            SetStatus(L.T("Konsoldan projeler alınıyor…"), "muted");
            var list = await _console.MyAccounts();
            RememberBilling(list);
            // The current project id and LocalRoot are captured before the list changes so both
            // can be restored afterwards.
            var keep = Selected?.Setting.ProjectId;
            var root = LocalRoot;
            // ItemFrom also writes each setting into _settings.Projects, which is why settings are
            // saved after the merge.
            var fresh = list.Accounts.SelectMany(a => a.Workspaces.Select(w => ItemFrom(a, w))).ToList();
            // Yeni listeyi Clear+sırayla eklemek sıradakileri silinip yeniden
            // oluşturdu; Behind yüzünden yapılan her yeniden çizim böyle bir
            // geçiş. Yalnızca ekle/çıkar olunca liste aynı kalır.
            foreach (var gone in Projects.Where(x => !fresh.Contains(x)).ToList()) Projects.Remove(gone);
            // Contains relies on ProjectItem's own equality when deciding whether an item is
            // already present.
            foreach (var item in fresh)
                if (!Projects.Contains(item)) Projects.Add(item);
            _settings.Save();
            // If the kept project is gone, the first project is selected; an empty list leaves
            // Selected null.
            Selected = Projects.FirstOrDefault(x => x.Setting.ProjectId == keep) ?? Projects.FirstOrDefault();
            // The saved folder is restored only when the same project was selected again.
            if (Selected?.Setting.ProjectId == keep) LocalRoot = root;
            if (Selected is null)
            {
                SetStatus(L.T("Erişebildiğin bir proje yok; konsoldan davet bekleniyor."), "muted");
            }
            else
            {
                await CheckAsync();
                // Kurulum eksikken sunucu durumu sorulmaz; yoksa "sunucuda yeni
                // sürüm var" temelsiz görünürdü.
                if (!NeedsSetup)
                {
                    await RefreshServerAsync();
                    await LoadShelvesAsync();
                }
                // Started with false and not awaited.
                CheckTeamEngineAsync(false);
            }
        }
        catch (Exception e)
        {
            // The return skips LoadMeAsync and the plugin update; finally still clears Busy first.
            SetStatus(L.T("Konsola ulaşılamadı: {0}", e.Message), "bad");
            return;
        }
        finally { Busy = false; }
        // Runs after Busy is cleared, so these steps do not block other commands.
        await LoadMeAsync();
        if (Selected is not null && !NeedsSetup) await UpdatePluginIfNewerAsync(false);
    }

    private ProjectItem ItemFrom(ConsoleClient.P4Account a, ConsoleClient.P4Workspace w)
    {
        // Reusing the stored setting keeps choices made on this machine, such as LocalRoot, while
        // the server fields below are overwritten on every refresh.
        _settings.Projects.TryGetValue(w.ProjectId, out var keep);
        var s = keep ?? new ProjectSetting { ProjectId = w.ProjectId };
        s.Name = w.Project;
        s.Port = a.P4Port;
        s.User = a.User;
        s.Depot = w.Depot;
        // The machine tag makes the workspace name unique per computer: "ws" with tag "PC1"
        // becomes "ws-PC1".
        s.Workspace = Os.MachineTag.Length > 0 ? $"{w.Workspace}-{Os.MachineTag}" : w.Workspace;
        s.Fingerprint = a.Fingerprint;
        s.CaSigned = a.CaSigned;
        // Yerel kök kararı istemcinin. Eski sürümlerin Windows yolu Unix'te
        // sessizce kalmasın.
        if (string.IsNullOrEmpty(s.LocalRoot)) s.LocalRoot = w.LocalRoot;
        // The replacement folder is Home/PVersion/<project name without invalid file-name
        // characters>; on Unix "Art/Game" becomes "ArtGame".
        if (!OperatingSystem.IsWindows() && Os.LooksWindows(s.LocalRoot))
            s.LocalRoot = System.IO.Path.Combine(Os.Home, "PVersion", string.Concat(w.Project.Split(System.IO.Path.GetInvalidFileNameChars())));
        _settings.Projects[w.ProjectId] = s;
        return new ProjectItem(s, a.Exists, a.Running) { OrgId = a.OrgId };
    }

    /// <summary>
    /// Failures are only logged, so the user label and operator flag keep their previous values.
    /// </summary>
    private async Task LoadMeAsync()
    {
        try
        {
            var me = await _console.GetMe();
            UserLabel = string.IsNullOrEmpty(me.User.Name) ? me.User.Email : $"{me.User.Name} · {me.User.Email}";
            IsOperator = me.Operator;
            _myUserId = me.User.Id;
        }
        catch (Exception e) { AppLog.Write("hesap bilgisi alınamadı: " + e.Message); }
    }

    [RelayCommand]
    private Task CheckAsync() => CheckCoreAsync(true);

    // reconcile:false, sakin bir arka plan denetiminin dosyaları adsız
    // eklememesi ve uyarıyı yeniden üretmemesi için.
    private async Task CheckCoreAsync(bool reconcile)
    {
        // _checking stops overlapping checks. It is cleared in finally, so every exit path resets
        // it, early returns included.
        // A check asked for while another runs waits for it rather than being dropped.
        await WaitForCheckAsync();
        if (Selected is null || _checking) return;
        _pickUnchecked = false;
        var s = Selected.Setting;
        // A missing p4 tool stops the check before _checking is set; the message depends on
        // whether P4V is present.
        if (!_p4.Installed)
        {
            SetStatus(_p4.P4VInstalled ? L.T("Kurulum gerekiyor: p4 aracı henüz yok.") : L.T("Kurulum gerekiyor: P4V bu bilgisayarda yok; Kur'a bas."), "warn");
            return;
        }
        try
        {
            _checking = true;
            // Önkoşul kimlik ve token; sessiz denetimde sorulmaz.
            if (!await SessionOpenAsync(s)) return;
            NeedPassword = false;
            if (NeedsSetup)
            {
                SetStatus(L.T("Bu bilgisayarda kurulum gerekiyor: proje klasörünü seçip Kur'a bas."), "warn");
                return;
            }
            // Çalışma alanı bu bilgisayara farklı yere bakıyorsa dosyalar
            // başka klasörde duruyordur: dokunmak o yeri bozar, burada işlem
            // yoktur.
            var roots = await _p4.WorkspaceRoots(s, CancellationToken.None);
            // A null roots result skips this test. A mismatch records the project in
            // _rootElsewhere and forces setup without touching the files.
            if (roots is not null && !roots.Any(r => P4Service.SamePath(r, s.LocalRoot)))
            {
                AppLog.Write($"çalışma alanı {s.Workspace} bu bilgisayarın klasörünü göstermiyor ({string.Join(", ", roots)} / {s.LocalRoot}); denetlenmedi");
                _rootElsewhere = s.ProjectId;
                NeedsSetup = true;
                SetStatus(L.T("Bu bilgisayarda kurulum gerekiyor: proje klasörünü seçip Kur'a bas."), "warn");
                return;
            }
            SetStatus(L.T("Dosyalar inceleniyor…"), "muted");
            if (reconcile)
                SetServerCopies((await _p4.ReconcileNow(s, CancellationToken.None)).ServerToo);
            // Each clean-up step below has its own empty catch, so one failing step does not stop
            // the rest of the check.
            try { await _p4.OpenPluginBinaries(s, CancellationToken.None); } catch { }
            // Adı kurala uymayan yeni dosyalar gönderilemiyor: dosya klasörde
            // kalır, gönderilecekler listesinden çıkarılır.
            try
            {
                var blocked = await _p4.DropBlockedAdds(s, CancellationToken.None);
                if (blocked.Count > 0) Say(L.T("Adı kurala uymayan {0} yeni dosya gönderilecekler listesinden çıkarıldı; dosyalar diskte duruyor. Adları düzeltilince gönderilebilir.", blocked.Count));
            }
            catch { }
            // Unreal kişisel (Content/Developers) dosyaları sunucuya gitmiyor;
            // dosya diskte kalır.
            try
            {
                var onlyMine = await _p4.DropPersonalAdds(s, CancellationToken.None);
                if (onlyMine > 0) Say(L.T("Unreal'ın kişisel klasöründeki (Content/Developers) {0} dosya gönderilecekler listesinden çıkarıldı; bu klasör sunucuya gitmez, dosyalar diskte duruyor.", onlyMine));
            }
            catch { }
            if (UnrealPlugin.IsTestInstall(s.LocalRoot))
                try { await _p4.DropTestPlugin(s, CancellationToken.None); } catch { }
            try
            {
                var vanished = await _p4.DropMissingAdds(s, CancellationToken.None);
                if (vanished > 0) Say(L.T("Diskte artık olmayan {0} yeni dosya listeden çıkarıldı (adı değişmiş ya da silinmiş).", vanished));
            }
            catch { }
            try
            {
                var drained = await _p4.TidyEmptyChanges(s, CancellationToken.None);
                if (drained > 0) Say(L.T("Unreal'ın bıraktığı {0} boş liste temizlendi.", drained));
            }
            catch { }
            // Offline rows are files changed on disk; they are filtered next before being merged
            // with opened files.
            var offline = await _p4.OfflineDetailed(s, CancellationToken.None);
            // Başka kökün altında kalanlar sunucuya gitmez: gönderim sırasında
            // söylenmek üzere ayrı tutulur.
            var underOtherRoot = offline.Where(r => r.UnderOtherRoot).ToList();
            offline = offline.Except(underOtherRoot).ToList();
            // New files with refused names stay out of the list as reconcile left them out: they are listed as blocked.
            offline.RemoveAll(r => P4Service.IsBlockedAdd(r.Action, r.DepotPath));
            // _offlineBlocked keeps the relative paths of non-delete rows under another root, for
            // reporting at send time.
            _offlineBlocked = underOtherRoot.Where(r => !r.IsDelete).Select(r => RelOf(s, r.DepotPath)).ToList();
            var opened = await _p4.MyOpened(s, CancellationToken.None);
            // Opened rows come first, and an offline row is added only if no opened row has the
            // same depot path, so each file appears once.
            var rows = opened.Concat(offline.Where(r => !opened.Any(o => o.DepotPath == r.DepotPath))).ToList();
            var facts = await _p4.Facts(s, rows.Select(r => r.DepotPath), CancellationToken.None);
            var items = rows.Select(r => new ChangeItem(r) { Local = Path.Combine(s.LocalRoot, RelOf(s, r.DepotPath)) }).ToList();
            // anyNew is true when some new item has no facts or is not yet on the server.
            var anyNew = items.Any(i => i.IsNew && (!facts.TryGetValue(i.DepotPath, out var nf) || !nf.OnServer));
            foreach (var item in items)
            {
                facts.TryGetValue(item.DepotPath, out var f);
                item.BadName = !item.IsDelete && !P4Service.GoodName(item.DepotPath);
                if (item.Row.Change.StartsWith("locked:"))
                    item.LockedBy = item.Row.Change.Length > 7 ? item.Row.Change[7..] : L.T("başkası");
                if (f is not null)
                {
                    // OtherOpen is cut at '@': "user1@ws" gives "user1"; with no '@', IndexOf
                    // returns -1, Math.Max makes it 0, and the empty result shows no lock.
                    var other = f.OtherOpen.Length > 0 ? f.OtherOpen[..Math.Max(f.OtherOpen.IndexOf('@'), 0)] : "";
                    if (other.Length > 0 && (!item.Opened || item.IsDelete))
                    {
                        if (item.LockedBy.Length == 0) item.LockedBy = other;
                    }
                    // A conflict means an edited file whose server head moved past the local copy,
                    // for example have 3 and head 5, unless the head deleted it.
                    if (item.Opened && !item.IsNew && f.HeadRev > f.HaveRev && f.HeadAction != "delete")
                        item.Conflict = true;
                    // An add for a file already on the server but never synced here (have revision
                    // 0) is flagged as also existing on the server.
                    if (item.Row.Action == "add" && f.OnServer && f.HaveRev == 0)
                        item.OnServerToo = true;
                }
                // While any truly new file is pending, other edits are marked to wait for the new
                // files to go first.
                if (anyNew && !item.IsNew && !item.IsDelete)
                    item.NeedsNewFirst = true;
            }
            // Yeni Unreal paketleri diskte okunur: yönlendirici olanlar işaretlenir.
            var newPackages = items.Where(i => i.IsNew && i.DepotPath.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase))
                .Select(i => (Item: i, Local: Path.Combine(s.LocalRoot, RelOf(s, i.DepotPath)))).ToList();
            // IsRedirector reads files from disk, so the scan runs off the UI thread and only the
            // flags are set back here.
            foreach (var rb in await Task.Run(() => newPackages.Where(p => UnrealTools.IsRedirector(p.Local)).Select(p => p.Item).ToList()))
                rb.Redirector = true;
            MyFiles.Clear();
            // Sort order is: needs new first, bad name, redirector, conflict, staged, locked by
            // someone, then the rest, each group by file name.
            foreach (var c in items
                .OrderBy(c => c.NeedsNewFirst ? 0 : c.BadName ? 1 : c.Redirector ? 2 : c.Conflict ? 3 : c.Staged ? 4 : c.LockedBy.Length > 0 ? 5 : 6)
                .ThenBy(c => Path.GetFileName(c.DepotPath)))
            {
                MyFiles.Add(c);
            }
            // OfflineCount counts every listed file, opened ones included.
            OfflineCount = MyFiles.Count;
            NewCount = items.Count(i => i.IsNew);
            NewHeader = NewCount > 0 ? L.T("Yenileri gönder ({0})", NewCount) : "";
            MyFilesHeader = OfflineCount > 0 ? L.T("Değişikliklerim ({0})", OfflineCount) : L.T("Değişikliklerim");
            _countsFor = s.ProjectId;
            await ScanNamesAsync();
            // Only one status is shown, chosen by priority: pending files, then blocked names,
            // then differing server copies, then the connected line.
            if (OfflineCount > 0)
                SetStatus(L.T("Sunucuya gönderilmemiş {0} dosya var.", OfflineCount), "warn");
            else if (BlockedCount > 0)
                SetStatus(L.T("{0} dosya adları yüzünden sunucuya gönderilmiyor.", BlockedCount), "warn");
            else if (ServerCopyCount > 0)
                SetStatus(L.T("{0} dosya sunucuda da var ve bilgisayarındaki kopya farklı; Değişikliklerim'den birini seç.", ServerCopyCount), "warn");
            else
                SetConnectedStatus();
            MediaProject.EnsureOriginals(s.LocalRoot);
            StartWatcher(s.LocalRoot);
            await MaybeTidyShelfAsync();
            // Each workspace is adjusted at most once per session; a project that matches neither
            // engine case is not recorded, so it is checked again next time.
            if (!_writableChecked.Contains(s.Workspace))
            {
                if (Engine.SavesWithoutCheckout(s.LocalRoot))
                {
                    _writableChecked.Add(s.Workspace);
                    var made = await _p4.MakeWritable(s, CancellationToken.None);
                    if (made.Length > 0) Say(made);
                }
                else if (Engine.Detect(s.LocalRoot) == EngineKind.Unreal)
                {
                    _writableChecked.Add(s.Workspace);
                    await _p4.UseCheckouts(s, CancellationToken.None);
                }
            }
        }
        finally { _checking = false; }
    }
}
