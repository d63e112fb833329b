using System.IO.Compression;
using System.Text.Json;
using PVersion.Desktop.Services;
using Xunit;

/// <summary>The console stand-in (stubs/console) on a free loopback port, started from a seed of the test's own.</summary>
public sealed class ConsoleStandIn : IAsyncLifetime
{
    /// <summary>
    /// Holds the seed, the app download and plugin.zip. The seed's plugin entry names plugin.zip
    /// only by its bare file name.
    /// </summary>
    public string Dir = TestSetup.Folder();
    public string AppFile => Path.Combine(Dir, "PVersion-9.9.0.zip");
    /// <summary>
    /// Stays empty until InitializeAsync has started the server and read back the address it bound.
    /// </summary>
    public string Url = "";
    private Microsoft.AspNetCore.Builder.WebApplication? _app;

    /// <summary>
    /// Builds a minimal plugin archive: a PVersion.uplugin whose Version is the given number and
    /// whose VersionName is "1." followed by it (7 gives "1.7"), plus an empty DLL entry under
    /// Binaries/Win64. It is used both for the published plugin and for the build the last test
    /// uploads.
    /// </summary>
    public static void PluginZip(string file, int version)
    {
        using var z = ZipFile.Open(file, ZipArchiveMode.Create);
        using (var w = new StreamWriter(z.CreateEntry("PVersion/PVersion.uplugin").Open()))
            w.Write($"{{ \"Version\": {version}, \"VersionName\": \"1.{version}\", }}");
        z.CreateEntry("PVersion/Binaries/Win64/PVersion.dll").Open().Dispose();
    }

    public async Task InitializeAsync()
    {
        // The update test later compares downloads with these exact bytes, and it overwrites and
        // restores them.
        File.WriteAllText(AppFile, "the new app");
        PluginZip(Path.Combine(Dir, "plugin.zip"), 7);
        var seed = Path.Combine(Dir, "seed.json");
        File.WriteAllText(seed, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["users"] = new[] { new { id = "u1", email = "ayse@studio.test", name = "Ayşe", p4_user = "ayse" } },
            ["orgs"] = new[] { new { id = "o1", name = "Studio", owner = "u1", ai = true } },
            ["projects"] = new[] { new { id = "p1", name = "Game", org = "o1", p4_port = "game", depot = "Game", ai_tags = new object[]
            {
                new { depot_file = "//Game/Props/sword_rack.png", rev = 1, objects = new[] { "rack" } },
                new { depot_file = "//Game/Art/hero.png", rev = 3, objects = new[] { "knight", "sword" }, en = new { description = "A knight." } },
            } } },
            ["accounts"] = new[] { new { user = "u1", project = "p1" } },
            ["guide"] = new
            {
                entries = new[] { new { id = "pw", title = "Parola soruluyor", explanation = "Oturum kapandı.", steps = "Parolanı yaz", keywords = new[] { "password" }, action = "setup" } },
                actions = new { setup = "Kur" },
            },
            ["desktop"] = new { version = "9.9.0", files = new Dictionary<string, string> { [Os.DownloadName] = AppFile } },
            ["plugins"] = new Dictionary<string, string> { ["5.4"] = "plugin.zip" },
        }));
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // from app.Urls after StartAsync has run.
        var app = ConsoleStub.Stub.Build(["--urls", "http://127.0.0.1:0", "--seed", seed]);
        await app.StartAsync();
        Url = app.Urls.First();
        _app = app;
    }

    public async Task DisposeAsync()
    {
        // Assumes InitializeAsync has succeeded; _app is null otherwise.
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>A client signed in the way the app does it: device code, then the token it is approved with.</summary>
    public async Task<ConsoleClient> SignedIn()
    {
        // The token from the approved device code is put on the same settings object the client
        // was built with, and that client is then returned for the authorised calls.
        var settings = new AppSettings { ConsoleUrl = Url };
        var console = new ConsoleClient(settings);
        settings.ApiToken = await console.PollDevice((await console.StartDevice()).Code);
        return console;
    }
}

public class ConsoleClientTests(ConsoleStandIn stub) : IClassFixture<ConsoleStandIn>
{
    [Fact]
    public async Task SignInGivesTheSeedUserAndLogoutEndsIt()
    {
        var console = await stub.SignedIn();
        var me = await console.GetMe();
        // Id, email and name are the seed's u1 entry, with the non-ASCII "ş" kept.
        Assert.Equal(("u1", "ayse@studio.test", "Ayşe"), (me.User.Id, me.User.Email, me.User.Name));

        // After logout the same client's token is no longer accepted, and the server's status and
        // message come back on ConsoleException.
        await console.Logout();
        var e = await Assert.ThrowsAsync<ConsoleException>(() => console.GetMe());
        Assert.Equal((401, "not signed in"), (e.Status, e.Message));
    }

