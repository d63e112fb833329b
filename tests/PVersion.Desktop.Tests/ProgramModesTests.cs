using System.Text.Json;
using System.Xml.Linq;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using Xunit;

/// <summary>
/// The command-line modes of Program.cs that no other test runs, through the service or view model they call.
/// The view model saves the settings file, so these share a collection with the other tests that touch it.
/// </summary>
[Collection("settings file")]
public class ProgramModesTests
{
    [Fact]
    public void P4VConfigPointsP4VAtTheProjectKeepingTheRecentOnes()
    {
        var p4 = new P4Service(new AppSettings());
        Assert.Equal(L.T("P4V bu projeye bağlanacak şekilde ayarlandı."),
            p4.ConfigureP4V(new ProjectSetting { Port = "ssl:a:1666", User = "ayse", Workspace = "ws1" }));
        p4.ConfigureP4V(new ProjectSetting { Port = "ssl:b:1666", User = "ayse", Workspace = "ws2" });

        var conn = XDocument.Load(Path.Combine(TestSetup.Home, ".p4qt", "ApplicationSettings.xml")).Root!
            .Elements("PropertyList").Single(e => (string?)e.Attribute("varName") == "Connection");
        Assert.Equal("ssl:b:1666, ayse, ws2",
            conn.Elements("String").Single(e => (string?)e.Attribute("varName") == "LastRemoteConnection").Value);
        Assert.Equal(["ssl:b:1666, ayse, ws2", "ssl:b:1666, ayse", "ssl:a:1666, ayse, ws1", "ssl:a:1666, ayse"],
            conn.Elements("StringList").Single(e => (string?)e.Attribute("varName") == "RecentConnections")
                .Elements("String").Select(s => s.Value));
    }

    /// <summary>
    /// --install-project then --status: a project the console lists is set up from the p4 server, and a later run
    /// shows the local edit as my change and the team's submit on the server.
    /// </summary>
    [Fact]
    public async Task InstallProjectThenStatusShowTheWork()
    {
        var port = "m" + Guid.NewGuid().ToString("N")[..12];
        var servers = Path.Combine(TestSetup.Home, "p4");
        Environment.SetEnvironmentVariable("P4STUB_ROOT", servers);
        Directory.CreateDirectory(Path.Combine(servers, port));
        File.WriteAllText(Path.Combine(servers, port, "users.json"), """{"ayse": {"Password": "pw-ayse"}, "mert": {"Password": "pw-mert"}}""");

        // mert has sent the first file
        var p4 = new P4Service(new AppSettings { P4Exe = P4Test.Exe });
        var mert = new ProjectSetting { Port = port, User = "mert", Workspace = "mert-pc", Depot = "Game", LocalRoot = TestSetup.Folder() };
        Assert.True((await p4.Login(mert, "pw-mert")).Ok);
        Assert.True((await p4.Run(mert, $"Client: mert-pc\nOwner: mert\nRoot: {mert.LocalRoot}\nView:\n\t//Game/... //mert-pc/...", default, "client", "-i")).Ok);
        File.WriteAllText(Path.Combine(mert.LocalRoot, "readme.txt"), "from mert");
        Assert.True((await p4.ReconcileNow(mert)).Ok);
        Assert.True((await p4.SubmitFiles(mert, "first files", ["//Game/readme.txt"])).Ok);

        var dir = TestSetup.Folder();
        var seed = Path.Combine(dir, "seed.json");
        File.WriteAllText(seed, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["p4_exe"] = P4Test.Exe,
            ["users"] = new[] { new { id = "u1", email = "ayse@studio.test", name = "Ayşe", p4_user = "ayse", p4_password = "pw-ayse" } },
            ["orgs"] = new[] { new { id = "o1", name = "Studio", owner = "u1", billing = new { state = "active" } } },
            ["projects"] = new[] { new { id = "p1", name = "Game", org = "o1", p4_port = port, depot = "Game" } },
            ["accounts"] = new[] { new { user = "u1", project = "p1" } },
        }));
        await using var console = ConsoleStub.Stub.Build(["--urls", "http://127.0.0.1:0", "--seed", seed]);
        await console.StartAsync();
        var settings = new AppSettings { ConsoleUrl = console.Urls.First(), P4Exe = P4Test.Exe };
        settings.ApiToken = await new ConsoleClient(settings).PollDevice((await new ConsoleClient(settings).StartDevice()).Code);

        // --install-project p1 <folder> <password>, as Program.cs runs it
        var root = Path.Combine(dir, "Game");
        var vm = NewVm(settings);
        var log = new List<string>();
        vm.Log.CollectionChanged += (_, e) => log.AddRange(e.NewItems!.Cast<string>());
        await vm.Ready;
        vm.Selected = vm.Projects.Single(x => x.Setting.ProjectId == "p1");
        vm.LocalRoot = root;
        vm.Password = "pw-ayse";
        await vm.InstallProjectCommand.ExecuteAsync(null);
        Assert.NotEqual("bad", vm.StatusTone);
        Assert.Equal("from mert", File.ReadAllText(Path.Combine(root, "readme.txt")));
        Assert.NotEmpty(log);

        // --status p1 in a later run
        File.SetAttributes(Path.Combine(root, "readme.txt"), FileAttributes.Normal);
        File.WriteAllText(Path.Combine(root, "readme.txt"), "mine");
        var again = NewVm(settings);
        await again.Ready;
        again.Selected = again.Projects.Single(x => x.Setting.ProjectId == "p1");
        await again.CheckCommand.ExecuteAsync(null);
        await again.RefreshServerCommand.ExecuteAsync(null);
        Assert.Equal("//Game/readme.txt", Assert.Single(again.MyFiles).DepotPath);
        Assert.Equal(("mert", "first files"), (Assert.Single(again.ServerChanges).User, again.ServerChanges[0].Short));
        // the edit compares with the revision it started from, beside its local file
        await again.CompareCommand.ExecuteAsync(again.MyFiles[0]);
        Assert.Equal((Path.Combine(root, "readme.txt"), 1), (again.CompareLocal, again.CompareRev));
        await console.StopAsync();
    }

    /// <summary>--try fixnames renames what the app may rename and leaves Unreal's assets to Unreal.</summary>
    [Fact]
    public void TryFixnamesLeavesUnrealAssetsToUnreal()
    {
        var root = TestSetup.Folder();
        File.WriteAllText(Path.Combine(root, "Game.uproject"), "{}");
        Directory.CreateDirectory(Path.Combine(root, "Content"));
        File.WriteAllText(Path.Combine(root, "Content", "Kılıç.uasset"), "a");
        File.WriteAllText(Path.Combine(root, "Şablon.txt"), "t");
        new AppSettings { Language = "tr", Projects = { ["fx"] = new ProjectSetting { ProjectId = "fx", LocalRoot = root } } }.Save();

        PVersion.Desktop.Program.Main(["--try", "fx", "fixnames"]);
        Assert.True(File.Exists(Path.Combine(root, "Content", "Kılıç.uasset")));
        Assert.True(File.Exists(Path.Combine(root, "Sablon.txt")));
    }

    static MainViewModel NewVm(AppSettings settings)
    {
        var api = new ConsoleClient(settings);
        return new MainViewModel(settings, api, new P4Service(settings), new Updater(api, settings));
    }
}
