/*
 * Checks the desktop app's services that don't need a p4 server: language choice, launch flags,
 * file-name checks, engine and version detection, media layouts, previews, trash, saved settings,
 * notifications, and the engine plugin installs and builds. Most tests build their input in a
 * fresh folder from TestSetup.Folder and check the files the service writes, several of them under
 * TestSetup.Home. The class shares the "settings file" collection with other classes, so xUnit
 * doesn't run them in parallel while this one saves and loads the settings file.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Microsoft.Toolkit.Uwp.Notifications;
using PVersion.Desktop;
using PVersion.Desktop.Services;
using SkiaSharp;
using Xunit;

[Collection("settings file")]
public class ServicesTests
{
    [Fact]
    public void LanguageIsPickedAndTextsTranslated()
    {
        // An explicit language wins over the culture after trimming and case folding; "auto" and
        // null fall back to the culture, with tr-TR giving "tr" and de-DE giving "en".
        Assert.Equal("en", L.Pick(" EN ", CultureInfo.GetCultureInfo("tr-TR")));
        Assert.Equal("tr", L.Pick("auto", CultureInfo.GetCultureInfo("tr-TR")));
        Assert.Equal("en", L.Pick(null, CultureInfo.GetCultureInfo("de-DE")));
        Assert.Equal("Submit now", L.Translate("en", "Şimdi gönder"));
        Assert.Equal("Şimdi gönder", L.Translate("tr", "Şimdi gönder"));
        // A text with no entry comes back unchanged, even for English.
        Assert.Equal("yeni metin", L.Translate("en", "yeni metin"));
    }

    [Fact]
    public void LaunchRulesFollowTheArguments()
    {
        // With --updated while another instance is running, every flag is false.
        Assert.Equal(new Launch(false, false, false, false), Launch.From(["--updated"], alreadyRunning: true));
        Assert.Equal(new Launch(true, false, false, false), Launch.From([Launch.Tray], false));
        Assert.Equal(new Launch(true, true, true, true), Launch.From([Launch.Tray, Launch.AfterUpdate], false));
    }

    /// <summary>Run as `dotnet PVersion.Desktop.dll` (as here, under the dotnet host), the entry starts the app itself.</summary>
    [Fact]
    public void AutostartEntryStartsTheAppItself()
    {
        // Set(true) writes an autostart entry under TestSetup.Home; it is read before Set(false)
        // runs.
        Autostart.Set(true);
        var entry = File.ReadAllText(Path.Combine(TestSetup.Home, "config", "autostart", "pversion.desktop"));
        Autostart.Set(false);
        Assert.Contains($"Exec=\"{Path.Combine(AppContext.BaseDirectory, "PVersion.Desktop")}\" --tray", entry);
    }

    [Fact]
    public void NameCheckFindsBadNamesAndRenamesThem()
    {
        var root = TestSetup.Folder();
        Directory.CreateDirectory(Path.Combine(root, "Sahne Çizimi"));
        File.WriteAllText(Path.Combine(root, "Sahne Çizimi", "ok.png"), "x");
        File.WriteAllText(Path.Combine(root, "ağaç#1.txt"), "x");
        File.WriteAllText(Path.Combine(root, "fine.txt"), "x");
        Directory.CreateDirectory(Path.Combine(root, "Saved", "Kötü"));

        var blocked = new List<string>();
        // Spaces and non-ASCII letters are flagged: "ağaç#1.txt" is suggested as "agac_1.txt" and
        // "Sahne Çizimi" as "Sahne Cizimi"; nothing under Saved shows up among the issues.
        var issues = NameCheck.Scan(root, blocked);
        Assert.Equal(["agac_1.txt", "Sahne Cizimi"], issues.Select(i => i.Suggested).Order());
        Assert.Equal(2, blocked.Count);

        var file = issues.Single(i => !i.IsDir);
        // A null result means the rename succeeded.
        Assert.Null(NameCheck.Rename(file));
        Assert.True(File.Exists(Path.Combine(root, "agac_1.txt")));
        File.WriteAllText(Path.Combine(root, "Sahne Çizimi", "ğ.txt"), "x");
        File.WriteAllText(Path.Combine(root, "Sahne Çizimi", "g.txt"), "x");
        // "ğ.txt" would become "g.txt", which already exists, so the rename returns a reason
        // instead of overwriting it.
        var clash = NameCheck.Scan(Path.Combine(root, "Sahne Çizimi")).Single();
        Assert.NotNull(NameCheck.Rename(clash));
    }

    [Fact]
    public void EngineIsDetectedFromTheFolder()
    {
        var unreal = TestSetup.Folder();
        File.WriteAllText(Path.Combine(unreal, "Game.uproject"), "{}");
        var unity = TestSetup.Folder();
        Directory.CreateDirectory(Path.Combine(unity, "Assets"));
        Directory.CreateDirectory(Path.Combine(unity, "ProjectSettings"));
        // A Unity project needs ProjectSettings/ProjectVersion.txt; an Assets folder on its own,
        // as in the plain folder, is detected as no engine.
        File.WriteAllText(Path.Combine(unity, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: 2022.3.1f1");
        var plain = TestSetup.Folder();
        Directory.CreateDirectory(Path.Combine(plain, "Assets"));

        Assert.Equal(EngineKind.Unreal, Engine.Detect(unreal));
        Assert.Equal(EngineKind.Unity, Engine.Detect(unity));
        Assert.Equal(EngineKind.None, Engine.Detect(plain));
    }

    [Fact]
    public void UnrealVersionsParseAndCompareByMajorMinor()
    {
        // The version is taken out of surrounding text, so "UE 5.7.4-preview" gives 5.7.4.
        Assert.Equal("5.7.4", UnrealVersion.Parse("UE 5.7.4-preview")!.Text);
        Assert.Null(UnrealVersion.Parse("none"));
        // The build-version JSON is accepted even with a trailing comma, but a major version given
        // as a string returns null.
        var built = UnrealVersion.ParseBuildVersion("{\"MajorVersion\":5,\"MinorVersion\":4,\"PatchVersion\":2,\"Changelist\":1,}")!;
        Assert.Equal("5.4.2", built.Text);
        // Comparison uses major and minor only, so 5.4.2 equals 5.4 and 5.5 is newer.
        Assert.Equal(0, built.CompareTo(UnrealVersion.Parse("5.4")));
        Assert.True(UnrealVersion.Parse("5.5")!.NewerThan(built));
        Assert.Null(UnrealVersion.ParseBuildVersion("{\"MajorVersion\":\"5\"}"));
    }

    [Fact]
    public void MediaProjectKeepsOriginalsAndCachesLocal()
    {
        var root = TestSetup.Folder();
        Assert.False(MediaProject.IsVideo(root));
        // A fresh folder gets a layout with Turkish names (english: false), and the call returns
        // 6; after that the folder counts as a video project.
        Assert.Equal(6, MediaProject.MakeLayout(root, english: false));
        Assert.True(MediaProject.IsVideo(root));
        Assert.Contains("Orijinaller/", MediaProject.IgnoreRules(root));
        // Originals and the editor's media cache stay local, while the project file itself does
        // not.
        Assert.True(MediaProject.IsLocalOnly(root, Path.Combine(root, "Orijinaller", "a.mov")));
        Assert.True(MediaProject.IsLocalOnly(root, Path.Combine(root, "Proje", "Media Cache", "x.cfa")));
        Assert.False(MediaProject.IsLocalOnly(root, Path.Combine(root, "Proje", "cut.prproj")));
        // The stem is lower-cased with the proxy suffix removed, so "A004-proxy.mp4" gives "a004".
        Assert.Equal("a004", MediaProject.Stem("A004-proxy.mp4"));
        Assert.True(MediaProject.LooksLikeProxy("Shots", "a004_proxy.mov"));
        // A folder named Proxy alone does not make a plainly named file look like a proxy.
        Assert.False(MediaProject.LooksLikeProxy("Shots/Proxy", "a004.mov"));
    }

    [AvaloniaFact]
    public async Task PreviewIsAJpegCappedAt768()
    {
        var file = Path.Combine(TestSetup.Folder(), "big.png");
        using (var bmp = new SKBitmap(1536, 1024))
        using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(file, data.ToArray());

        var jpeg = await Previews.Jpeg(file);
        using var back = SKBitmap.Decode(jpeg);
        // Scaling 1536×1024 so the long side is 768 halves both sides, giving 768×512.
        Assert.Equal((768, 512), (back.Width, back.Height));
        // A missing file returns null instead of throwing.
        Assert.Null(await Previews.Jpeg(file + ".missing"));
    }

    [Fact]
    public void RecycleMovesTheFileToTheTrash()
    {
        var file = Path.Combine(TestSetup.Folder(), "old.txt");
        File.WriteAllText(file, "keep me");
        // Null means the move succeeded; the content shows up under the .Trash folder in the test
        // home.
        Assert.Null(Trash.Recycle(file));
        Assert.False(File.Exists(file));
        Assert.Contains(Directory.GetFiles(Path.Combine(TestSetup.Home, ".Trash")), f => File.ReadAllText(f) == "keep me");
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        var s = AppSettings.Load();
        s.ConsoleUrl = "http://127.0.0.1:1";
        s.Projects["p1"] = new ProjectSetting { ProjectId = "p1", Depot = "Game", LastSync = DateTimeOffset.UnixEpoch };
        s.Save();
        var back = AppSettings.Load();
        // The settings folder lies under the test home, so saving here never touches a real user's
        // settings.
        Assert.StartsWith(TestSetup.Home, AppSettings.Dir);
        Assert.Equal("http://127.0.0.1:1", back.ConsoleUrl);
        Assert.Equal("Game", back.Projects["p1"].Depot);
        Assert.Equal(DateTimeOffset.UnixEpoch, back.Projects["p1"].LastSync);
    }

    [Fact]
    public void NotificationsAreShownAndTheirClicksHeard()
    {
        var heard = new List<string>();
        Notifier.Listen(heard.Add);
        Notifier.Enabled = true;
        Notifier.Waiting("ayse", "hero.png");
        Assert.Contains(ToastNotificationManagerCompat.History.Shown, t => t[0] == "ayse bekliyor: hero.png");
        // Activating with "action=send" is delivered to the listener as ActionSend, and Clear
        // empties the shown history.
        ToastNotificationManagerCompat.Activate("action=send");
        Assert.Equal(Notifier.ActionSend, heard.Last());
        Notifier.Clear();
        Assert.Empty(ToastNotificationManagerCompat.History.Shown);
    }

    [Fact]
    public void UnityPackageIsMirroredIntoTheProject()
    {
        var root = TestSetup.Folder();
        Assert.True(UnityPackage.Install(root) > 0);
        Assert.Equal(UnityPackage.CarriedVersion(), UnityPackage.InProject(root));
        Assert.True(File.Exists(Path.Combine(UnityPackage.FolderIn(root), "Editor", "PVersionBridge.cs.meta")));
        File.WriteAllText(Path.Combine(UnityPackage.FolderIn(root), "left.txt"), "old");
        // After a full install, the one stray file is the only difference between the package and
        // the folder, and the reinstall reports 1.
        Assert.Equal(1, UnityPackage.Install(root));
    }

    [Fact]
    public async Task BlenderAddonIsCopiedToEachBlender()
    {
        BlenderAddon.ConfigRoot = TestSetup.Folder();
        Directory.CreateDirectory(Path.Combine(BlenderAddon.ConfigRoot, "4.1"));
        // With no Blender programs to probe, the install relies only on the version folder 4.1
        // under ConfigRoot.
        BlenderAddon.ProgramsForTests = [];
        var done = await BlenderAddon.InstallAsync();
        Assert.Equal(BlenderAddon.Result.Installed, done.Result);
        var copied = Path.Combine(BlenderAddon.ConfigRoot, "4.1", "scripts", "addons", BlenderAddon.Name);
        Assert.Equal(new Version(1, 0, 0), BlenderAddon.VersionIn(copied));
    }

    [Fact]
    public async Task PluginBuildRunsUnrealsToolAndKeepsThePackage()
    {
        var engine = TestSetup.Folder();
        var root = TestSetup.Folder();
        // The engine comes from the project's EngineAssociation, which is matched against the one
        // known 5.4 install.
        File.WriteAllText(Path.Combine(root, "Game.uproject"), "{\"EngineAssociation\": \"5.4\"}");
        var (target, reason) = PluginBuild.Resolve(root, [new UnrealTools.Install("5.4", engine)]);
        Assert.Null(reason);
        var plan = PluginBuild.MakePlan(target!.EngineDir, target.Version, null, TestSetup.Folder());
        Assert.True(File.Exists(plan.Plugin));

        var args = new List<string>();
        // The runner delegate stands in for Unreal's tool: it records the arguments, fakes a
        // successful package with a DLL, and reports a success line that must end up in the build
        // log.
        var built = await PluginBuild.Run(plan, null, default, (psi, line, _) =>
        {
            args.AddRange(psi.ArgumentList);
            Directory.CreateDirectory(Path.Combine(plan.Package, "Binaries", "Win64"));
            File.Copy(plan.Plugin, Path.Combine(plan.Package, "PVersion.uplugin"));
            File.WriteAllText(Path.Combine(plan.Package, "Binaries", "Win64", "PVersion.dll"), "x");
            line("BUILD SUCCESSFUL");
            return Task.FromResult(0);
        }, 4);
        Assert.True(built.Ok);
        Assert.Contains("-Plugin=" + plan.Plugin, args);
        Assert.Contains("BUILD SUCCESSFUL", File.ReadAllText(built.Log));
        var cache = TestSetup.Folder();
        // A package stored for 5.4 is found again when asked for 5.4.2, because the cache matches
        // on major and minor.
        Assert.Equal(PluginBuild.Store(plan.Package, "5.4", cache), PluginBuild.Cached("5.4.2", cache, TestSetup.Folder()));

        var crashed = await PluginBuild.Run(plan, null, default, (_, line, _) =>
        {
            line("UnrealHeaderTool: Unhandled exception");
            return Task.FromResult(3);
        }, 2);
        // Exit code 3 together with an UnrealHeaderTool exception line marks the failure as a
        // header tool crash that may be retried, and the failure note names the tool.
        Assert.True(crashed is { Ok: false, Retryable: true, UhtCrash: true });
        Assert.Contains("UnrealHeaderTool", PluginBuild.FailureNote(crashed, sent: false));
    }
}
