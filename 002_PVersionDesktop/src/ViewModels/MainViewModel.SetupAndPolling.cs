/*
 * Sets up the selected project and runs two endless background loops. SetupAsync walks the
 * project's setting through these steps in order: local folder checks, tool installation, server
 * trust, workspace and root, login, a pull, and engine-specific follow-up, reporting progress
 * through SetStatus and Say. PollAsync refreshes assistant status, language and the guide while
 * signed in, then waits six hours. WatchProjectsAsync looks for new projects whenever it is woken
 * or the ProjectsEvery wait ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.ConsoleClient;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task PollAsync()
    {
        while (true)
        {
            if (SignedIn)
            {
                await AssistantStatusAsync();
                await SyncLanguageAsync();
                try
                {
                    // If the help panel is open but still empty after the refresh, the common help
                    // items are filled in.
                    await _guide.Refresh(CancellationToken.None);
                    if (HelpOpen && HelpItems.Count == 0) ShowCommonHelp();
                }
                catch (ConsoleException e) when (e.Status == 404)
                {
                    // Sunucuda rehber henüz yok: sessizce panelsiz çalış.
                }
                catch (Exception e)
                {
                    Say(L.T("Rehber yenilenemedi: {0}", e.Message));
                }
            }
            // The wait also runs when signed out, so signing in is only picked up at the next
            // six-hour pass.
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }

    private async Task SetupAsync()
    {
        var s = Selected?.Setting;
        if (s is null) return;
        try
        {
            Busy = true;
            EndBar();
            // Surrounding spaces go first and quotes second, so ` "C:\Proj" ` becomes `C:\Proj`.
            var root = LocalRoot.Trim().Trim('"');
            if (string.IsNullOrEmpty(root)) throw new Exception(L.T("proje klasörünü seç"));
            // Önce yerel alanlar, ağ hiç yok. Klasör başka projeye aitse orada deneme bile.
            var changed = !string.Equals(root.TrimEnd('\\', '/'), (s.LocalRoot ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            if (changed && ProjectUsingFolder(s, root) is { } taken) throw new Exception(L.T("bu klasörü {0} projesi kullanıyor; başka bir klasör seç", taken));

            // Off Windows the command-line tool is downloaded, and only from an address ending in
            // "/p4".
            if (!OperatingSystem.IsWindows() && !_p4.Installed)
            {
                var dl = await _console.GetDownloads();
                var tool = dl.Tools.FirstOrDefault(t => t.Id == "p4cli");
                var url = tool?.Os.GetValueOrDefault(Os.DownloadName)?.Url;
                if (url is null || !url.EndsWith("/p4", StringComparison.Ordinal))
                    throw new Exception(L.T("araçların indirme adresi bilinmiyor"));
                SetStatus(L.T("Araçlar kuruluyor…"), "muted");
                await _p4.Download(url, new Progress<string>(Say), CancellationToken.None);
                Say(L.T("Araçlar kuruldu."));
            }
            if (OperatingSystem.IsWindows() && !_p4.P4VInstalled)
            {
                var dl = await _console.GetDownloads();
                var p4v = dl.Tools.FirstOrDefault(t => t.Id == "p4v");
                var url = p4v?.Os.GetValueOrDefault("windows")?.Url;
                if (url is null) throw new Exception(L.T("araçların indirme adresi bilinmiyor"));
                SetStatus(L.T("Araçlar kuruluyor…"), "muted");
                await _p4.InstallP4V(url, new Progress<string>(Say), CancellationToken.None);
                Say(L.T("Araçlar kuruldu."));
            }
            if (!_p4.Installed) throw new Exception(L.T("araçlar kuruldu ama p4 bulunamadı; bilgisayarı yeniden başlatıp dene"));

            var trust = await _p4.Trust(s, CancellationToken.None);
            // A failed trust step is only reported; setup carries on.
            if (!trust.Ok) Say(L.T("Sunucu kimliği yazılamadı: {0}", LastLine(trust.Text)));
            Directory.CreateDirectory(root);
            // thisProject is also true when _rootElsewhere names this project, even if the folder
            // text is unchanged.
            var thisProject = changed || _rootElsewhere == s.ProjectId;
            if (Os.MachineTag.Length > 0)
            {
                var ws = await _console.EnsureWorkspace(s.ProjectId);
                // With a machine tag, the workspace name must end in "-" plus that tag, for
                // example "-pc1", or setup stops.
                if (!ws.EndsWith("-" + Os.MachineTag, StringComparison.Ordinal)) throw new Exception(L.T("sunucu bu bilgisayar için ayrı çalışma alanı açamıyor; yöneticin konsolu güncellesin"));
            }
            // The root is sent to the server when the folder belongs to this project or the
            // workspace is per machine.
            if (thisProject || Os.MachineTag.Length > 0)
            {
                await _console.SetWorkspaceRoot(s.ProjectId, root);
                s.LocalRoot = root;
                // The header's project card reads the folder once; a fresh record in the list shows the new one.
                if (Selected is { } shown) Selected = Projects[Projects.IndexOf(shown)] = shown with { };
            }
            // The workspace is saved before login, so it stays recorded even if login below stops
            // setup.
            var created = await _console.EnsureWorkspace(s.ProjectId);
            s.Workspace = created;
            _settings.Save();
            if (!await _p4.LoggedIn(s, CancellationToken.None))
            {
                if (string.IsNullOrEmpty(Password))
                {
                    // Setup returns with NeedsSetup unchanged, so the user types the password and
                    // runs Kur again.
                    NeedPassword = true;
                    SetStatus(L.T("Parolanı yaz, sonra yeniden Kur ve projeyi indir."), "warn");
                    return;
                }
                var login = await _p4.Login(s, Password, CancellationToken.None);
                // The password is cleared right after the attempt, whether or not it succeeded.
                Password = "";
                if (!login.Ok) { SetStatus(P4Service.TrustProblem(login) ? L.T("Sunucunun kimliği doğrulanamadı.") : L.T("Parola kabul edilmedi: {0}", LastLine(login.Text)), "bad"); return; }
                NeedPassword = false;
            }
            // Forget runs only when the folder changed or holds no entries at all.
            if (changed || Directory.GetFileSystemEntries(root).Length == 0) await _p4.Forget(s, CancellationToken.None);
            SetStatus(L.T("Proje indiriliyor…"), "muted");
            (var res, var count) = await PullAsync(s);
            NoteSyncResult(s, res);
            // A null result means the download was stopped; NoteSyncResult above has already
            // recorded it.
            if (res is null)
            {
                SetStatus(L.T("İndirme durduruldu; Kur ya da Güncelle ve aç kaldığı yerden devam eder."), "warn");
                return;
            }
            if (!res.Ok) { SetStatus(L.T("İndirme tamamlanamadı: {0}", LastLine(res.Text)), "bad"); Say(res.Text); return; }
            s.LastSync = DateTimeOffset.Now;
            _settings.Save();
            Say(count == 0 ? L.T("Klasör güncel.") : L.T("{0:N0} dosya indirildi.", count));
            switch (Engine.Detect(s.LocalRoot ?? ""))
            {
                case EngineKind.Unreal:
                    if (P4Service.WriteUnrealSettings(s)) Say(L.T("Unreal bağlantı ayarı yazıldı."));
                    break;
                case EngineKind.Unity:
                    foreach (var line in Engine.UnityAdvice(s.LocalRoot)) Say(line);
                    break;
            }
            if (Engine.SavesWithoutCheckout(s.LocalRoot))
            {
                // O motorda salt okunan her dosyanın kaydı düşer.
                var kilitli = await _p4.MakeWritable(s, CancellationToken.None);
                if (kilitli.Length > 0) Say(kilitli);
            }
            await _p4.SetEnv(s, CancellationToken.None);
            if (_p4.P4VInstalled) Say(_p4.ConfigureP4V(s));
            // Clearing NeedsSetup and _rootElsewhere happens only on this success path; every
            // early return leaves them as they were.
            EndBar();
            NeedsSetup = false;
            _rootElsewhere = null;
            Say(L.T("Hazır: {0} → {1}", s.Name, s.LocalRoot));
            await CheckPickedAsync();
        }
        catch (Exception ex)
        {
            // Any failing step lands here, and the finally block resets Busy for early returns
            // too.
            EndBar();
            SetStatus(L.T("Kurulum takıldı: {0}", ex.Message), "bad");
        }
        finally { Busy = false; }
    }

    private async Task WatchProjectsAsync()
    {
        while (true)
        {
            var woke = await _projectsWake.WaitAsync(ProjectsEvery);
            // The argument is the negation of the wait's result, so a run after a timed-out wait
            // is told apart from one after a wake signal.
            await LookForNewProjectsAsync(!woke);
        }
    }
}
