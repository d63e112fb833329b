using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.Bridge;

namespace PVersion.Desktop.ViewModels;

/// <summary>Which project a path belongs to, the paths inside it, and the editor bridge's verbs that read it.</summary>
public partial class MainViewModel
{
    /// <summary>The project whose folder holds the path (an editor's project file or any file of the project).</summary>
    private ProjectItem? ProjectFor(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); } catch { return null; }
        return Projects.FirstOrDefault(i => IsUnderRoot(full, i.Setting.LocalRoot));
    }

    private bool IsSelected(ProjectItem item) => Selected?.Setting.ProjectId == item.Setting.ProjectId;

    /// <summary>Makes the editor's project the selected one and checks it, as picking it in the app does.</summary>
    private async Task UseProjectAsync(ProjectItem item, string editor)
    {
        if (IsSelected(item)) return;
        Selected = item;
        Say(L.T("{0} eklentisi için proje seçildi: {1}", editor, item.Name));
        await CheckPickedAsync();
    }

    private static Reply UnknownProject(string path) => Reply.Error(404, "unknown_project",
        path.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase)
            ? L.T("Bu Unreal projesi uygulamadaki projelerin hiçbirinin klasöründe değil.")
            : L.T("Bu dosya uygulamadaki projelerin hiçbirinin klasöründe değil."));

    private Reply BusyReply() => Reply.Error(409, "busy", L.T("Uygulama şu an başka bir iş yapıyor; bitince yeniden dene."));

    /// <summary>Why the app can't do project work for an editor right now; null when it can.</summary>
    private Reply? NotReady() =>
        !SignedIn ? Reply.Error(409, "not_signed_in", L.T("Uygulamada oturum açılmamış."))
        : NeedsSetup ? Reply.Error(409, "needs_setup", L.T("Proje bu bilgisayarda henüz kurulmamış."))
        : !_p4.Installed ? Reply.Error(409, "not_installed", L.T("Uygulamada kurulum tamamlanmamış."))
        : NeedPassword ? Reply.Error(409, "login", L.T("Oturum açılmamış; parolanı bir kez yaz."))
        : null;

    /// <summary>A depot path (//Depot/a/b.png) or a local path under the project's folder, as a path inside the project (a/b.png).</summary>
    internal static string RelOf(ProjectSetting p, string path)
    {
        var prefix = "//" + p.Depot + "/";
        if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return path[prefix.Length..];
        if (p.LocalRoot.Length > 0 && IsUnderRoot(path, p.LocalRoot)) return Path.GetRelativePath(p.LocalRoot, path).Replace('\\', '/');
        return path;
    }

    /// <summary>The depot path of a file under the project's folder.</summary>
    internal static string DepotOf(ProjectSetting p, string fullLocal) =>
        "//" + p.Depot + "/" + Path.GetRelativePath(p.LocalRoot, fullLocal).Replace('\\', '/');

    private bool MatchesFilter(FileTile t, string q) => FilterTiles([t], [], q).Files.Count > 0;

    private bool FolderMatchesFilter(FolderTile f, string q) => FilterTiles([], [f], q).Folders.Count > 0;

    /// <summary>The console hears the new count of files a pull could not write.</summary>
    private Task ReportProblemsAsync(ProjectSetting p) => PingQuietAsync(p);

    [RelayCommand]
    private Task InstallProjectAsync() => SetupAsync();

    /// <summary>
    /// The Send button's core, and an editor's send: every file of My changes that can go (from an editor, only the
    /// ones it named), behind the question about files held back by their names; what can't go is returned as held.
    /// </summary>
    private async Task<SendOutcome> SendCoreAsync(EditorSend? editor)
    {
        if (Selected is null) return new SendOutcome(false, 0, [], false, L.T("Bu proje uygulamada seçili değil."));
        var p = Selected.Setting;
        var candidates = MyFiles.Where(f => editor?.Only is not { } only || only.Contains(f.DepotPath)).ToList();
        var ready = candidates.Where(f => f.CanSend).ToList();
        var held = candidates.Where(f => !f.CanSend).ToList();
        if (candidates.Count == 0)
        {
            SetStatus(L.T("Gönderilecek değişiklik yok."), "muted");
            return new SendOutcome(true, 0, held, false, Status);
        }
        if (ready.Count == 0)
        {
            SetStatus(L.T("Hiçbir dosya şu an gönderilemiyor; satırlardaki nedenlere bak."), "warn");
            return new SendOutcome(false, 0, held, false, Status);
        }
        // The button parks the send behind the question; an editor asks its user and sends again with IncompleteOk.
        if (editor is null ? AskBeforeIncompleteSend(() => SendCoreAsync(null)) : !editor.IncompleteOk && BlockedCount > 0)
            return new SendOutcome(false, 0, held, true,
                L.T("Gönderim onay bekliyor: {0} dosya adları yüzünden gönderilmeyecek.", BlockedCount));
        try
        {
            Busy = true;
            StartBar();
            SetStatus(L.T("{0} dosya gönderiliyor…", ready.Count), "muted");
            var paths = ready.Select(f => f.DepotPath).ToList();
            var description = editor?.Description is { Length: > 0 } d ? d
                : Desc(L.T("{0} dosya", paths.Count) + $" · {DateTime.Now:dd.MM HH:mm}");
            var r = await _p4.SubmitFiles(p, description, paths, CancellationToken.None, new Progress<P4Service.SyncState>(BarSend));
            EndBar();
            if (r.Ok) await _p4.TidyShelf(p, paths);
            Say(r.Ok ? L.T("{0} dosya gönderildi.", paths.Count) : Clip(r.Text));
            await CheckAsync();
            if (!r.Ok)
            {
                SetStatus(L.T("Gönderilemedi: {0}", LastLine(r.Text)), "bad");
                return new SendOutcome(false, 0, held, false, Status);
            }
            // The box's description went with this send, and the send spent the shelf of the files it took.
            if (editor?.Description is not { Length: > 0 }) SubmitDescription = "";
            await LoadShelvesAsync();
            SentStatus(held);
            return new SendOutcome(true, paths.Count, held, false, Status, P4Service.SubmittedChange(r));
        }
        catch (Exception e)
        {
            EndBar();
            SetStatus(L.T("Gönderim takıldı: {0}", e.Message), "bad");
            return new SendOutcome(false, 0, held, false, Status);
        }
        finally { Busy = false; }
    }

    // ----------------------------------------------------------------- bridge verbs

    private Reply BridgePing() => Reply.Ok(new { Ok = true, AppVersion = Updater.CurrentText, SignedIn, Busy });

    private Reply BridgeStatusFor(string uproject)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        var p = item.Setting;
        var selected = IsSelected(item);
        if (selected) KeepFreshForBridge(p);
        var (phase, fraction, done, total, caption) = selected ? BarFacts() : ("", -1, 0, 0, "");
        return Reply.Ok(new BridgeStatus(item.Name, selected, SignedIn && !ServerDown && !NeedPassword,
            selected && !Behind, selected ? BehindCount : 0, selected ? OfflineCount : 0, selected ? BlockedCount : 0,
            selected ? BlockedFiles.Select(b => RelOf(p, b.Local)).ToList() : [],
            selected ? OthersFor(p) : [], p.LastSync is { } at ? Iso(at) : "",
            selected ? _localEngine?.Text ?? "" : "", Updater.CurrentText, Busy,
            selected ? Status : L.T("Bu proje uygulamada seçili değil."), StatusTone, ProgressVisible ? ProgressText : "",
            phase, fraction, done, total, caption));
    }

    /// <summary>What a pull would bring, without pulling.</summary>
    private async Task<Reply> BridgePullPreviewAsync(string uproject)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (NotReady() is { } notReady) return notReady;
        var p = item.Setting;
        var (rows, raw) = await _p4.PullPlan(p);
        if (rows is null) return Reply.Ok(new PreviewReply(false, [], [], LastLine(raw.Text)));
        var items = rows.Select(r => new PlannedFile(r.ClientFile, RelOf(p, r.DepotFile), r.Action)).ToList();
        return Reply.Ok(new PreviewReply(true, items.Select(i => i.Relative).ToList(), items,
            items.Count == 0 ? L.T("Zaten güncel.") : null, await _p4.Behind(p)));
    }

    private async Task<Reply> BridgeHistoryAsync(string uproject, string file)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (NotReady() is { } notReady) return notReady;
        var p = item.Setting;
        if (!InProject(p, file, out var depot, out var local))
            return Reply.Error(400, "outside_project", L.T("Dosya bu projenin klasöründe değil."));
        var rel = RelOf(p, depot);
        var rows = await _p4.History(p, depot);
        if (rows.Count == 0) return Reply.Ok(new HistoryReply(false, rel, local, [], L.T("Bu dosyanın sunucuda geçmişi yok.")));
        return Reply.Ok(new HistoryReply(true, rel, local,
            rows.Select(r => new BridgeRevision(r.Rev, r.Change, r.User, NameOf(r.User), Iso(r.Time), r.Description, r.Action, r.ActionText)).ToList(), ""));
    }

    /// <summary>Puts an old version of a file back into My changes, as the history sheet does.</summary>
    private async Task<Reply> BridgeRestoreAsync(string uproject, RestoreRequest req)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (Busy) return BusyReply();
        await UseProjectAsync(item, EditorOf(uproject));
        if (NotReady() is { } notReady) return notReady;
        if (Busy) return BusyReply();
        var p = item.Setting;
        if (!InProject(p, req.File ?? "", out var depot, out _))
            return Reply.Error(400, "outside_project", L.T("Dosya bu projenin klasöründe değil."));
        var rel = RelOf(p, depot);
        var row = (await _p4.History(p, depot)).FirstOrDefault(r => r.Rev == req.Rev);
        if (row is null) return Reply.Ok(new RestoreReply(false, rel, req.Rev, L.T("Bu dosyanın {0}. sürümü sunucuda yok.", req.Rev)));
        var holder = TeamFiles.FirstOrDefault(f => f.DepotPath == depot && (f.User != p.User || f.Workspace != p.Workspace));
        if (holder is not null)
            return Reply.Ok(new RestoreReply(false, rel, req.Rev,
                L.T("{0} şu an {1} tarafından açık; o gönderene kadar eski sürüm getirilemez.", holder.Name, NameOf(holder.User))));
        Say(L.T("{0} eklentisinden eski sürüm istendi: {1}, {2}. sürüm.", EditorOf(uproject), rel, req.Rev));
        try
        {
            Busy = true;
            var (ok, said) = await RestoreCoreAsync(p, depot, req.Rev, NameOf(row.User), row.When);
            return Reply.Ok(new RestoreReply(ok, rel, req.Rev, said));
        }
        finally { Busy = false; }
    }

    /// <summary>Who is working on the project now and what the team sent lately.</summary>
    private async Task<Reply> BridgeTeamAsync(string uproject)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (NotReady() is { } notReady) return notReady;
        var p = item.Setting;
        var online = (await _console.Online(p.ProjectId)).Online;
        string Name(string user) => online.FirstOrDefault(o => string.Equals(o.User, user, StringComparison.OrdinalIgnoreCase) && o.Name.Length > 0)?.Name ?? user;
        var recent = await _p4.RecentChanges(p, 20);
        var counts = await _p4.ChangeFileCounts(p, recent.Select(c => c.Number));
        return Reply.Ok(new TeamReply(IsSelected(item),
            online.Select(o => new OnlinePerson(o.Name, o.User, o.Machine)).ToList(),
            recent.Select(c => new RecentSubmit(c.Number, c.User, Name(c.User), Iso(c.Time), c.Description, counts.GetValueOrDefault(c.Number))).ToList()));
    }

    /// <summary>My changes as the app lists them (checked again first when asked), with what can't be sent and why.</summary>
    private async Task<Reply> BridgeChangesAsync(string uproject, bool fresh)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (NotReady() is { } notReady) return notReady;
        if (!IsSelected(item)) return Reply.Ok(new ChangesReply(false, [], 0, 0));
        if (fresh && !Busy) await CheckAsync();
        var p = item.Setting;
        var files = MyFiles.Select(f => new PendingFile(LocalOf(p, f.DepotPath), RelOf(p, f.DepotPath), f.ActionText, f.CanSend, f.Reason, f.BadName)).ToList();
        files.AddRange(BlockedFiles.Select(b => new PendingFile(b.Local, RelOf(p, b.Local), L.T("yeni"), false, L.T("adı kurala uymuyor; sunucuya gitmez"), true)));
        return Reply.Ok(new ChangesReply(true, files, files.Count(f => f.Sendable), BlockedCount));
    }
}
