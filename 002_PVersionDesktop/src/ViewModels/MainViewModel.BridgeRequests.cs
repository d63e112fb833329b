using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using P4Service = PVersion.Desktop.Services.P4Service;
using PluginUpdate = PVersion.Desktop.Services.PluginUpdate;
using UnrealTools = PVersion.Desktop.Services.UnrealTools;
using UnrealPlugin = PVersion.Desktop.Services.UnrealPlugin;
using Reply = PVersion.Desktop.Services.Bridge.Reply;
using SendRequest = PVersion.Desktop.Services.Bridge.SendRequest;
using MarkRequest = PVersion.Desktop.Services.Bridge.MarkRequest;


namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    internal IEnumerable<UnrealTools.Install> UnrealInstallsForBuild { get; set; }

    /// <summary>The editor that has this project open, by what its project looks like: an .uproject speaks for Unreal, a .blend
    /// for Blender and a ProjectVersion.txt for Unity.</summary>
    internal static string EditorOf(string path) =>
        path.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase) ? "Unreal"
        : path.EndsWith(".blend", StringComparison.OrdinalIgnoreCase) ? "Blender"
        : Path.GetFileName(path).Equals("ProjectVersion.txt", StringComparison.OrdinalIgnoreCase) ? "Unity"
        : L.T("Düzenleyici");

    /// <summary>Stands in for the P4 lookup of one depot file's facts, so a test can answer without a server.</summary>
    internal Func<string, P4Service.FileFacts> BridgeFacts { get; set; }

    /// <summary>Marks an editor has written, taken somewhere those marks never land, so a test can read one instead of the
    /// console.</summary>
    internal Func<ConsoleClient.FileMark, ConsoleClient.FileMark> BridgeMarkSink { get; set; }

    /// <summary>What the depot says about one file; null when P4 could not be asked.</summary>
    private async Task<P4Service.FileFacts> FactsForBridge(ProjectSetting p, string depot)
    {
        if (BridgeFacts is { } fake) return fake(depot);
        try { return await _p4.FactsOf(p, depot, CancellationToken.None); }
        catch (Exception ex) { AppLog.Write("dosya bilgisi alınamadı: " + ex.Message); return null; }
    }

    private async Task<List<ConsoleClient.FileMark>> MarksOfFile(ProjectSetting p, string depot)
    {
        var marks = FilesMarks is { } fake ? fake(depot) : await _console.Marks(p.ProjectId, depot, default);
        // The console may answer with marks for other paths; only exact matches on this depot file
        // are kept, newest revision first.
        return marks.Where(m => string.Equals(m.DepotFile, depot, StringComparison.OrdinalIgnoreCase)).OrderByDescending(m => m.Rev).ToList();
    }

    internal async Task<Reply> BridgeMarkAsync(string uproject, MarkRequest req)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (NotReady() is { } notReady) return notReady;

        var p = item.Setting;
        if (!InProject(p, req.File ?? "", out var depot, out _)) return Reply.Error(400, "outside_project", L.T("Dosya bu projenin klasöründe değil."));
        var rel = RelOf(p, depot);
        var status = req.Status ?? "";
        var facts = await FactsForBridge(p, depot);
        // The revision marked is the one this PC has synced; when nothing is synced it falls back
        // to the head, e.g. HaveRev 0 and HeadRev 7 marks #7. With no facts or no revision at all
        // the file was never submitted, so there is nothing to mark.
        var rev = facts is null ? 0 : facts.HaveRev > 0 ? facts.HaveRev : facts.HeadRev;
        if (rev <= 0) return Reply.Ok(new MarkReply(false, rel, 0, "", "", L.T("Bu dosya henüz sunucuda yok; önce gönder.")));
        try
        {
            // A mark already on that revision is reused so its other fields go back to the console
            // unchanged; only the status is replaced. Without one, a fresh mark is built for this
            // file and revision.
            var body = (await MarksOfFile(p, depot)).FirstOrDefault(m => m.Rev == rev) ?? new ConsoleClient.FileMark { DepotFile = depot, Rev = rev };
            body.DepotFile = depot;
            // An empty status is sent as is and reads as removing the mark, which is why the
            // message below tells the two apart.
            body.Status = status;
            var saved = BridgeMarkSink is { } sink ? sink(body) : await _console.SetMark(p.ProjectId, body, default);
            var label = StatusLabel(saved.Status);
            Say(status.Length == 0 ? L.T("{0} eklentisinden durum kaldırıldı: {1}", EditorOf(uproject), rel) : L.T("{0} eklentisinden durum verildi: {1} → {2}", EditorOf(uproject), rel, label));
            return Reply.Ok(new MarkReply(true, rel, rev, saved.Status, label, ""));
        }
        catch (Exception ex) { return Reply.Ok(new MarkReply(false, rel, rev, "", "", L.T("Durum kaydedilemedi: {0}", ex.Message))); }
    }

    [RelayCommand]
    private async Task InstallUnrealPluginAsync()
    {
        if (Selected is null || Busy) return;
        var p = Selected.Setting;
        if (P4Service.UnrealOpenOn(p))
        {
            PluginNote = L.T("Unreal açık; eklentiyi kurmak için önce Unreal'ı kapat.");
            SetStatus(PluginNote, "warn");
            return;
        }
        try
        {
            Busy = true;
            var root = p.LocalRoot;
            var packages = PluginPackagesDir;

            // No project file or no version found for it leaves version null, and then no package
            // is downloaded and the trial check is skipped.
            var version = UnrealTools.ProjectFile(root) is { } uproject ? UnrealPlugin.VersionFor(uproject) : null;

            var page = await PluginOfferAsync(p);
            var offer = page.best;
            if (offer is not null && version is not null)
            {
                try
                {
                    // A downloaded package replaces the local packages folder only when it names
                    // one; otherwise the earlier folder stays.
                    if (await PluginUpdate.Download(_console, version!, offer, PluginDownloadDir ?? PluginBuild.DownloadRoot, CancellationToken.None) is { } got) packages = got.PackagesDir ?? packages;
                }
                catch (Exception ex) { AppLog.Write("eklenti konsoldan alınamadı: " + ex.Message); }
            }
            else if (version is not null && UnrealPlugin.PackageFor(packages ?? UnrealPlugin.PackagesDir, version) is null)
            {
                // No offer and no local package: one try of the console's own copy before giving up.
                try
                {
                    var zip = Path.Combine(Path.GetTempPath(), $"PVersion-plugin-{version}-{Guid.NewGuid():N}.zip");
                    if (await _console.DownloadPlugin(version!, zip, default))
                    {
                        if (await Task.Run(() => PluginBuild.Unpack(zip, version!, null))) packages = PluginBuild.DownloadRoot;
                        // The temporary zip is removed on a best-effort basis; a failed delete
                        // must not stop the install.
                        try { File.Delete(zip); } catch { }
                    }
                }
                catch (Exception ex) { AppLog.Write("eklenti konsoldan alınamadı: " + ex.Message); }
            }

            // A test build compiled on this PC is newer than the package about to be installed: ask first, and go ahead when
            // the button is pressed again within two minutes.
            if (version is not null && UnrealPlugin.IsTestInstall(root))
            {
                var mine = PluginUpdate.ReadVersion(PluginUpdate.PluginDir(root));
                if (mine is not null)
                {
                    var packageDir = UnrealPlugin.PackageFor(packages ?? UnrealPlugin.PackagesDir, version);
                    if (packageDir is not null)
                    {
                        var theirs = PluginUpdate.ReadVersion(packageDir);
                        // The two-minute window comes from _replaceTrialAskedAt: the first press
                        // sets it and returns, and a second press within two minutes falls through
                        // to install over the trial build.
                        if (theirs is not null && theirs.Version < mine.Version && DateTime.UtcNow - _replaceTrialAskedAt > TimeSpan.FromMinutes(2))
                        {
                            _replaceTrialAskedAt = DateTime.UtcNow;
                            PluginNote = L.T("Bu projede bu bilgisayarda derlenmiş deneme eklentisi {0} var; kurulacak olan daha eski ({1}). Deneme sürümünü silip {1} kurmak istiyorsan 'Unreal eklentisini kur'a yeniden bas.", mine.Text, theirs.Text);
                            SetStatus(PluginNote, "warn");
                            return;
                        }
                    }
                }
            }
            // Cleared on every path that goes on to install, so the next time an older package
            // meets a trial build the user is asked again.
            _replaceTrialAskedAt = DateTime.MinValue;

            var outcome = await Task.Run(() => UnrealPlugin.Install(root, packages, false));
            ShowInstalledPlugin(p);
            PluginNote = outcome.Result == UnrealPlugin.Result.NotReady ? outcome.Message + " " + L.T("Bu bilgisayarda Visual Studio varsa 'Bu bilgisayarda derle ve kur' ile derleyip deneyebilirsin.") : outcome.Message;
            Say(outcome.Message);
            // Installed and AlreadyInstalled show as ok, Failed as bad, and every other result,
            // NotReady included, as muted.
            SetStatus(outcome.Message, outcome.Result == UnrealPlugin.Result.Installed || outcome.Result == UnrealPlugin.Result.AlreadyInstalled ? "ok" : outcome.Result == UnrealPlugin.Result.Failed ? "bad" : "muted");

            if (outcome.Result is UnrealPlugin.Result.Installed or UnrealPlugin.Result.AlreadyInstalled)
            {
                try
                {
                    // When the install changed nothing but plugin binaries were newly opened in
                    // P4, a check refreshes the pending list; a changed install is checked below
                    // instead, so the check is not run twice.
                    if (await _p4.OpenPluginBinaries(p, CancellationToken.None) > 0 && !outcome.Changed)
                    {
                        await CheckAsync();
                    }
                }
                catch (Exception ex) { AppLog.Write("eklenti dosyaları eklenemedi: " + ex.Message); }
            }

            if (outcome.Changed) await CheckAsync();
        }
        catch (Exception ex)
        {
            PluginNote = L.T("Unreal eklentisi kurulamadı: {0}", ex.Message);
            SetStatus(PluginNote, "bad");
        }
        finally { Busy = false; }
    }

    /// <summary>The bridge pull. The same core as the button, under the same busy check, so a pull cannot start while the user
    /// is submitting.</summary>
    internal async Task<Reply> BridgePullAsync(string uproject)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (Busy) return BusyReply();

        // Make this project the selected one first: pulling into the wrong folder is worse than a slow pull.
        await UseProjectAsync(item, EditorOf(uproject));
        if (NotReady() is { } notReady) return notReady;
        if (Busy) return BusyReply();

        var p = item.Setting;

        try
        {
            Busy = true;
            // Without an open session nothing is pulled and the plugin is told "login" so it can
            // ask the user to sign in.
            if (!await SessionOpenAsync(p)) return Reply.Ok(new PullReply(false, 0, 0, Array.Empty<string>(), false, "login", Status));

            Say(L.T("{0} eklentisinden güncel alma istendi.", EditorOf(uproject)));
            SetStatus(L.T("Sunucudan güncel alınıyor…"), "muted");
            var (r, n) = await PullAsync(p);
            NoteSyncResult(p, r);
            // A null result means the pull was stopped rather than failed; "stopped" with the
            // resume flag set lets the plugin say it can be continued.
            if (r is null)
            {
                SetStatus(L.T("Güncel alma durduruldu; Güncelle ve aç kaldığı yerden devam eder."), "warn");
                return Reply.Ok(new PullReply(false, 0, 0, Array.Empty<string>(), true, "stopped", Status));
            }
            var failed = r.Ok ? new List<string>() : P4Service.SyncFailures(r);
            if (r.Ok)
            {
                // LastSync is only moved forward and saved on a fully clean pull, never on a
                // partial one.
                p.LastSync = DateTimeOffset.Now;
                _settings.Save();
                SetStatus(n == 0 ? L.T("Güncel.") : L.T("{0:N0} dosya güncellendi.", n), "ok");
                Say(n == 0 ? L.T("Her şey güncel.") : L.T("{0:N0} dosya güncellendi.", n));
            }
            else if (failed.Count > 0)
            {
                // The sync reported what it could not write (almost always a file still open in the editor asking for it).
                SetStatus(L.T("{0:N0} dosya güncellendi; {1} dosya yazılamadı ({2} içinde açık olabilir).", n, failed.Count, EditorOf(uproject)), "warn");
            }
            else
            {
                // The sync itself failed.
                Say(Clip(r.Text));
                SetStatus(L.T("Güncel alınamadı: {0}", LastLine(r.Text)), "bad");
            }
            await RefreshServerAsync();

            // The depot paths that could not be written, as paths inside the project.
            var files = failed.Select(l => RelOf(p, P4Service.FailureFile(l))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The reason code is empty on success, "files_not_written" when only some files
            // failed, and "failed" when the sync itself failed.
            return Reply.Ok(new PullReply(r.Ok, n, failed.Count, files, false, r.Ok ? "" : failed.Count > 0 ? "files_not_written" : "failed", Status));

        }
        catch (Exception ex)
        {
            SetStatus(L.T("Güncel alınamadı: {0}", ex.Message), "bad");
            return Reply.Ok(new PullReply(false, 0, 0, Array.Empty<string>(), false, "failed", Status));
        }
        finally { Busy = false; }
    }

    /// <summary>Sends what an editor saved without the user choosing anything. An empty list means the editor could not say
    /// what was saved, so everything it currently has out is sent, as the Send button sends it.</summary>
    internal async Task<Reply> BridgeSendAsync(string uproject, SendRequest req)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        if (Busy) return BusyReply();
        await UseProjectAsync(item, EditorOf(uproject));    // bound the project before anything is read
        if (NotReady() is { } notReady) return notReady;
        if (Busy) return BusyReply();

        var p = item.Setting;
        // What the editor could name is what gets sent, each file with its .meta.
        var only = req.Files is { Count: > 0 } files
            ? OnlyWithMeta(files.Select(x => DepotOf(p, x)))
            : null;             // null: send everything this editor currently has out

        Say(only is null ? L.T("{0} eklentisinden gönderim istendi.", EditorOf(uproject)) : L.T("{0} eklentisinden {1} dosyanın gönderimi istendi.", EditorOf(uproject), req.Files.Count));
        var outcome = await SendCoreAsync(new EditorSend(req.Description, req.IncompleteOk, only));

        // Held paths are turned back into project-relative paths so the plugin can show them
        // against its own files.
        return Reply.Ok(new SendReply(outcome.Ok, outcome.Sent, outcome.Held.Select(h => new HeldFile(RelOf(p, h.DepotPath), h.Reason)).ToList(),
            BlockedCount, outcome.NeedsConfirm, outcome.NeedsConfirm ? BlockedCount : 0, outcome.Message, outcome.Change));
    }

    /// <summary>A file and its .meta travel together: each path brings its .meta, and each .meta brings its file.</summary>
    internal static HashSet<string> OnlyWithMeta(IEnumerable<string> depotPaths)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in depotPaths)
        {
            paths.Add(d);
            // A ".meta" path brings its asset by dropping the five-character suffix, e.g.
            // "//d/a.png.meta" also adds "//d/a.png"; any other path adds its ".meta". The set
            // ignores case, so a pair named twice is kept once.
            if (d.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) paths.Add(d[..^5]);
            else paths.Add(d + ".meta");
        }
        return paths;
    }

    /// <summary>The app is one window, so the editor asks for a tab rather than for a screen: it already has a project open and
    /// only wants its own files. Reported back, because a project that is not in the app cannot be made to appear and the
    /// plugin should say so instead of waiting.</summary>
    internal Reply BridgeFocus(string uproject, string tab)
    {
        var item = ProjectFor(uproject);
        if (item is not null && !IsSelected(item) && !Busy)
        {
            // Focus is about the project the editor has open.
            Selected = item;
            // The check only runs when the app can reach P4; otherwise the selection alone
            // changes.
            if (SignedIn && !NeedsSetup && _p4.Installed) _ = CheckAsync();
        }
        // Unknown tab names keep the current tab, and the tab only changes while a project view is
        // showing.
        if (ShowProject) NavIndex = tab switch { "changes" => NavChanges, "server" => NavHistory, "team" => NavTeam, "names" => NavNames, _ => NavIndex };
        FocusRequested?.Invoke();
        // thisProject tells the plugin whether its project is now the selected one; it stays false
        // for an unknown project, or when Busy kept the selection from changing.
        return Reply.Ok(new { acted = true, thisProject = item is not null && IsSelected(item) });
    }
}