    [Fact]
    public async Task AccountsAndProjectsAnswerUnpaid()
    {
        var console = await stub.SignedIn();
        var account = Assert.Single((await console.MyAccounts()).Accounts);
        // The P4 port and user come from the seed's p4_port and p4_user. The one workspace is
        // expected to be the p4 user, an underscore and the project id: "ayse" and "p1" give
        // "ayse_p1".
        Assert.Equal(("game", "ayse", "ayse_p1"), (account.P4Port, account.User, Assert.Single(account.Workspaces).Workspace));
        // The seed sets no billing at all, and the account is expected to report it as expired.
        Assert.Equal("expired", account.Billing!.State);
        Assert.Equal(["p1"], await console.ProjectIds());
    }

    [Fact]
    public async Task MarksAndMilestonesAreKept()
    {
        var console = await stub.SignedIn();
        await console.SetMark("p1", new ConsoleClient.FileMark { DepotFile = "//Game/Art/a.png", Rev = 3, Status = "review", Tags = ["hero"] });
        var mark = Assert.Single(await console.Marks("p1", "//Game/Art"));
        Assert.Equal(("review", "hero", "Ayşe"), (mark.Status, Assert.Single(mark.Tags), mark.UpdatedBy));
        // Setting a mark with no status and no tags removes it, so the prefix listing becomes
        // empty rather than keeping a blank mark.
        await console.SetMark("p1", new ConsoleClient.FileMark { DepotFile = "//Game/Art/a.png", Rev = 3 });
        Assert.Empty(await console.Marks("p1", "//Game/Art"));

        var m = await console.AddMilestone("p1", "Alpha", "ilk", 12);
        Assert.Contains(await console.Milestones("p1"), x => x.Id == m.Id && x.Change == 12);
        await console.DeleteMilestone("p1", m.Id);
        Assert.DoesNotContain(await console.Milestones("p1"), x => x.Id == m.Id);
        // A second delete of the same milestone gives 404, not a silent success.
        Assert.Equal(404, (await Assert.ThrowsAsync<ConsoleException>(() => console.DeleteMilestone("p1", m.Id))).Status);
    }

    [Fact]
    public async Task ReviewNotesAreAddedResolvedAndDeleted()
    {
        var console = await stub.SignedIn();
        var first = await console.AddNote("p1", "//Game/Film/cut.mp4", 2, "renk", null, "");
        var second = await console.AddNote("p1", "//Game/Film/cut.mp4", 2, "ses", 1500, "");
        // A note added with no time position reports AtMs as -1, while 1500 is kept as given.
        Assert.Equal((-1, 1500), (first.AtMs, second.AtMs));
        // OpenNotes counts unresolved notes per file under the prefix.
        Assert.Equal(2, (await console.OpenNotes("p1", "//Game/Film"))["//Game/Film/cut.mp4"]);

        Assert.True((await console.ResolveNote("p1", first.Id, true)).Resolved);
        Assert.Equal(1, (await console.OpenNotes("p1", "//Game/Film"))["//Game/Film/cut.mp4"]);
        await console.DeleteNote("p1", second.Id);
        Assert.Equal([first.Id], (await console.Notes("p1", "//Game/Film/cut.mp4")).Select(n => n.Id));
        // Only the resolved first note is left, so the file drops out of OpenNotes instead of
        // showing a count of 0.
        Assert.Empty(await console.OpenNotes("p1", "//Game/Film"));
    }

    [Fact]
    public async Task PreviewsComeBackAsStored()
    {
        var console = await stub.SignedIn();
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        // The depot path contains a space, and the asserts below expect it back unchanged.
        await console.PutPreview("p1", "//Game/Art/b c.png", 4, jpeg);
        Assert.Contains((await console.Previews("p1", "//Game/Art")).Previews, p => p.DepotFile == "//Game/Art/b c.png" && p.Rev == 4);
        Assert.Equal(jpeg, await console.PreviewImage("p1", "//Game/Art/b c.png", 4));
        // Revision 5 was never stored, so the client gives null instead of throwing.
        Assert.Null(await console.PreviewImage("p1", "//Game/Art/b c.png", 5));
    }

    [Fact]
    public async Task PresenceAndNudgesReachTheTeam()
    {
        var console = await stub.SignedIn();
        await console.Presence("p1", "1.0.0", 2, 0, null, engineVersion: "5.4.1", engineAssociation: "5.4");
        Assert.Contains((await console.Online("p1")).Online, p => p.User == "ayse" && p.Machine == Environment.MachineName);
        Assert.Contains((await console.ProjectEngines("p1")).Engines, e => e.EngineVersion == "5.4.1");

        // The user nudges themself, so the same client sees the nudge, with From given as the
        // display name.
        await console.Nudge("p1", "ayse", "//Game/Maps/Main.umap");
        var nudge = Assert.Single((await console.MyNudges("p1")).Nudges);
        Assert.Equal(("Ayşe", "//Game/Maps/Main.umap"), (nudge.From, nudge.File));
        // Marking the nudge as seen removes it from the user's unseen list.
        await console.NudgesSeen([nudge.Id]);
        Assert.Empty((await console.MyNudges("p1")).Nudges);
    }

