/*
 * Covers several features: team presence, the project audit, the full re-download, notes about
 * sync problems, nudges and undo confirmation. TeamPulseAsync can send this machine's presence
 * first, then refreshes who is online and announces nudges waiting for this user. AuditAsync pulls
 * from the server, runs the audit with phase progress, stores the counts in settings, shows them
 * through ShowAuditResult, then waits for any background check and rescans. The re-download and
 * undo flows take two steps: an Ask command stores pending state and sets an armed flag, and
 * Confirm or Cancel clears it. The Busy flag keeps these long operations from overlapping.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel
{
    // Takımı canlı görür: uygulama açıkken aynı projeyi açan başkaları burada
    // görünür. Bu kişiyi bekleyen dosyalar da haber olarak düşülür.
    private string _onlineFor;
    /// <summary>
    /// With presence set, this machine's own facts are posted before the list is read. A 404 from
    /// the console ends the pulse silently, and any other failure is only reported through Say.
    /// </summary>
    private async Task TeamPulseAsync(bool presence)
    {
        if (Selected == null) return;
        var p = Selected.Setting;
        try
        {
            if (presence) await SendPresenceAsync(p);
            var here = await _console.Online(p.ProjectId);
            // Drops the current user, uses the email when the name is empty, and sorts the display
            // strings alphabetically.
            var who = here.Online
                .Where(x => x.User != p.User)
                .Select(x => string.IsNullOrEmpty(x.Name) ? x.Email : x.Name)
                .OrderBy(x => x)
                .ToList();
            // The full list, including the current user, is cached and tagged with the project it
            // was fetched for, so it can be told apart from another selection's data.
            _online = here.Online.ToList();
            _onlineFor = p.ProjectId;
            // Clears and refills the existing collection instead of assigning a new one, so the
            // same collection object stays in place.
            OnlineNames.Clear();
            foreach (var name in who) OnlineNames.Add(name);
            OnlineText = who.Count == 0
                ? L.T("Şu an uygulaması açık başka kimse yok.")
                : L.T("Şu an burada: {0}", string.Join(", ", who));
            // Runs without force, so the periodic refresh uses the engines fetched recently.
            await CheckTeamEngineAsync(force: false);

            // Beni bekleyen var mı; varsa kimin beklediği ve hangi dosya olduğu
            // söylenir, sonra haberler görüldü sayılır.
            var mine = await _console.MyNudges(p.ProjectId);
            if (mine.Nudges.Count > 0)
            {
                foreach (var n in mine.Nudges)
                {
                    // Keeps the text after the last '/'. For "//depot/Game/Map.umap" this gives
                    // "Map.umap". With no '/', LastIndexOf returns -1 and the whole path is kept.
                    var name = n.File[(n.File.LastIndexOf('/') + 1)..];
                    Say(L.T("{0} bekliyor: {1}. Bitince Sunucuya gönder.", n.From, name));
                    Notifier.Waiting(n.From, name);
                }
                // Nudges are marked seen only after all of them have been announced. If an
                // announcement throws first, none are marked and they return on the next pulse.
                await _console.NudgesSeen(mine.Nudges.Select(n => n.Id));
            }
        }
        catch (ConsoleException c) when (c.Status == 404) { }
        catch (Exception ex) { Say(L.T("Ekip bilgisi alınamadı: {0}", ex.Message)); }
    }

    private Task SendPresenceAsync(ProjectSetting p)
    {
        // Uses the same facts as PresenceBodyFor, so what is sent and the body built locally
        // always match.
        var (off, blocked, eng, assoc, incomplete) = PresenceFacts(p);
        return _console.Presence(p.ProjectId, Updater.CurrentText, off, blocked, p.SyncFailed,
            CancellationToken.None, p.LastAudit, p.Audit, eng, assoc, incomplete);
    }

    // Sayılar yalnızca bu projeye aitse gider. Sürüm denetimi kapalıyken motor
    // bilgisi gönderilmez ve bilgi doğrulanmamış sayılır.
    private (int?, int?, string, string, bool) PresenceFacts(ProjectSetting p)
    {
        // If the counts were last computed for project A and p is project B, off and blocked are
        // sent as null instead of A's numbers.
        var counts = _countsFor == p.ProjectId;
        int? off = counts ? OfflineCount : null;
        int? blocked = counts ? BlockedCount : null;
        if (!VersionChecks) return (off, blocked, null, null, true);
        // Only the currently selected setting object gets engine text and association. Other
        // projects send nulls but are still marked complete.
        var selected = ReferenceEquals(Selected?.Setting, p);
        return (off, blocked, selected ? _localEngine?.Text : null, selected ? _engineAssociation : null, false);
    }

    /// <summary>
    /// Builds the same presence payload that SendPresenceAsync sends, without making a network
    /// call.
    /// </summary>
    internal Dictionary<string, object> PresenceBodyFor(ProjectSetting p)
    {
        var (off, blocked, eng, assoc, incomplete) = PresenceFacts(p);
        return ConsoleClient.PresenceBody(p.ProjectId, Updater.CurrentText, off, blocked, p.SyncFailed,
            p.LastAudit, p.Audit, eng, assoc, incomplete);
    }

    /// <summary>
    /// Closing the audit window also disarms any pending re-download confirmation.
    /// </summary>
    [RelayCommand]
    private void DismissAudit() { AuditOpen = false; CancelForceRedownload(); }

    // İlgili sekmeye geçer; denetim penceresindeki düğmeler pencereyi de kapatır.
    [RelayCommand] private void ShowMyChanges() => NavIndex = NavChanges;
    [RelayCommand] private void ShowNames() => NavIndex = NavNames;
    [RelayCommand] private void AuditShowChanges() { NavIndex = NavChanges; DismissAudit(); }
    [RelayCommand] private void AuditShowNames() { NavIndex = NavNames; DismissAudit(); }

    // Arka plandaki durum sorgusu çalışıyorsa bitmesini (en çok bir dakika) bekler.
    private async Task WaitForCheckAsync()
    {
        // Polls every 100 ms for at most 600 rounds, which is 60 seconds. After the timeout the
        // caller goes on even if the check is still running.
        for (var i = 0; _checking && i < 600; i++)
            await Task.Delay(100);
    }

    [RelayCommand]
    private async Task AuditAsync()
    {
        // Ignored while another long operation holds Busy.
        if (Selected == null || Busy) return;
        var p = Selected.Setting;
        if (!_p4.Installed)
        {
            SetStatus(L.T("Kurulum gerekiyor: p4 aracı henüz yok."), "warn");
            return;
        }
        // The audit writes local files, so it is refused while the engine application has the
        // project open.
        if (P4Service.UnrealOpenOn(p))
        {
            SetStatus(L.T("{0} açık; denetim dosya yazar, önce {0} uygulamasını kapat.", EngineName), "warn");
            return;
        }
        // ForceArmed is cleared too, so a stale re-download confirmation cannot survive into a new
        // audit.
        AuditOpen = false; // eskisi kapansın, yenisi sonunda gösterilecek
        ForceArmed = false;
        try
        {
            Busy = true;
            // An early return here still reaches the finally block, which clears Busy.
            if (!await SessionOpenAsync(p)) return;
            var roots = await _p4.WorkspaceRoots(p);
            // && binds tighter than ||. Setup is required when NeedsSetup is already set, or when
            // roots is known and none of them matches LocalRoot. A null roots result alone does
            // not trigger setup.
            if (NeedsSetup || roots != null && !roots.Any(r => P4Service.SamePath(r, p.LocalRoot)))
            {
                NeedsSetup = true;
                SetStatus(L.T("Bu bilgisayarda kurulum gerekiyor: proje klasörünü seçip Kur'a bas."), "warn");
                return;
            }
            // Denetimden önce sunucudan güncel alınır.
            SetStatus(L.T("Denetim: önce sunucudan güncel alınıyor…"), "muted");
            Say(L.T("Proje denetimi başladı."));
            var (pull, updated) = await PullAsync(p);
            // Runs before the null check because NoteSyncResult returns at once on null and
            // otherwise records per-file failures.
            NoteSyncResult(p, pull); // takılan dosyalar takip listesine alınsın
            if (pull == null)
            {
                SetStatus(L.T("Denetim durduruldu; güncel alma yarıda kaldı."), "warn");
                return;
            }
            // A failed pull stops the audit only when it reports no per-file failures. A pull that
            // failed on specific files still goes on to the audit.
            if (!pull.Ok && P4Service.SyncFailures(pull).Count == 0)
            {
                SetStatus(L.T("Denetim yapılamadı; güncel alınamadı: {0}", LastLine(pull.Text)), "bad");
                return;
            }
            // LastSync advances only on a fully successful pull.
            if (pull.Ok)
            {
                p.LastSync = DateTimeOffset.Now;
                _settings.Save();
            }
            if (updated > 0) Say(L.T("{0:N0} dosya güncellendi.", updated));
            StartBar("");
            var step = 0;
            var phases = new Progress<string>(s =>
            {
                if (!_barActive) return; // süreç bitince gecikmiş mesaj barı açıp asılı bırakmasın
                ProgressText = s;
                // Each phase message adds 12 percent, capped at 95. Seven phases give 84, and the
                // eighth would give 96 but shows 95, leaving the rest for EndBar.
                Progress = Math.Min(95, ++step * 12);
                SetStatus(L.T("Denetim: {0}", s), "muted");
            });
            var rep = await _p4.Audit(p, phases);
            EndBar();
            p.LastAudit = DateTimeOffset.Now;
            // Persists the summary counts so they survive a restart and can be sent with presence
            // later.
            p.Audit = new AuditCounts { Redownloaded = rep.Redownloaded, Changed = rep.ChangedOpened, UnsentNew = rep.NewOpened.Count, NameBlocked = rep.NameBlocked.Count };
            _settings.Save();
            ShowAuditResult(rep);
            // Waits for any running check before rescanning, so OfflineCount, BlockedCount and
            // ServerCopyCount reflect the state after the audit.
            await WaitForCheckAsync();
            await CheckCoreAsync(false);
            // Denetimden sonraki tarama bekleyen değişiklik bulduysa pencere onu da göstersin.
            if (AuditOpen)
                AuditChangesVisible |= OfflineCount > 0 || BlockedCount > 0 || ServerCopyCount > 0;
            // The status becomes a warning when any blocked name, held change or long-open file
            // remains.
            SetStatus(L.T("Denetim bitti."), rep.NameBlocked.Count + rep.ChangedHeld.Count + rep.LongOpen.Count > 0 ? "warn" : "ok");
            // Fire and forget; PingQuietAsync swallows its own errors.
            _ = PingQuietAsync(p); // herkese "şu an buradayım" de
        }
        catch (Exception ex)
        {
            // Busy is reset by finally, but the progress bar is closed here on failure.
            EndBar();
            SetStatus(L.T("Denetim takıldı: {0}", ex.Message), "bad");
        }
        finally { Busy = false; }
    }

    // Denetimin verdiğini kullanıcının anlayacağı dille.
    internal void ShowAuditResult(P4Service.AuditReport rep)
    {
        // The summary is always written first and then replaced when nothing happened at all.
        AuditNote = L.T("Denetim bitti: {0} dosya yeniden indirildi, {1} değişiklik listeye alındı, {2} yeni dosya gönderilmeyi bekliyor, {3} dosyanın adı düzeltilmeli.",
            rep.Redownloaded, rep.ChangedOpened, rep.NewOpened.Count, rep.NameBlocked.Count);
        var extra = new List<string>();
        if (rep.MadeReadOnly > 0) extra.Add(L.T("Düzenlenmeden yazılabilir kalmış {0} dosya salt okunur yapıldı.", rep.MadeReadOnly));
        if (rep.ChangedHeld.Count > 0)
            extra.Add(L.T("{0} değişen dosya başkasında açık olduğu için listeye alınamadı: {1}.", rep.ChangedHeld.Count, Names(rep.ChangedHeld)));
        if (rep.LongOpen.Count > 0)
            extra.Add(L.T("{0} dosya {1} günden uzun süredir açık ve gönderilmedi: {2}.", rep.LongOpen.Count, (int)P4Service.LongOpenAfter.TotalDays, Names(rep.LongOpen)));
        if (rep.ShelfDropped > 0) extra.Add(L.T("Rafta kalan {0} eski kopya temizlendi.", rep.ShelfDropped));
        if (rep.NameBlocked.Count > 0)
            extra.Add(L.T("Adı kurala uymayan yeni dosyalar listeye alınmadı: {0}.", Names(rep.NameBlocked)));
        if (rep.MatchedServer > 0)
            extra.Add(L.T("Sunucudakiyle aynı olan {0} yerel dosya alınmış sayıldı.", rep.MatchedServer));
        if (rep.ServerToo.Count > 0)
        {
            // Hands the conflicting files to the server-copies list so the user can pick a version
            // there.
            SetServerCopies(rep.ServerToo);
            extra.Add(L.T("{0} dosya sunucuda da var ve bilgisayarındaki kopya farklı; yeni olarak gönderilmedi, Değişikliklerim'deki 'Sunucuda da var' listesinden birini seç: {1}.",
                rep.ServerToo.Count, Names(rep.ServerToo.Select(f => f.DepotPath).ToList())));
        }
        // Hiçbir şey yapılmadıysa uydurma özet verme.
        if (rep.Redownloaded == 0 && rep.ChangedOpened == 0 && rep.NewOpened.Count == 0
            && rep.NameBlocked.Count == 0 && extra.Count == 0)
            AuditNote = L.T("Denetim bitti: proje sunucuyla aynı, yapılacak bir şey yok.");
        // The extra sentences are joined with spaces. The result is empty when there were none,
        // and then no second Say follows.
        AuditDetail = string.Join(" ", extra);
        // Also shown when name issues already existed before this audit.
        AuditNamesVisible = rep.NameBlocked.Count > 0 || HasNameIssues;
        // Includes the counts from earlier scans as well as this report, so pending work from
        // before the audit also opens the changes view.
        AuditChangesVisible = rep.ChangedOpened > 0 || rep.NewOpened.Count > 0 || rep.ServerToo.Count > 0
            || OfflineCount > 0 || BlockedCount > 0 || ServerCopyCount > 0;
        AuditOpen = true;
        Say(AuditNote);
        if (AuditDetail.Length > 0) Say(AuditDetail);
    }

    /// <summary>
    /// Handles both '/' and '\\' separators. With six paths it lists the first four names and then
    /// the localized "and 2 more files".
    /// </summary>
    private static string Names(IReadOnlyCollection<string> paths)
    {
        var names = paths.Select(x => x[(Math.Max(x.LastIndexOf('/'), x.LastIndexOf('\\')) + 1)..]).ToList();
        return string.Join(", ", names.Take(4)) + (names.Count > 4 ? L.T(" ve {0} dosya daha", names.Count - 4) : "");
    }

    // Varlık bilgisini sessizce gönderir; hata olursa yutar.
    private async Task PingQuietAsync(ProjectSetting p)
    {
        // Any failure is ignored because this ping is best-effort.
        try { await SendPresenceAsync(p); } catch { }
    }

    // --- Tümünü yeniden indir ---

    // Önce gönderilmemiş işler bulunur, sonra kullanıcının onayı istenir.
    [RelayCommand]
    private async Task AskForceRedownloadAsync()
    {
        if (Selected == null || Busy) return;
        var p = Selected.Setting;
        if (P4Service.UnrealOpenOn(p))
        {
            SetStatus(L.T("{0} açık; yeniden indirmek için önce {0} uygulamasını kapat.", EngineName), "warn");
            return;
        }
        try
        {
            Busy = true;
            SetStatus(L.T("Gönderilmemiş değişiklikler aranıyor…"), "muted");
            // The found work is kept in _forceWork; ConfirmForceRedownloadAsync uses it, so the
            // confirmation acts on exactly what was shown.
            var work = await _p4.FindLocalWork(p);
            _forceWork = work;
            var damaged = work.Damaged.Count > 0
                ? " " + L.T("{0} dosya bozuk görünüyor (salt okunur ama sunucudakinden farklı); onlar da yeniden indirilir.", work.Damaged.Count) : "";
            // The note about damaged files is appended in both cases, whether or not unsent work
            // exists.
            ForceQuestion = (work.Count > 0
                ? L.T("Gönderilmemiş {0} dosya var: {1}. Bu dosyalardaki gönderilmemiş değişiklikler korunur; geri kalan her şey sunucudan yeniden indirilir.",
                    work.Count, Names(work.Names.ToList()))
                : L.T("Gönderilmemiş değişiklik yok. Projedeki bütün dosyalar sunucudan yeniden indirilecek; büyük projede uzun sürer.")) + damaged;
            // Arming happens only after the question text is ready. On an exception the flag stays
            // as it was.
            ForceArmed = true;
            SetStatus(L.T("Tümünü yeniden indirmek için onay bekleniyor."), "muted");
        }
        catch (Exception ex)
        {
            SetStatus(L.T("Yeniden indirme hazırlanamadı: {0}", ex.Message), "bad");
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void CancelForceRedownload()
    {
        // Clearing both the flag and the stored work means a later confirm finds nothing and
        // returns.
        ForceArmed = false;
        _forceWork = null;
    }

    [RelayCommand]
    private async Task ConfirmForceRedownloadAsync()
    {
        // The stored work is taken and cleared before the guards, so a second confirm cannot reuse
        // it. If a guard fails, the user has to ask again.
        var work = _forceWork;
        ForceArmed = false;
        _forceWork = null;
        if (work == null || Selected == null || Busy) return;
        var p = Selected.Setting;
        if (P4Service.UnrealOpenOn(p))
        {
            SetStatus(L.T("{0} açık; yeniden indirmek için önce {0} uygulamasını kapat.", EngineName), "warn");
            return;
        }
        // The source is published in _syncCts while CanStopSync is true. The finally block clears
        // it and then disposes it.
        var cts = _syncCts = new CancellationTokenSource();
        try
        {
            Busy = true;
            CanStopSync = true;
            StartBar("");
            SetStatus(L.T("Tümü sunucudan yeniden indiriliyor…"), "muted");
            var progress = new Progress<(int Done, int Total)>(x =>
            {
                if (!_barActive) return;
                // For 250 of 1000 files this shows 25. A zero total shows 0 instead of dividing by
                // zero.
                Progress = x.Total > 0 ? x.Done * 100.0 / x.Total : 0;
                ProgressText = L.T("Yeniden indiriliyor: {0}/{1}", x.Done.ToString("N0", L.Culture), x.Total.ToString("N0", L.Culture));
            });
            var (done, total, failed, stopped) = await _p4.ForceRedownload(p, work, progress, cts.Token);
            EndBar();
            p.LastAudit = DateTimeOffset.Now;
            (p.Audit ??= new AuditCounts()).Redownloaded += done;
            p.Audit.Changed += failed;
            _settings.Save();
            var text = stopped
                ? L.T("Yeniden indirme durduruldu: {0}/{1} dosya yazıldı.", done.ToString("N0", L.Culture), total.ToString("N0", L.Culture))
                : L.T("Tümü yeniden indirildi: {0} dosya.", done.ToString("N0", L.Culture));
            if (failed > 0) text += " " + L.T("Değişmiş {0} dosya korundu ve Değişikliklerim'e alındı.", failed);
            AuditNote = text;
            // Names the opened and new files that the re-download left untouched, if any.
            AuditDetail = work.Opened.Count + work.New.Count > 0
                ? L.T("Açık {0} dosyaya ve {1} yeni dosyaya dokunulmadı.", work.Opened.Count, work.New.Count) : "";
            // Only earlier name issues apply here, since no new name check ran.
            AuditNamesVisible = HasNameIssues;
            AuditOpen = true;
            Say(text);
            await WaitForCheckAsync();
            await CheckCoreAsync(false);
            SetStatus(stopped ? L.T("Yeniden indirme durduruldu.") : L.T("Tümü yeniden indirildi."), stopped ? "warn" : "ok");
            _ = PingQuietAsync(p);
        }
        catch (Exception ex)
        {
            EndBar();
            SetStatus(L.T("Yeniden indirme takıldı: {0}", ex.Message), "bad");
        }
        finally
        {
            EndBar();
            CanStopSync = false;
            _syncCts = null;
            cts.Dispose();
            Busy = false;
        }
    }

    [RelayCommand]
    private void DismissSyncProblemNote() => SyncProblemNote = "";

    // Güncel alma dosyaları bırakmışsa kalıcı not bırakır, takip listesini
    // doldurur.
    private void NoteSyncResult(ProjectSetting p, P4Service.Result r)
    {
        if (r == null) return;
        // A successful pull counts as zero failures. A failed pull is examined for failures on
        // specific files.
        var failed = r.Ok ? new List<string>() : P4Service.SyncFailures(r);
        // A failure with no per-file lines leaves SyncFailed and the note unchanged.
        if (!r.Ok && failed.Count == 0) return;
        // The previous failure count is kept so that going from some failures to none can still be
        // reported.
        var before = p.SyncFailed ?? 0;
        p.SyncFailed = failed.Count;
        _settings.Save();
        var localNote = r.LocalWork.Count > 0
                ? L.T("{0} dosyada senin değişikliğin var; Değişikliklerim'den hangisinin kalacağını seç (Sunucudakini al ya da Benimkini yaz).", r.LocalWork.Count)
                : "";
        if (r.ServerToo.Count > 0)
        {
            SetServerCopies(r.ServerToo);
            var plugHint = r.ServerToo.Any(f => f.PluginBinary)
                ? L.T("{0} dosya sunucuda da var ve bilgisayarındaki kopya farklı ({1}); yeni olarak gönderilmez. Değişikliklerim'deki 'Sunucuda da var' listesinden birini seç; eklenti dosyaları için Sunucudakini al önerilir.",
                    r.ServerToo.Count, Names(r.ServerToo.Select(f => f.DepotPath).ToList()))
                : L.T("{0} dosya sunucuda da var ve bilgisayarındaki kopya farklı ({1}); yeni olarak gönderilmez. Değişikliklerim'deki 'Sunucuda da var' listesinden birini seç.",
                    r.ServerToo.Count, Names(r.ServerToo.Select(f => f.DepotPath).ToList()));
            localNote = localNote.Length > 0 ? localNote + " " + plugHint : plugHint;
        }
        // Local conflicts start a background check so the change lists pick them up.
        if (localNote.Length > 0) _ = CheckAsync();
        if (failed.Count == 0)
        {
            SyncProblemNote = localNote;
            if (localNote.Length > 0) Say(localNote);
            // When failures drop back to zero, the problems are reported again so the cleared
            // state is sent.
            if (before > 0) _ = ReportProblemsAsync(p);
            return;
        }
        // File names are taken from the failure lines and made unique without regard to case.
        var names = failed.Select(l => Path.GetFileName(P4Service.FailureFile(l))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var list = string.Join(", ", names.Take(4)) + (names.Count > 4 ? L.T(" ve {0} dosya daha", names.Count - 4) : "");
        // The wording depends on whether an engine project is detected at LocalRoot.
        SyncProblemNote = (Engine.Detect(p.LocalRoot) == EngineKind.None
                ? L.T("Son güncel almada {0} dosya bilgisayarına yazılamadı ({1}): dosya başka bir programda açıktı ya da yerinde başka bir kopya vardı. Dosyayı açık tutan programı kapatıp yeniden Güncelle ve aç.", failed.Count, list)
                : L.T("Son güncel almada {0} dosya bilgisayarına yazılamadı ({1}): dosya açıktı ya da yerinde başka bir kopya vardı. {2} uygulamasını kapatıp yeniden Güncelle ve aç.", failed.Count, list, EngineName))
            + (localNote.Length > 0 ? " " + localNote : "");
        Say(SyncProblemNote);
        // At most 20 failure lines go to the log.
        foreach (var line in failed.Take(20)) AppLog.Write("yazılamadı: " + line);
        _ = ReportProblemsAsync(p);
    }

    // --- Nudge: "bu dosyayı bitirince bekliyorum" ---

    // Dosyayı açık tutan kişiye haber ekip sunucusu üzerinden gider.
    [RelayCommand]
    private async Task NudgeAsync(P4Service.FileRow f)
    {
        // A nudge needs a user who holds the file; rows without one are ignored.
        if (f == null || Selected == null || string.IsNullOrEmpty(f.User)) return;
        try
        {
            await _console.Nudge(Selected.Setting.ProjectId, f.User, f.DepotPath);
            var msg = L.T("{0} kişisine haber verildi: {1} bekleniyor.", f.User, f.Name);
            Say(msg);
            SetStatus(msg, "ok");
        }
        catch (Exception ex)
        {
            Say(L.T("Haber verilemedi: {0}", ex.Message));
            SetStatus(L.T("Haber verilemedi: {0}", ex.Message), "bad");
        }
    }

    // --- Geri al: bu değişiklikten önceki hale dönsün ---

    [RelayCommand]
    private void AskUndo(object what)
    {
        if (Selected == null || SelectedChange == null) return;
        // Bir dosya verilirse yalnız o dosya, verilmezse bütün değişiklik geri alınır.
        var file = what as P4Service.FileRow;
        // A null path means the whole change is undone. The number and path are kept for the later
        // confirmation.
        _undoPending = (SelectedChange.Number, file?.DepotPath);
        UndoQuestion = file == null
            ? L.T("{0} numaralı değişiklik ({1}, {2}) tüm ekip için geri alınsın mı? Değişen her dosya bir önceki haline döner; dosya başkasında açıksa o dosya atlanır.",
                SelectedChange.Number, SelectedChange.User, SelectedChange.When)
            : L.T("{0} bu değişiklikten önceki haline dönsün mü? Ekibin tamamı için geçerli; dosya başkasında açıksa yapılamaz.", file.Name);
        // Armed only after the question is set, so the prompt never shows stale text.
        UndoArmed = true;
    }

    [RelayCommand]
    private void CancelUndo()
    {
        // Clears the pending change together with the flag so nothing can be undone later without
        // asking again.
        UndoArmed = false;
        _undoPending = null;
    }
}
