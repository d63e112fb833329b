using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Every teammate other than me, each with the newest Unreal version they reported.</summary>
    private static List<(string Who, Services.UnrealVersion.Version Ver)> Teammates(IEnumerable<ConsoleClient.MemberEngine>? engines,
        string me) =>
        (engines ?? Enumerable.Empty<ConsoleClient.MemberEngine>())
        .OfType<ConsoleClient.MemberEngine>()
        .Where(e => !string.Equals(e.User ?? "", me ?? "", StringComparison.OrdinalIgnoreCase))
        .Select(e => (Who: string.IsNullOrEmpty(e.Name) ? string.IsNullOrEmpty(e.Email) ? e.User ?? "" : e.Email : e.Name,
                      Ver: Services.UnrealVersion.Parse(e.EngineVersion)))
        .Where(x => x.Ver != null && x.Who.Length > 0)
        .GroupBy(x => x.Who)
        .Select(g => (Who: g.Key, Ver: g.Max(x => x.Ver)!))
        .ToList();

    /// <summary>The first few names, then "+n kişi" for the rest: enough to know whom, short enough to read aloud.</summary>
    internal static string Few(IReadOnlyList<string> names, int show = 3) =>
        string.Join(", ", names.Take(show)) + (names.Count > show ? " " + L.T("+{0} kişi", names.Count - show) : "");

    /// <summary>One comparison per project; force it when the view asks again (background refresh, the developer's own refresh, moving between the two views).</summary>
    private async Task CheckTeamEngineAsync(bool force)
    {
        if (!VersionChecks) return;
        ProjectSetting? setting = null;
        try
        {
            setting = Selected?.Setting;
            // Only one comparison per project runs at a time; a second call for the same project
            // returns at once, and the finally clears the marker only if it still names this
            // project.
            if (setting is null || _engineCheckingFor == setting.ProjectId) return;
            _engineCheckingFor = setting.ProjectId;
            await DetectEngineAsync(setting);
            // Detecting the engine awaits, so the developer may have picked another project
            // meanwhile; a result for the old one must not write the note of the new one.
            if (!ReferenceEquals(Selected?.Setting, setting)) return;
            if (_localEngine is null) { TeamEngineNote = ""; return; }  // no local engine found: better silent than noisy

            _teamEngines.TryGetValue(setting.ProjectId, out var cached);
            // The cached pair is (time asked, list). A default entry has a null list, so a project
            // never asked is always fetched; otherwise only force or an entry older than
            // TeamEnginesEvery asks again.
            if (force || cached.Engine is null || DateTime.UtcNow - cached.At > TeamEnginesEvery)
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    // The time is taken before the call, so a slow answer does not make the entry
                    // look fresher than the data.
                    var at = DateTime.UtcNow;
                    var fresh = await _console.ProjectEngines(setting.ProjectId, cts.Token);
                    // A null answer is stored as an empty list, so the entry counts as fetched and
                    // the next call waits out the interval.
                    cached = (at, fresh ?? new ConsoleClient.EngineList());
                }
                catch (Exception e)
                {
                    AppLog.Write("ekibin Unreal sürümleri alınamadı: " + e.Message);
                    // An earlier list is kept when there was one, so a passing failure does not
                    // wipe a warning that was already known.
                    cached = (DateTime.UtcNow, cached.Engine ?? new ConsoleClient.EngineList());  // a failure is remembered too, so the console is not asked again at once
                }
                _teamEngines[setting.ProjectId] = cached;
            }
            if (!ReferenceEquals(Selected?.Setting, setting)) return;         // the developer changed project while we were asking

            EvaluateTeamEngines(cached.Engine, setting.User, setting.ProjectId);
        }
        catch (Exception e) { AppLog.Write("Unreal sürüm karşılaştırması yapılamadı: " + e); }
        finally { if (setting != null && _engineCheckingFor == setting.ProjectId) _engineCheckingFor = null; }
    }

    /// <summary>Test seam for the comparison path.</summary>
    internal Task CheckTeamEngineForTest(bool force) => CheckTeamEngineAsync(force);

    /// <summary>
    /// Compare each teammate's Unreal with my local one: when someone is on a newer version, a warning note names
    /// who uses it. "later" hides it for this session and this exact version pair.
    /// </summary>
    internal void EvaluateTeamEngines(ConsoleClient.EngineList? list, string me, string projectId)
    {
        try
        {
            // The note is cleared first, so every early return below leaves nothing stale on
            // screen.
            TeamEngineNote = "";
            if (!VersionChecks) return;                // version checks are off
            var local = _localEngine;
            if (local is null) return;                 // no local engine: stay silent
            var team = Teammates(list?.Engines, me);
            // Max of an empty sequence of a reference type is null, so with no teammates nothing
            // is compared.
            var newest = team.Select(t => t.Ver).Max();
            if (newest is null || !newest.NewerThan(local)) { _engineSaid = ""; return; }  // everyone is equal or behind: nothing to say, and the next mismatch is new
            // The key holds the project and both versions, e.g. "p1|5.4|5.3". A snooze stops
            // matching once either side moves.
            _engineNoteKey = $"{projectId}|{newest.Short}|{local.Short}";
            if (_engineSnoozed.Contains(_engineNoteKey)) return;   // asked for silence for this exact pair on this machine
            // Everyone on exactly the newest version is named, not only the first found, sorted so
            // the text stays stable between refreshes and is not read out again.
            var who = team.Where(t => t.Ver.CompareTo(newest) == 0)
                .Select(t => t.Who).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
            TeamEngineNote = L.T("Ekibinde {0} Unreal {1} kullanıyor; sende {2} var. Sürümler farklıyken bazı varlıklar açılmayabilir. Ekipçe aynı Unreal sürümünü kullanın.",
                                 Few(who), newest.Short, local.Text);
            if (TeamEngineNote != _engineSaid) Say(TeamEngineNote);  // read it once, when it appears or its text changes
            _engineSaid = TeamEngineNote;
        }
        catch (Exception e) { AppLog.Write("Unreal sürüm karşılaştırması gösterilemedi: " + e); }
    }

    [RelayCommand] private void SnoozeTeamEngine()
    {
        // The key is empty until a mismatch has been shown once, and an empty key is never added
        // to the snoozed set.
        if (_engineNoteKey.Length > 0) _engineSnoozed.Add(_engineNoteKey);
        TeamEngineNote = "";
    }

    /// <summary>Empties the submit list and gathers it again from the folder; the files themselves are not touched.</summary>
    [RelayCommand] private async Task ResetListAsync()
    {
        if (Selected is null) return;
        try { Busy = true; SetStatus(L.T("Liste baştan kuruluyor…"), "muted");
              var r = await _p4.ResetList(Selected.Setting);
              // A failed reset returns before the refresh, so the list keeps its last state.
              if (!r.Ok) { SetStatus(L.T("Liste temizlenemedi: {0}", LastLine(r.Text)), "bad"); return; }
              Say(L.T("Gönderim listesi boşaltıldı ve klasörden yeniden toplandı; dosyalarına dokunulmadı.")); }
        catch (Exception e) { SetStatus(L.T("Liste temizlenemedi: {0}", e.Message), "bad"); return; }
        finally { Busy = false; }
        // The refresh runs after Busy is cleared, so it is not blocked or hidden by this command's
        // own busy state.
        await CheckAsync();
    }

    [RelayCommand] private async Task ShelveAsync() => await ShelveCoreAsync(false);

    /// <summary>Parks the open files on the server. Quiet mode (the periodic safety net) leaves Busy and the status line alone.</summary>
    private async Task ShelveCoreAsync(bool quiet)
    {
        if (Selected is null) return;
        var p = Selected.Setting;
        // Only opened files are parked, so new, untouched rows never reach the server.
        var paths = MyFiles.Where(i => i.Opened).Select(i => i.DepotPath).ToList();
        if (paths.Count == 0) { if (!quiet) SetStatus(L.T("Rafa kaldırılacak açık değişiklik yok."), "muted"); return; }
        try
        {
            if (!quiet) { Busy = true; SetStatus(L.T("Rafa kaldırılıyor…"), "muted"); }
            var r = await _p4.Shelve(p, paths);
            if (r.Ok)
            {
                // LastShelve is saved before the summary is built, and MaybeAutoShelveAsync counts
                // its hour from it; a failed shelve leaves it unchanged, so the next auto attempt
                // is not held off.
                p.LastShelve = DateTimeOffset.Now; _settings.Save();
                ShelfText = L.T("Rafta: {0} dosya · {1}", paths.Count, $"{p.LastShelve:dd.MM HH:mm}");
                Say(quiet ? L.T("Otomatik raf: {0} dosya sunucuda saklandı.", paths.Count)
                          : L.T("{0} dosya rafa kaldırıldı; gönderilmedi, ama bilgisayar bozulsa da sunucuda duruyor.", paths.Count));
                if (!quiet) SetStatus(L.T("Rafa kaldırıldı."), "ok");
            }
            else if (!quiet) SetStatus(L.T("Rafa kaldırılamadı: {0}", LastLine(r.Text)), "bad");
            else Say(L.T("Otomatik raf yapılamadı: {0}", LastLine(r.Text)));
        }
        catch (Exception e) { if (!quiet) SetStatus(L.T("Rafa kaldırılamadı: {0}", e.Message), "bad"); else Say(L.T("Otomatik raf yapılamadı: {0}", e.Message)); }
        finally { if (!quiet) Busy = false; }
    }

    /// <summary>This workspace's shelf comes first; the rest wait behind a reveal because a stranger's half-finished work is not a default decision.</summary>
    private async Task LoadShelvesAsync()
    {
        if (Selected is null) return;
        var p = Selected.Setting;
        try
        {
            var rows = await _p4.MyShelves(p);
            // Only the first shelf of this workspace is shown.
            var mine = rows.FirstOrDefault(s => s.Workspace == p.Workspace);
            ShelfText = mine is null ? "" : L.T("Rafta: {0} dosya · {1}", mine.Files, mine.When);
            OtherShelves.Clear();
            // Shelves of other workspaces with no files are left out, since there is nothing to
            // take.
            foreach (var s in rows.Where(s => s.Workspace != p.Workspace && s.Files > 0)) OtherShelves.Add(s);
            HasOtherShelves = OtherShelves.Count > 0;
        }
        catch { /* the shelf line is optional: a failure leaves it as it was */ }
    }

    [RelayCommand] private async Task UnshelveAsync(P4Service.ShelfRow? s)
    {
        if (s is null || Selected is null) return;
        // Unreal holding files open would clash with files being rewritten underneath it, so the
        // unshelve is refused until it is closed.
        if (P4Service.UnrealOpenOn(Selected.Setting)) { SetStatus(L.T("{0} açık; raftan almak için önce kapat.", EngineName), "warn"); return; }
        try { Busy = true;
              var r = await _p4.Unshelve(Selected.Setting, s.Change);
              Say(r.Ok ? L.T("{0} rafındaki {1} dosya bu bilgisayara alındı.", s.Machine, s.Files) : Clip(r.Text));
              if (!r.Ok) SetStatus(L.T("Raftan alınamadı: {0}", LastLine(r.Text)), "bad");
              // The refresh runs on failure too, because a partial unshelve may still have changed
              // files.
              await CheckAsync();            // its list is where the files appeared
              await LoadShelvesAsync();      // and a shelf of the same changelist is spent now
        }
        catch (Exception e) { SetStatus(L.T("Raftan alınamadı: {0}", e.Message), "bad"); return; }
        finally { Busy = false; }
    }

    /// <summary>At most once an hour, and only while something is open.</summary>
    private async Task MaybeAutoShelveAsync()
    {
        // Busy is checked so a periodic shelve never overlaps a command the developer started.
        if (!_settings.AutoShelve || Selected is null || Busy) return;
        var p = Selected.Setting;
        if (!MyFiles.Any(i => i.Opened)) return;
        // With no earlier shelve recorded, the hour rule does not apply and the shelve goes ahead.
        if (p.LastShelve is { } at && DateTimeOffset.Now - at < TimeSpan.FromHours(1)) return;
        await ShelveCoreAsync(true);
    }

    /// <summary>Clears a stale shelf quietly, at most once every ten minutes per project and workspace.</summary>
    private async Task MaybeTidyShelfAsync()
    {
        if (Selected is null || NeedPassword) return;     // without a password the server cannot be asked
        var p = Selected.Setting;
        var key = p.ProjectId + "|" + p.Workspace;
        if (_shelfTidied.TryGetValue(key, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(10)) return;
        // The time is stored before the call, so a failing tidy is also held back for ten minutes
        // rather than retried on every tick.
        _shelfTidied[key] = DateTime.UtcNow;
        try { await _p4.TidyStaleShelf(p); } catch (Exception e) { AppLog.Write("raf temizliği: " + e.Message); }
    }

    /// <summary>Row menu: opens on the item under the cursor (command translation passes it as the parameter).</summary>
    [RelayCommand] private async Task ShowHistoryAsync(object? row)
    {
        var path = row switch { ChangeItem c => c.DepotPath, P4Service.FileRow f => f.DepotPath, string s => s, _ => null };
        if (path is null || Selected is null) return;
        HistoryPath = path;
        // When a path has no slash, LastIndexOf gives -1 and the slice starts at 0, so the whole
        // string becomes the title.
        HistoryTitle = path[(path.LastIndexOf('/') + 1)..];
        HistoryRows.Clear();
        HistoryOpen = true;
        // The sheet opens empty before the server answers; on failure it stays open and empty, and
        // the error is read out.
        try { foreach (var r in await _p4.History(Selected.Setting, path)) HistoryRows.Add(r); }
        catch (Exception e) { Say(L.T("Geçmiş alınamadı: {0}", e.Message)); }
    }

    /// <summary>Brings the chosen revision back into the open changes; the history sheet closes when it worked.</summary>
    [RelayCommand] private async Task RestoreVersionAsync(P4Service.RevRow? rev)
    {
        if (rev is null || Selected is null || HistoryPath.Length == 0) return;
        if (P4Service.UnrealOpenOn(Selected.Setting))
        { SetStatus(L.T("{0} açık; eski sürümü getirmek için önce kapat.", EngineName), "warn"); return; }
        try
        {
            Busy = true;
            // Only success closes the sheet, so after a failure the developer can pick another
            // revision.
            if ((await RestoreCoreAsync(Selected.Setting, HistoryPath, rev.Rev, rev.User, rev.When)).Ok)
                HistoryOpen = false;
        }
        finally { Busy = false; }
    }

    /// <summary>Shared by the history sheet and the change menu; the caller owns Busy and whether the sheet stays open.</summary>
    private async Task<(bool Ok, string Said)> RestoreCoreAsync(ProjectSetting p, string depotPath, int rev,
                                                                string user, string when)
    {
        var title = depotPath[(depotPath.LastIndexOf('/') + 1)..];
        try
        {
            var r = await _p4.RestoreVersion(p, depotPath, rev);
            if (r.Ok)
            {
                Say(L.T("{0}: {1}. sürüm ({2}, {3}) geri getirildi. Değişikliklerim'de; göndermeden önce {4}'da bakabilirsin.",
                        title, rev, user, when, EngineName)
                    + (r.Backup.Length > 0 ? " " + L.T("Göndermediğin değişikliğin yedeklendi: {0}", r.Backup) : ""));
                SetStatus(L.T("{0} eski sürümüyle değişikliklerine eklendi.", title), "ok");
            }
            else SetStatus(L.T("Eski sürüm getirilemedi: {0}", LastLine(r.Text)), "bad");
            // The status is captured before CheckAsync, which may replace it, so the caller gets
            // the message of this restore.
            var said = Status;
            await CheckAsync();
            return (r.Ok, said);
        }
        catch (Exception e) { SetStatus(L.T("Eski sürüm getirilemedi: {0}", e.Message), "bad"); return (false, Status); }
    }

    /// <summary>
    /// Someone else's newer revision of a file that is still open here means that file will need a merge on submit.
    /// Each path is announced once; the remembered set is replaced by what conflicts now, so a path that stopped
    /// conflicting and comes back counts as new.
    /// </summary>
    private async Task WatchConflictsAsync()
    {
        if (Selected is null) return;
        var p = Selected.Setting;
        // New files are skipped: they have no server revision that another person could have moved
        // ahead.
        var opened = MyFiles.Where(i => i.Opened && !i.IsNew).Select(i => i.DepotPath).ToList();
        // With nothing open, the remembered set is cleared, so a conflict that comes back later is
        // announced again.
        if (opened.Count == 0) { _knownConflicts.Clear(); return; }
        var facts = await _p4.Facts(p, opened, CancellationToken.None);
        // A newer head that is a delete is not counted as a conflict here.
        var now = facts.Values.Where(f => f.HeadRev > f.HaveRev && f.HeadAction != "delete")
            .Select(f => f.DepotPath).ToList();
        foreach (var path in now.Where(x => !_knownConflicts.Contains(x)))
        {
            var who = await _p4.LastSubmitter(p, path, CancellationToken.None);
            var title = path[(path.LastIndexOf('/') + 1)..];
            var text = L.T("{0} {1} dosyasının yeni bir sürümünü gönderdi; sendeki değişiklikle çakışıyor.",
                           who.Length > 0 ? who : L.T("Ekipten biri"), title);
            Say(text);
            Notifier.Conflict(text);
        }
        // The set is replaced rather than added to, as the summary describes.
        _knownConflicts.Clear();
        foreach (var path in now) _knownConflicts.Add(path);
        if (now.Count > 0) await CheckAsync();
    }

    private void LoadAppSettings()
    {
        // The flag marks loading so the property setters can tell a load from a user change; it is
        // cleared at the end.
        _loadingSettings = true;
        StartWithWindows = Autostart.IsOn();
        NotificationsOn = _settings.Notifications;
        AutoShelve = _settings.AutoShelve;
        Notifier.Enabled = _settings.Notifications;
        LanguageIndex = IndexOf(_settings.Language);
        LoadSettingsSection();
        // A stored size outside 96 to 220 is pulled to the nearer bound.
        ThumbSize = Math.Clamp(_settings.ThumbSize, 96, 220);
        FilesGrid = _settings.FilesGrid;
        NavFolded = _settings.NavFolded;
        ThemeIndex = _settings.Theme switch { "dark" => 1, "system" => 2, _ => 0 };
        // With no theme stored, index 0 is shown but no theme is applied.
        if (_settings.Theme != null) ApplyTheme(ThemeIndex);
        _loadingSettings = false;
    }

    private static int IndexOf(string? lang) => L.Normalize(lang) switch { "tr" => 1, "en" => 2, _ => 0 };

    private async Task PushLanguageAsync(string lang)
    {
        try { await _console.SetPrefs(new Dictionary<string, object> { ["lang"] = lang }, CancellationToken.None); }
        catch { /* the preference is also kept locally */ }
    }

    /// <summary>Takes the language chosen on the server; the change shows on the next start.</summary>
    private async Task SyncLanguageAsync()
    {
        try
        {
            var prefs = await _console.GetPrefs(CancellationToken.None);
            // A missing or non-string "lang" leaves the local choice as it is.
            if (!prefs.TryGetValue("lang", out var value) || value.ValueKind != JsonValueKind.String) return;
            var lang = L.Normalize(value.GetString());
            if (lang is null || lang == _settings.Language) return;
            _settings.Language = lang;
            _settings.Save();
            // Setting LanguageIndex while marked as loading keeps the change from being sent back
            // to the server as a new choice.
            _loadingSettings = true;
            LanguageIndex = IndexOf(lang);
            _loadingSettings = false;
            // The note shows only when the running language differs; a saved value that matches it
            // needs no restart.
            if (lang != L.Lang)
            {
                LanguageNote = L.T("Dil bir sonraki açılışta değişecek.");
                Say(LanguageNote);
            }
        }
        catch (ConsoleException e) when (e.Status == 404) { }
        catch (Exception e) { AppLog.Write("dil tercihi alınamadı: " + e.Message); }
    }

    [RelayCommand] private void DismissLanguageNote() => LanguageNote = "";

    public void ShowUpdated(string version)
    {
        UpdatedNote = L.T("PVersion {0} sürümüne güncellendi.", version);
        Say(UpdatedNote);
    }

    [RelayCommand] private void DismissUpdatedNote() => UpdatedNote = "";

    [RelayCommand] private void OpenSettings()
    {
        LoadAppSettings();
        SettingsOpen = true;
        RefreshPluginInfoAsync();
    }

    [RelayCommand] private async Task SignOutAsync()
    {
        try { await _console.Logout(CancellationToken.None); }
        catch { /* signing out locally still goes ahead */ }
        // Local sign-out runs even if the server call failed, so the token is dropped either way.
        _settings.ApiToken = null;
        _settings.Save();
        SignedIn = false;
        SettingsOpen = false;
        Projects.Clear();
        MyFiles.Clear();
        SetStatus(L.T("Çıkış yapıldı."), "muted");
        Say(L.T("Bu bilgisayarın oturumu kapatıldı."));
    }

    [RelayCommand] private async Task CheckUpdateNowAsync()
    {
        try
        {
            // An update is offered only when the check succeeds and a plan is ready; otherwise the
            // app reports itself current.
            if (await _updater.Check(null, CancellationToken.None) && _updater.Ready is { } plan)
            {
                UpdateText = plan.Title;
                UpdateReady = true;
                Say(plan.Title);
                return;
            }
            Say(L.T("Uygulama güncel ({0}).", AppVersion));
        }
        catch (Exception e) { Say(L.T("Güncelleme denetimi yapılamadı: {0}", e.Message)); }
    }
}