    [Fact]
    public async Task GuideIsFetchedAndMatched()
    {
        var guide = new Guide(await stub.SignedIn());
        await guide.Refresh(CancellationToken.None);
        // The query "parolam soruluyor" is not the title "Parola soruluyor" word for word, yet
        // exactly one entry is expected to match it.
        var hit = Assert.Single(guide.Match("parolam soruluyor"));
        // LabelFor turns the entry's action "setup" into "Kur" through the seed's actions map.
        Assert.Equal(("pw", "Kur"), (hit.Entry.Id, guide.LabelFor(hit.Entry)));
    }

    [Fact]
    public async Task TicketsGetAReferenceAndErrorsCarryTheServersMessage()
    {
        var console = await stub.SignedIn();
        Assert.StartsWith("T-", await console.CreateTicket("o1", "p1", "Bağlanamıyorum", "ayrıntı"));
        // Organisation o9 is not in the seed, so the call fails with 404 and the server's own
        // message text.
        var e = await Assert.ThrowsAsync<ConsoleException>(() => console.CreateTicket("o9", null, "x", "y"));
        Assert.Equal((404, "no such organisation"), (e.Status, e.Message));
    }

    [Fact]
    public async Task AiTagsByPrefixAndASearchRanksATagMatchFirst()
    {
        var console = await stub.SignedIn();
        // The //Game/Art prefix excludes the seed's //Game/Props tag, so only hero.png at revision
        // 3 is left.
        var tag = Assert.Single(await console.AiTags("p1", "//Game/Art"));
        Assert.Equal(("//Game/Art/hero.png", 3, "A knight."), (tag.DepotFile, tag.Rev, tag.En!.Description));
        var found = await console.AiSearch("p1", "Sword");
        // hero.png has a "sword" object tag and ranks first. sword_rack.png only has "rack", so it
        // can only match through its path and comes second.
        Assert.Equal(["//Game/Art/hero.png", "//Game/Props/sword_rack.png"], found.Results.Select(h => h.DepotFile));
        Assert.Equal("sword", found.Results[0].Match);
    }

    [Fact]
    public async Task AssistantAnswersWithTheActionOfTheMatchingGuideEntry()
    {
        var console = await stub.SignedIn();
        Assert.True((await console.GetAssistantStatus()).Enabled);
        ConsoleClient.ChatGuide[] guide =
        [
            new() { Title = "Dosya kilitli", Explanation = "Biri açmış.", Steps = "Haber ver", Action = "send" },
            new() { Title = "Parola soruluyor", Explanation = "Oturum kapandı.", Steps = "Parolanı yaz", Action = "setup" },
        ];
        var r = await console.Chat("p1", "", guide, [new() { Content = "parolam soruluyor" }]);
        // The reply joins the matched entry's explanation and steps with a newline. It also
        // carries that entry's action, and the label the seed gives to that action.
        Assert.Equal(("Oturum kapandı.\nParolanı yaz", "setup", "Kur"), (r.Text, r.Action, r.ActionLabel));
    }

    [Fact]
    public async Task UpdateIsFetchedOnlyWhenItsHashMatches()
    {
        var console = await stub.SignedIn();
        var updater = new Updater(console, new AppSettings { ConsoleUrl = stub.Url });
        var good = File.ReadAllBytes(stub.AppFile);
        File.WriteAllText(stub.AppFile, "swapped behind the manifest");
        await Assert.ThrowsAnyAsync<Exception>(() => updater.Check(null, CancellationToken.None));
        Assert.Null(updater.Ready);

        File.WriteAllBytes(stub.AppFile, good);
        // With the original bytes back, the same Check succeeds, and the prepared update points at
        // a local copy of those bytes.
        Assert.True(await updater.Check(null, CancellationToken.None));
        Assert.Equal("9.9.0", updater.Ready!.AppVersion);
        Assert.Equal(good, File.ReadAllBytes(updater.Ready.AppFile!));
    }

    [Fact]
    public async Task PluginIsOfferedDownloadedAndReplacedByAnUploadedBuild()
    {
        var console = await stub.SignedIn();
        var offer = await PluginUpdate.Published(console, "5.4", CancellationToken.None);
        // Version 7 is the plugin.zip written by InitializeAsync for the seed's "5.4" entry.
        Assert.Equal(7, offer!.Version);
        var got = await PluginUpdate.Download(console, "5.4", offer, TestSetup.Folder(), CancellationToken.None);
        // The downloaded archive is unpacked so that its PVersion folder, holding the .uplugin, is
        // the returned Dir.
        Assert.True(File.Exists(Path.Combine(got!.Dir!, "PVersion.uplugin")));

        var zip = Path.Combine(TestSetup.Folder(), "PVersion-5.4.zip");
        ConsoleStandIn.PluginZip(zip, 8);
        var meta = new ConsoleClient.PluginBuildMeta { Ok = true, EngineVersion = "5.4.2", AppVersion = "1.0.0" };
        var id = await console.UploadPluginBuild(meta, null, zip);
        var info = await console.GetPluginInfo("5.4");
        Assert.Equal((8, id, PluginUpdate.Sha256Of(zip)), (info!.Version, info.Build, info.Sha256));
    }
}
