/*
 * Finds projects newly added to the signed-in account, reacts when a project is picked, chooses
 * and compares project folders, builds settings labels and links, and installs the Unity plugin.
 * LookForNewProjectsAsync turns unseen console workspaces into ProjectItem entries, saves settings
 * and keeps the first one in _newProject, which GoToNewProject and DismissNewProjectNote consume.
 * Picking a project runs CheckAsync, then RefreshServerAsync, then LoadShelvesAsync, after any
 * running check has finished. Most entry points return early while Busy, so they never start
 * alongside another job.
 */
using System.Diagnostics;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Net.Http;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.ConsoleClient;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task RetryPluginUpdateAsync()
    {
        // Retries only when a retry time is recorded for the selected project and that time has
        // passed; while Busy, the retry waits for a later call.
        if (Selected == null || Busy
            || !_pluginRetryAt.TryGetValue(Selected.Setting.ProjectId, out var at)
            || DateTime.UtcNow < at) return;
        await UpdatePluginIfNewerAsync(false);
    }

    /// <summary>
    /// Queued at background priority, so the selection change is handled first and the plugin check
    /// runs afterwards.
    /// </summary>
    private void PluginCheckAfterSelect()
    {
        if (!SignedIn || NeedsSetup || Selected is null || !IsUnrealProject) return;
        // Denetim yanyana çalışır; bitmeden denetlenirse kendi kendine çakışırdı.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await WaitForCheckAsync();
                // Busy is read again after the wait, because the check may have started other
                // work.
                if (!Busy) await UpdatePluginIfNewerAsync(false);
            }
            catch (Exception e) { AppLog.Write("eklenti güncellemesi: " + e.Message); }
        }, DispatcherPriority.Background);
    }

    /// <summary>Burada projen yok, artık varsa olabildiğince çabuk bak.</summary>
    public void CheckProjectsSoon()
    {
        // Throttles lookups: a request arriving sooner than ProjectsNotBefore after the last look
        // is dropped.
        if (DateTimeOffset.Now - _lastProjectsLook < ProjectsNotBefore) return;
        // Releases only when the count is zero, so repeated calls leave at most one pending wake
        // from this method.
        if (_projectsWake.CurrentCount == 0) _projectsWake.Release();
    }

    /// <summary>Yeni bir proje varsa bağlar. Kurmaz; dosyalar kendiliğinden gelmez.</summary>
    public async Task LookForNewProjectsAsync(bool tell)
    {
        if (!SignedIn || Busy) return;
        // Stamped before the request, so a failed lookup also counts toward the throttle.
        _lastProjectsLook = DateTimeOffset.Now;
        try
        {
            var mine = await _console.ProjectIds();
            // The cheap id list is checked first; if every id is already known, including when the
            // list is empty, accounts are not fetched.
            if (mine.All(id => Projects.Any(x => x.Setting.ProjectId == id))) return;

            var accounts = await _console.MyAccounts();
            RememberBilling(accounts);
            // Checked again after the awaits, since a job may have started while the requests were
            // running.
            if (Busy) return;

            var added = new List<ProjectItem>();
            // Projects is searched after each Add, so a workspace listed under two accounts is
            // added only once.
            foreach (var account in accounts.Accounts)
                foreach (var w in account.Workspaces)
                    if (!Projects.Any(p => p.Setting.ProjectId == w.ProjectId))
                    {
                        var item = ItemFrom(account, w);
                        Projects.Add(item);
                        added.Add(item);
                    }
            if (added.Count == 0) return;

            _settings.Save();
            // Only the first new project becomes the target of GoToNewProject, even when several
            // were added.
            _newProject = added[0];
            NewProjectNote = added.Count == 1
                ? L.T("Yeni proje eklendi: {0}. Bilgisayarına kurmak için projeye geç.", added[0].Name)
                : L.T("{0} yeni proje eklendi. Üstteki listeden seçip bilgisayarına kurabilirsin.", added.Count);

            // İşi yapan bunu bekletmesin; bildirim gidene dek gözlem susardı.
            if (tell) Notifier.NewProject(NewProjectNote);
            // Hiçbir projeyi seçmemiş biri yeni projelerini boş ekranda bulmasın.
            if (Selected is null) { Selected = added[0]; ProjectPicked(); }
        }
        catch (Exception e) { AppLog.Write("yeni proje bakılamadı: " + e.Message); }
    }

    [RelayCommand]
    private void GoToNewProject()
    {
        var project = _newProject;
        if (project is not null)
        {
            // Looks the project up again by id; if it is no longer listed, the current selection
            // is kept.
            Selected = Projects.FirstOrDefault(x => x.Setting.ProjectId == project.Setting.ProjectId) ?? Selected;
            ProjectPicked();
        }
        DismissNewProjectNote();
    }

    [RelayCommand]
    private void DismissNewProjectNote()
    {
        NewProjectNote = "";
        _newProject = null;
    }

    /// <summary>Proje aşağı açılırdan ya da listeden değişince bakar.</summary>
    public void ProjectPicked()
    {
        // Fire-and-forget; CheckPickedAsync catches and logs its own exceptions.
        if (!_pickUnchecked || Busy) return;
        _ = CheckPickedAsync();
    }

    private async Task CheckPickedAsync()
    {
        try
        {
            // Birini kurarken öbürüne tıklanınca o atılmasın; gideni bekler.
            while (_checking) await Task.Delay(100);
            // Server and shelf data are loaded only when the check leaves a selected project that
            // needs no setup.
            await CheckAsync();
            if (NeedsSetup || Selected is null) return;
            await RefreshServerAsync();
            await LoadShelvesAsync();
        }
        catch (Exception e) { AppLog.Write("proje okunamadı: " + e.Message); }
    }

    /// <summary>Ayarlardan seçilen klasör direkt proje olarak kabul edilmez.</summary>
    public void ChooseProjectFolder(string picked)
    {
        if (Selected is null) return;
        LocalRoot = ProjectFolderFrom(picked, Selected.Name);
    }

    /// <summary>
    /// Ana ya da sürücü seçilince otomatik alt klasör açar. Boş olmayan bir
    /// klasör seçildiyse proje oraya serpilmez; adıyla kendi klasörü açılır.
    /// </summary>
    public static string ProjectFolderFrom(string picked, string project)
    {
        // Trailing separators are trimmed so that "D:\" becomes "D:", which then equals its
        // trimmed path root and counts as a top-level pick.
        var root = picked.TrimEnd('\\', '/');
        bool top = root.Length == 0 ||
                   string.Equals(Path.GetPathRoot(picked)?.TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase);
        // Characters that are invalid in file names are dropped from the project name, e.g. "A/B"
        // becomes "AB".
        var name = string.Concat(project.Split(Path.GetInvalidFileNameChars()));

        // A drive or root pick gets a subfolder named after the project, e.g. "D:\" with project
        // "Game" gives "D:\Game".
        if (top) return Path.Combine(Path.GetPathRoot(picked) ?? picked, name);
        // A folder already named after the project is used as it is.
        if (string.Equals(Path.GetFileName(root), name, StringComparison.OrdinalIgnoreCase)) return root;
        // A folder that is missing or empty is used directly; a folder with entries gets a
        // project-named subfolder below.
        if (!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any()) return root;
        return Path.Combine(root, name);
    }

    /// <summary>Aynı bilgisayardaki bir projenin klasörüyle çakışıyorsa onun adı.</summary>
    private string? ProjectUsingFolder(ProjectSetting me, string root) =>
        Projects.Where(x => x.Setting.ProjectId != me.ProjectId && FoldersOverlap(x.Setting.LocalRoot, root))
                .Select(x => x.Name).FirstOrDefault();

    public static bool FoldersOverlap(string a, string b)
    {
        // A blank path never overlaps anything.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // The appended separator keeps "C:\Game" from matching "C:\Game2"; equal paths, or one
        // inside the other, count as an overlap.
        var x = Path.GetFullPath(a).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var y = Path.GetFullPath(b).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return x.StartsWith(y, StringComparison.OrdinalIgnoreCase) || y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Developer tools show for operators, or for anyone who has turned developer mode on.
    /// </summary>
    public bool ShowDeveloperTools => IsOperator || _settings.DeveloperMode;
    public string StartupLabel => Os.Mac ? L.T("Bilgisayar açılınca başlat") : L.T("Windows açılınca başlat");
    public string StartupNote => Os.Mac
        ? L.T("PVersion menü çubuğunda bekler; durum ve bildirimler hep güncel kalır.")
        : L.T("PVersion saatin yanında bekler; durum ve bildirimler hep güncel kalır.");

    public string AutoLanguageLabel => Os.Mac ? L.T("Otomatik (sistem dili)") : L.T("Otomatik (Windows dili)");

    public string RootWatermark => Os.Mac
        ? Path.Combine(Os.Home, "PVersion", L.T("Proje"))
        : L.T(@"C:\PVersion\Proje");
    /// <summary>
    /// The P4V option is always shown on Windows; elsewhere only when P4V is installed.
    /// </summary>
    public bool ShowP4V => OperatingSystem.IsWindows() || _p4.P4VInstalled;
    public string NotificationsNote => Os.Mac
        ? L.T("Ekranın köşesinde çıkan kısa haberler.")
        : L.T("Windows'un köşesinde çıkan kısa haberler.");
    // Yayında olan sürüm notu.
    public static string ChangelogUrl => SiteBase
        + (L.English ? "en/changelog.html" : "degisiklikler.html")
        + "#masaustu";
    /// <summary>
    /// The console URL's trailing slash is trimmed so the support path is not joined with a double
    /// slash.
    /// </summary>
    public string SupportUrl => _settings.ConsoleUrl.TrimEnd('/') + "/#/support";

    private void LoadSettingsSection()
    {
        // Maps the stored section name to its index; a null or unknown name falls back to the
        // first section.
        var at = Array.IndexOf(SettingsSections, _settings.SettingsSection ?? "");
        SettingsSection = at < 0 ? 0 : at;
    }

    [RelayCommand]
    private void OpenProjectFolder(ProjectItem item)
    {
        var folder = item?.Setting.LocalRoot;
        if (string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            // Existence is checked first so a missing folder gets its own message instead of a
            // shell error.
            if (!Directory.Exists(folder)) { Say(L.T("Klasör bu bilgisayarda yok: {0}", folder)); return; }
            // Shell execution hands the folder to the system file manager.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception e) { Say(L.T("Klasör açılamadı: {0}", folder + " (" + e.Message + ")")); }
    }

    [RelayCommand]
    private void SelectProject(ProjectItem item)
    {
        if (item is not null) { Selected = item; ProjectPicked(); }
    }
    
    [RelayCommand] private void OpenWebsite() => OpenUrl(WebsiteUrl);
    [RelayCommand] private void OpenSupport() => OpenUrl(SupportUrl);
    [RelayCommand] private void OpenChangelog() => OpenUrl(ChangelogUrl);

    private void OpenUrl(string url)
    {
        // Shell execution opens the URL with the system's default handler; a failure is shown to
        // the user and not rethrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Say(L.T("Bağlantı açılamadı: {0}", e.Message)); }
    }

    // ----------------------------------------- Ayarlar / Unity -----

    public void LookForUnity()
    {
        var root = Selected?.Setting.LocalRoot ?? "";
        UnityButton = L.T("Unity eklentisini kur");

        // Without a root, or when the folder is not detected as a Unity project, install is
        // disabled.
        if (root.Length == 0 || Engine.Detect(root) != EngineKind.Unity)
        {
            UnityLine = L.T("Önce bir Unity projesi seçin.");
            CanInstallUnity = false;
            return;
        }

        var have = UnityPackage.InProject(root);
        var carried = UnityPackage.CarriedVersion();
        // Install is allowed only when a bundled version exists and the project has no plugin or
        // an older one.
        CanInstallUnity = carried is not null && (have is null || have < carried);

        if (have is null) UnityLine = L.T("Eklenti henüz kurulu değil.");
        else if (have < carried)
        {
            UnityLine = L.T("Eklenti {0} kurulu; {1} sürümü hazır.", have, carried!);
            UnityButton = L.T("Unity eklentisini güncelle");
        }
        else UnityLine = L.T("Eklenti {0} kurulu, güncel.", have);
    }

    [RelayCommand]
    private async Task InstallUnityPackageAsync()
    {
        var mine = Selected;
        // Rechecked at run time because the selection may have changed since the button was
        // enabled.
        if (mine is null || Engine.Detect(mine.Setting.LocalRoot) != EngineKind.Unity) return;
        try
        {
            UnityPackage.Install(mine.Setting.LocalRoot);
            UnityNote = L.T("Eklenti projeye eklendi. Unity panelini PVersion menüsünde bulursunuz. Değişikliklerim'den gönderince ekibiniz de alır.");
            Say(UnityNote);
            // Refreshes the plugin line and button to reflect the new install.
            LookForUnity();
            // A status check follows only when signed in, set up, with Perforce installed and
            // nothing else running, so the added plugin files appear.
            if (SignedIn && !NeedsSetup && _p4.Installed && !Busy) await CheckAsync();
        }
        catch (Exception e)
        {
            UnityNote = L.T("Unity eklentisi kurulamadı: {0}", e.Message);
            AppLog.Write("Unity eklentisi kurulamadı: " + e);
        }
    }
}
