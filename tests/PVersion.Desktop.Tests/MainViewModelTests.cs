/*
 * Integration tests that drive the desktop app's main view model against a local p4 test server
 * and a console web app started in-process, all under Avalonia's headless platform. VmStand builds
 * the server, seeds a second user's workspace and changes, puts an xdg-open script on PATH and
 * starts the console from a seed JSON, then creates the view model lazily on the first Vm() call.
 * Every test shares that one signed-in, installed view model, its window and its workspace folder,
 * so tests pick their own folders and file names and undo leftovers that would disturb later
 * checks. Tests run commands directly or click the shown window, then check the view model, the
 * files on disk and the depot as seen from bob's workspace.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using PVersion.Desktop.Views;
using Xunit;

/// <summary>
/// One console stand-in and one p4 server (stubs/p4) with a teammate, bob, who sends through P4Service; the view model
/// is built as the program builds it and signed in and installed once, on the UI thread, by the first test that asks.
/// </summary>
public sealed class VmStand : IAsyncLifetime
{
    /// <summary>
    /// Local folder the view model installs the project into; Mine writes the user's unsent work
    /// here.
    /// </summary>
    public readonly string Root = Path.Combine(TestSetup.Folder(), "Game");
    /// <summary>
    /// The xdg-open script appends each address it is given to this file, so the sign-in test can
    /// read which page was opened.
    /// </summary>
    public readonly string Browser = Path.Combine(TestSetup.Folder(), "opened.txt");
    /// <summary>
    /// Filled by InitializeAsync with the console's bound address; Start copies it into ConsoleUrl,
    /// so the fixture must be initialized before Vm() is called.
    /// </summary>
    public string Url = "";
    /// <summary>
    /// Snapshot taken between sign-in and install, because NeedsSetup and Status change once the
    /// install runs.
    /// </summary>
    public (bool NeedsSetup, string Status) AfterSignIn;
    /// <summary>
    /// Counted right after install, before any test submits more; the install test expects 2, the
    /// "first" and "second" changes.
    /// </summary>
    public int ServerChangesAfterInstall;
    /// <summary>
    /// Ten hex digits of a GUID give this fixture its own server folder and p4 port name, for
    /// example "vm" plus ten characters, twelve in all.
    /// </summary>
    readonly string _port = "vm" + Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// Used for bob's and the laptop's workspaces; the view model builds its own P4Service from its
    /// own settings.
    /// </summary>
    readonly P4Service _p4 = new(new AppSettings { P4Exe = P4Test.Exe });
    /// <summary>
    /// Both are assigned after construction (in InitializeAsync and LaptopShelves), hence the
    /// null-forgiving defaults.
    /// </summary>
    ProjectSetting _bob = null!, _laptop = null!;
    Microsoft.AspNetCore.Builder.WebApplication? _app;
    /// <summary>
    /// The task itself is cached, so callers that arrive before Start finishes await the same run
    /// instead of starting a second one.
    /// </summary>
    Task<MainViewModel>? _vm;
    MainWindow? _window;

    public async Task InitializeAsync()
    {
        // The server folder holds users.json and server.json; the user names and passwords must
        // match those used by Workspace and the seed.
        var server = Path.Combine(P4Test.Servers, _port);
        Directory.CreateDirectory(server);
        File.WriteAllText(Path.Combine(server, "users.json"), """{"ayse": {"Password": "pw-ayse"}, "bob": {"Password": "pw-bob"}}""");
        // The binary+l typemap makes every .uasset exclusively lockable, which the lock checks in
        // the Check and Refresh tests rely on.
        File.WriteAllText(Path.Combine(server, "server.json"), """{"Typemap": ["binary+l //....uasset"]}""");
        // bob's workspace must exist before Bob can write and submit into it.
        _bob = await Workspace("bob", "bob-pc", "pw-bob");
        // One change seeds the depot files the tests later use by folder: Art for browsing, check,
        // team, shelf, del and mark for their tests, hist for history.
        await Bob("first", ("a.txt", "a"), ("Art/hero.png", "png"), ("Art/notes.txt", "n"), ("Art/Old/c.txt", "c"), ("hist/h.txt", "one"),
            ("check/locked.uasset", "l"), ("check/c.txt", "c"), ("team/t.uasset", "t"), ("shelf/l.txt", "l"), ("del/d.txt", "d"), ("mark/m.txt", "m"));
        // A second revision of hist/h.txt gives the history test two rows, and with "first" makes
        // the two server changes counted after install.
        await Bob("second", ("hist/h.txt", "two"));

        // The browser the device sign-in opens: a stand-in that notes the address it was given.
        var bin = TestSetup.Folder();
        // The script ignores everything but its first argument and appends it as a line, so
        // repeated opens accumulate in the file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{Browser}'\n");
        // Without the execute bit the shell would not run the script when it is found on PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending puts this script ahead of any other xdg-open; the change is process-wide and
        // lasts for every later test.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        var seed = Path.Combine(TestSetup.Folder(), "seed.json");
        // One user, one org with active billing, project p1 on this fixture's port and depot, an
        // account linking them, and a help guide with one entry whose title and action label the
        // help test expects.
        File.WriteAllText(seed, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["p4_exe"] = P4Test.Exe,
            ["users"] = new[] { new { id = "u1", email = "ayse@studio.test", name = "Ayşe", p4_user = "ayse", p4_password = "pw-ayse" } },
            ["orgs"] = new[] { new { id = "o1", name = "Studio", owner = "u1", billing = new { state = "active" } } },
            ["projects"] = new[] { new { id = "p1", name = "Game", org = "o1", p4_port = _port, depot = "Game" } },
            ["accounts"] = new[] { new { user = "u1", project = "p1" } },
            ["guide"] = new
            {
                entries = new[] { new { id = "lock", title = "Dosya başkasında kilitli", explanation = "Biri dosyayı açmış.", steps = "Haber ver", keywords = new[] { "kilit" }, action = "send" } },
                actions = new { send = "Gönder" },
            },
        }));
        // Port 0 lets the OS choose a free port; the real address is only known after StartAsync,
        // from Urls.
        _app = ConsoleStub.Stub.Build(["--urls", "http://127.0.0.1:0", "--seed", seed]);
        await _app.StartAsync();
        // Only one URL is configured, so the first is the console's address.
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        // Assumes InitializeAsync got as far as building the app.
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// Logs the user in, then creates the client by feeding a spec to "client -i" on standard
    /// input, and returns the setting that later p4 calls reuse.
    /// </summary>
    async Task<ProjectSetting> Workspace(string user, string ws, string password)
    {
        var p = new ProjectSetting { ProjectId = "p1", Port = _port, User = user, Workspace = ws, Depot = "Game", LocalRoot = TestSetup.Folder() };
        Assert.True((await _p4.Login(p, password)).Ok);
        // The view maps the whole Game depot to the workspace root; with noallwrite, files that
        // are not opened stay read-only on disk, which is why Write clears attributes.
        var spec = $"Client: {ws}\nOwner: {user}\nRoot: {p.LocalRoot}\nOptions: noallwrite noclobber\nView:\n\t//Game/... //{ws}/...";
        Assert.True((await _p4.Run(p, spec, default, "client", "-i")).Ok);
        return p;
    }

    /// <summary>ayse, on her laptop, changes a file and shelves it there.</summary>
    public async Task LaptopShelves(string rel, string text)
    {
        // Same p4 user as the view model but another workspace, so the shelf shows up as work from
        // a different machine.
        var laptop = _laptop = await Workspace("ayse", "ayse-laptop", "pw-ayse");
        // Syncing first puts the file on disk at head, so the rewrite below is reconciled as an
        // edit rather than an add.
        Assert.True((await _p4.SyncWithProgress(laptop, new Progress<P4Service.SyncState>(), default)).Result.Ok);
        Write(laptop.LocalRoot, rel, text);
        // Reconcile opens the changed file, which must be open before it can be shelved.
        Assert.True((await _p4.ReconcileNow(laptop)).Ok);
        Assert.True((await _p4.Shelve(laptop, ["//Game/" + rel])).Ok);
    }

    /// <summary>
    /// Lists shelves as the laptop setting sees them; LaptopShelves must have run first, or _laptop
    /// is still null.
    /// </summary>
    public Task<List<P4Service.ShelfRow>> Shelves() => _p4.MyShelves(_laptop);

    /// <summary>bob writes the files and sends them; the change number.</summary>
    public async Task<int> Bob(string description, params (string Rel, string Text)[] files)
    {
        // Files are written first, reconciled to open adds and edits, and only the listed depot
        // paths are submitted.
        foreach (var (rel, text) in files) Write(_bob.LocalRoot, rel, text);
        Assert.True((await _p4.ReconcileNow(_bob)).Ok);
        var r = await _p4.SubmitFiles(_bob, description, files.Select(f => "//Game/" + f.Rel));
        // The command's output is the failure message, so a rejected submit shows why.
        Assert.True(r.Ok, r.Text);
        // The change number is read from the submit result; tests compare it with server change
        // rows.
        return P4Service.SubmittedChange(r);
    }

    /// <summary>bob opens the file for edit (an exclusive lock for .uasset).</summary>
    public async Task BobOpens(string rel) => Assert.True((await _p4.Run(_bob, null, default, "edit", "//Game/" + rel)).Ok);

    /// <summary>
    /// Tests read a null result as not yet in the depot, and HeadRev or HeadAction after a send or
    /// delete.
    /// </summary>
    public Task<P4Service.FileFacts?> Facts(string rel) => _p4.FactsOf(_bob, "//Game/" + rel);

    /// <summary>
    /// Creates parent folders, clears a read-only attribute left by sync under noallwrite so
    /// WriteAllText can overwrite, and returns the full path so callers can delete the file later.
    /// </summary>
    public static string Write(string root, string rel, string text)
    {
        var f = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
        File.WriteAllText(f, text);
        return f;
    }

    /// <summary>
    /// Writes into the view model's workspace folder, as the signed-in user editing locally.
    /// </summary>
    public string Mine(string rel, string text) => Write(Root, rel, text);

    /// <summary>The view model as Program/App build it, signed in through the device flow and the project installed.</summary>
    public Task<MainViewModel> Vm() => _vm ??= Start();

    /// <summary>The main window as App opens it on the view model (before the setup), left open for the run.</summary>
    public async Task<MainWindow> Window()
    {
        // Awaiting the view model guarantees Start has run and _window is set.
        await Vm();
        return _window!;
    }

    async Task<MainViewModel> Start()
    {
        var settings = new AppSettings(); // a first start: nothing saved yet
        var api = new ConsoleClient(settings);
        // The view model gets the same services the program passes it, pointed at the console
        // started in InitializeAsync.
        var vm = new MainViewModel(settings, api, new P4Service(settings), new Updater(api, settings)) { ConsoleUrl = Url };
        // Sign-in goes through the device flow, which opens the browser page through the xdg-open
        // script.
        await vm.SignInCommand.ExecuteAsync(null);
        AfterSignIn = (vm.NeedsSetup, vm.Status);
        (_window = new MainWindow { DataContext = vm }).Show();
        vm.LocalRoot = Root;
        vm.Password = "pw-ayse"; // typed on the setup page
        // Install creates the workspace and pulls the depot into Root, using the password set just
        // above.
        await vm.InstallProjectCommand.ExecuteAsync(null);
        ServerChangesAfterInstall = vm.ServerChanges.Count;
        return vm;
    }
}

/// <summary>Run alone: the view model saves into the settings folder the other tests share.</summary>
[CollectionDefinition(nameof(VmTests), DisableParallelization = true)]
public sealed class VmTests;

/// <summary>
/// All tests get the same VmStand instance, so any state a test leaves behind is seen by the tests
/// that run after it.
/// </summary>
[Collection(nameof(VmTests))]
public class MainViewModelTests(VmStand stand) : IClassFixture<VmStand>
{
    /// <summary>Lets the UI thread run until the condition holds (the view model finishes work in the background too).</summary>
    static async Task Until(Func<bool> done, string what)
    {
        // Waits at most 200 × 50 ms, about ten seconds; each delay yields, so the UI thread can
        // run the view model's background continuations in between.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), what);
    }

    /// <summary>
    /// Matches by file name only; Single fails if the name is missing or appears twice among my
    /// files.
    /// </summary>
    static MainViewModel.ChangeItem Row(MainViewModel vm, string name) => vm.MyFiles.Single(f => f.Name == name);

    /// <summary>Opens the folder on the Files page and waits for the file's tile.</summary>
    static async Task<MainViewModel.FileTile> Tile(MainViewModel vm, string folder, string name)
    {
        // OpenFolder runs synchronously but fills the listing later, so the tile is awaited before
        // it is read.
        vm.OpenFolderCommand.Execute(folder);
        await Until(() => vm.FilesEntries.Any(e => e.Name == name), folder + " is listed");
        // FilesEntries also holds folder entries, so the match is cast to a file tile.
        return (MainViewModel.FileTile)vm.FilesEntries.Single(e => e.Name == name);
    }

    /// <summary>A mouse click on the window's shown button with that text; waits for the command it runs.</summary>
    static async Task Click(MainWindow window, string text)
    {
        // Layout is updated so recent changes, such as a new NavIndex, are reflected in visibility
        // and bounds.
        window.UpdateLayout();
        // Exactly one visible button with that exact text must exist, or Single throws.
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && b.Content as string == text);
        // Bounds are in the parent's coordinates, so subtracting Position gives the centre in the
        // button's own; for Bounds (10, 20, 100, 30) that is (60, 35) − (10, 20) = (50, 15), then
        // translated into window coordinates.
        var at = button.TranslatePoint(button.Bounds.Center - button.Bounds.Position, window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // The click only starts an async command, so its running task is awaited before the
        // caller's assertions.
        if (button.Command is IAsyncRelayCommand { ExecutionTask: { } running }) await running;
    }

    [AvaloniaFact]
    public async Task SignInListsTheConsolesProjects()
    {
        var vm = await stand.Vm();
        // The device-flow page must have gone through the xdg-open script.
        Assert.Contains("/device?code=", File.ReadAllText(stand.Browser));
        Assert.True(vm.SignedIn);
        Assert.Equal("Ayşe · ayse@studio.test", vm.UserLabel);
        Assert.Equal("Game", Assert.Single(vm.Projects).Name);
        Assert.True(stand.AfterSignIn.NeedsSetup);
        // These values come from the snapshot taken before install changed them.
        Assert.StartsWith("Kurulum gerekiyor", stand.AfterSignIn.Status);
    }

    [AvaloniaFact]
    public async Task InstallMakesTheWorkspaceFetchesP4AndPulls()
    {
        var vm = await stand.Vm();
        Assert.False(vm.NeedsSetup);
        Assert.Contains(vm.Log, l => l.EndsWith("Araçlar kuruldu."));
        // The installed workspace is named from the p4 user and project id, ayse and p1.
        Assert.Equal("ayse_p1", vm.Selected.Setting.Workspace);
        // A depot file on disk proves the install also synced.
        Assert.Equal("n", File.ReadAllText(Path.Combine(stand.Root, "Art", "notes.txt")));
        Assert.NotNull(vm.Selected.Setting.LastSync);
        Assert.Equal(2, stand.ServerChangesAfterInstall); // the Server page is filled without a Refresh
        // Reads the text shown inside the first ComboBox in the window, the project card.
        var card = (await stand.Window()).GetVisualDescendants().OfType<ComboBox>().First().GetVisualDescendants().OfType<TextBlock>();
        Assert.Contains(card, t => t.Text == vm.Selected.Detail && t.Text.EndsWith(stand.Root)); // the folder set up, not the console's
    }

    [AvaloniaFact]
    public async Task CheckListsMyFilesWithWhatCanBeSentAndWhyNot()
    {
        var vm = await stand.Vm();
        // Each file below sets up one case: a new file, a local edit that a newer submit has
        // overtaken, an edit of a .uasset bob holds locked, and a redirector.
        stand.Mine("check/new.txt", "n");
        stand.Mine("check/c.txt", "mine");
        await stand.Bob("bob's c", ("check/c.txt", "bob"));
        await stand.BobOpens("check/locked.uasset");
        stand.Mine("check/locked.uasset", "mine too");
        var redirector = stand.Mine("check/Old.uasset", "ObjectRedirector");
        // The check must sort every case into a sendable row or a reason.
        await vm.CheckCommand.ExecuteAsync(null);

        // A plain new file has no reason and can be sent.
        Assert.Equal(("", true), (Row(vm, "new.txt").Reason, Row(vm, "new.txt").CanSend));
        Assert.Equal("biri daha yeni bir sürüm gönderdi; birini seç", Row(vm, "c.txt").Reason);
        Assert.Equal("bob'de · senin kaydın bilgisayarında, o gönderince sana geçer", Row(vm, "locked.uasset").Reason);
        Assert.False(Row(vm, "locked.uasset").CanSend);
        // The warning status counts every listed row.
        Assert.Equal(($"Sunucuya gönderilmemiş {vm.MyFiles.Count} dosya var.", "warn"), (vm.Status, vm.StatusTone));
        Assert.Equal(("eski adın yönlendirmesi; Bırak ile kaldır", false), (Row(vm, "Old.uasset").Reason, Row(vm, "Old.uasset").CanSend));
        File.Delete(redirector); // a new file that never goes would hold every edit back behind it
    }

    [AvaloniaFact]
    public async Task ACheckAskedForWhileAnotherRunsWaitsAndSeesTheNewWork()
    {
        var vm = await stand.Vm();
        // Deliberately not awaited, so the second check starts while this one is still running.
        var running = vm.CheckCommand.ExecuteAsync(null); // as the folder watcher's check, already under way
        stand.Mine("late/late.txt", "l");
        // This check must wait for the running one and still see late.txt, written after the first
        // check began.
        await vm.CheckCommand.ExecuteAsync(null);
        Assert.True(Row(vm, "late.txt").CanSend);
        await running;
    }

    [AvaloniaFact]
    public async Task SendAsksAboutFilesHeldByTheirNamesThenSendsWhatCanGo()
    {
        var vm = await stand.Vm();
        stand.Mine("send/s.txt", "s");
        // The non-ASCII name makes this file blocked by its name.
        var bad = stand.Mine("send/şey.txt", "x");
        await vm.CheckCommand.ExecuteAsync(null);
        Assert.Contains(vm.BlockedFiles, b => b.Name == "şey.txt");
        Assert.DoesNotContain(vm.MyFiles, f => f.Name == "şey.txt"); // listed once, under the blocked ones

        vm.SubmitDescription = "s, not şey";
        // The first send does not submit while a file is blocked; it arms a confirmation instead,
        // so s.txt is still absent from the depot.
        await vm.SendCommand.ExecuteAsync(null);
        Assert.True(vm.SendArmed);
        Assert.Null(await stand.Facts("send/s.txt"));
        // The confirm button is only shown on the Changes page, and Click needs it visible.
        vm.NavIndex = MainViewModel.NavChanges;
        await Click(await stand.Window(), "Eksik gönder");
        // Head revision 1 shows the confirmed send submitted s.txt.
        Assert.Equal(1, (await stand.Facts("send/s.txt"))!.HeadRev);
        Assert.StartsWith("Gönderildi; 1 dosya adları yüzünden gönderilmedi", vm.Status);
        Assert.DoesNotContain(vm.MyFiles, f => f.Name == "s.txt");
        // A successful send clears the description.
        Assert.Equal("", vm.SubmitDescription);
        // Removed so later checks do not list the blocked file.
        File.Delete(bad);
    }

    [AvaloniaFact]
    public async Task DiscardOfANewFileConfirmedTakesItOffTheListIntoTheTrash()
    {
        var vm = await stand.Vm();
        var file = stand.Mine("drop/gone.txt", "drop me");
        await vm.CheckCommand.ExecuteAsync(null);
        vm.NavIndex = MainViewModel.NavChanges;
        // Discarding a new file first asks for confirmation, answered by the click below.
        await vm.RevertFileCommand.ExecuteAsync(Row(vm, "gone.txt"));
        await Click(await stand.Window(), "Evet, kaldır");
        Assert.DoesNotContain(vm.MyFiles, f => f.Name == "gone.txt");
        Assert.False(File.Exists(file));
        // The file's content is found in the home trash folder, so it was moved there rather than
        // erased.
        Assert.Contains(Directory.GetFiles(Path.Combine(TestSetup.Home, ".Trash")), f => File.ReadAllText(f) == "drop me");
    }

    [AvaloniaFact]
    public async Task TheLogPageShowsTheLog()
    {
        var vm = await stand.Vm();
        var window = await stand.Window();
        vm.NavIndex = MainViewModel.NavLog;
        window.UpdateLayout();
        // The first log line must appear in a visible text block once the Log page is selected.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.Log[0]);
    }

    [AvaloniaFact]
    public async Task RefreshShowsTheServersChangesAndTheTeamsFiles()
    {
        var vm = await stand.Vm();
        var news = await stand.Bob("news", ("team/news.txt", "n"));
        // bob opens the .uasset, taking its exclusive lock.
        await stand.BobOpens("team/t.uasset");
        await vm.RefreshServerCommand.ExecuteAsync(null);

        var top = vm.ServerChanges[0];
        // The newest change comes first and is marked new, since it arrived after the user's last
        // sync.
        Assert.Equal((news, "bob", "news", true), (top.Number, top.User, top.Description, top.IsNew));
        Assert.True(vm.Behind);
        // The Server page header carries the count of changes the user is behind.
        Assert.Equal($"Sunucu ({vm.BehindCount} yeni)", vm.ServerHeader);
        Assert.Contains(vm.TeamFiles, f => f.Name == "t.uasset" && f.User == "bob" && f.Locked);
    }

    [AvaloniaFact]
    public async Task UpdateAndOpenTakesTheTeamsNewChangesOffTheServerPage()
    {
        var vm = await stand.Vm();
        await stand.Bob("for open", ("open/o.txt", "o"));
        await vm.RefreshServerCommand.ExecuteAsync(null);
        Assert.True(vm.Behind);
        // Opening syncs first, so bob's new file is on disk and the behind state clears.
        await vm.OpenCommand.ExecuteAsync(null);
        Assert.Equal("o", File.ReadAllText(Path.Combine(stand.Root, "open", "o.txt")));
        Assert.Equal((false, "Sunucu"), (vm.Behind, vm.ServerHeader));
    }

    [AvaloniaFact]
    public async Task ShelvedWorkComesOverFromTheLaptopAndIsShelvedAgain()
    {
        var vm = await stand.Vm();
        await stand.LaptopShelves("shelf/l.txt", "from the laptop");
        await vm.RefreshCommand.ExecuteAsync(null);
        // Only the laptop's shelf is listed, with its one file.
        var shelf = Assert.Single(vm.OtherShelves);
        Assert.Equal(("ayse-laptop", 1), (shelf.Workspace, shelf.Files));

        // Unshelving brings the laptop's content into this workspace and opens the file there.
        await vm.UnshelveCommand.ExecuteAsync(shelf);
        Assert.Equal("from the laptop", File.ReadAllText(Path.Combine(stand.Root, "shelf", "l.txt")));
        Assert.True(Row(vm, "l.txt").Opened);
        await vm.ShelveCommand.ExecuteAsync(null);
        Assert.Equal("Rafa kaldırıldı.", vm.Status);
        // Shelving again stores the work under the view model's workspace too.
        Assert.Contains(await stand.Shelves(), s => s.Workspace == "ayse_p1");
    }

    [AvaloniaFact]
    public async Task HistoryListsRevisionsAndAnOldOneComesBack()
    {
        var vm = await stand.Vm();
        await vm.ShowHistoryCommand.ExecuteAsync("//Game/hist/h.txt");
        Assert.True(vm.HistoryOpen);
        // Rows come newest first: revision 2 "second", then revision 1 "first".
        Assert.Equal([(2, "second"), (1, "first")], vm.HistoryRows.Select(r => (r.Rev, r.Description)));

        // Row index 1 is revision 1; restoring it closes history and writes the old content
        // locally.
        await vm.RestoreVersionCommand.ExecuteAsync(vm.HistoryRows[1]);
        Assert.False(vm.HistoryOpen);
        Assert.Equal("one", File.ReadAllText(Path.Combine(stand.Root, "hist", "h.txt")));
        // A restored revision is left open for edit, ready to be sent.
        Assert.Equal("edit", Row(vm, "h.txt").Row.Action);
    }

    [AvaloniaFact]
    public async Task NameScanFindsABadNameAndRenameFixesIt()
    {
        var vm = await stand.Vm();
        stand.Mine("names/Çizim.txt", "x");
        await vm.ScanNamesCommand.ExecuteAsync(null);
        var issue = vm.NameIssues.Single(i => i.Name == "Çizim.txt");
        // The suggestion replaces the non-ASCII letter with its plain one.
        Assert.Equal("Cizim.txt", issue.Suggested);

        await vm.RenameIssueCommand.ExecuteAsync(issue);
        Assert.True(File.Exists(Path.Combine(stand.Root, "names", "Cizim.txt")));
        Assert.DoesNotContain(vm.NameIssues, i => i.Name == "Çizim.txt");
        // After the rename the file is a new, sendable row under its new name.
        Assert.True(Row(vm, "Cizim.txt").CanSend);
    }

    [AvaloniaFact]
    public async Task TheAppsOwnUnrealSettingsFileIsNeverInMyChanges()
    {
        var vm = await stand.Vm();
        // The check must leave this file out of my files even though it was just written in the
        // workspace.
        stand.Mine("Saved/Config/WindowsEditor/SourceControlSettings.ini", "Provider=Perforce");
        await vm.CheckCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.MyFiles, f => f.Name == "SourceControlSettings.ini");
    }

    [AvaloniaFact]
    public async Task FilesBrowserOpensAFolderFiltersAndShowsTheWayBack()
    {
        var vm = await stand.Vm();
        string[] Shown() => vm.FilesEntries.Select(e => e.Name).ToArray();
        vm.OpenFolderCommand.Execute("Art");
        await Until(() => Shown().Contains("hero.png"), "Art is listed");
        // The Art folder lists its subfolder and two files in this order.
        Assert.Equal(["Old", "hero.png", "notes.txt"], Shown());
        // The root crumb carries the project name with an empty path; Art follows it.
        Assert.Equal([new("Game", "", true), new MainViewModel.Crumb("Art", "Art")], vm.FilesCrumbs);

        // Filter and search apply at once, so no wait is needed before reading the listing.
        vm.SetFilesFilterCommand.Execute("image");
        Assert.Equal(["hero.png"], Shown());
        vm.SetFilesFilterCommand.Execute("all");
        vm.FilesSearch = "note";
        Assert.Equal(["notes.txt"], Shown());

        // Going up reloads the listing asynchronously, so the top folder is waited for.
        vm.FilesUpCommand.Execute(null);
        await Until(() => Shown().Contains("Art"), "the project's top is listed");
        Assert.Equal("Game", Assert.Single(vm.FilesCrumbs).Name);
    }

    [AvaloniaFact]
    public async Task AProjectSearchThatLeavesOutThePickedFileEmptiesThePanel()
    {
        var vm = await stand.Vm();
        vm.SelectedTile = await Tile(vm, "Art", "hero.png");
        // The search is replaced by a function returning only notes.txt, which leaves the picked
        // hero.png out of the results.
        vm.AiSearchFake = _ => new() { Results = [new() { DepotFile = "//Game/Art/notes.txt", Rev = 1 }] };
        await vm.SearchProjectCommand.ExecuteAsync("notes");
        // Cleared at once, so other tests use the normal search.
        vm.AiSearchFake = null;
        Assert.Equal("notes.txt", Assert.Single(vm.FilesEntries).Name);
        // With the picked file gone from the results, the panel shows its hint instead.
        Assert.True(vm.ShowTileHint);
        // Ends the search, so later tests see a normal folder listing.
        vm.EndProjectSearchCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task DeleteTakesASubmittedFileOffTheDiskAndTheDepot()
    {
        var vm = await stand.Vm();
        vm.AskDeleteCommand.Execute(await Tile(vm, "del", "d.txt"));
        Assert.Equal("d.txt bilgisayarından ve sunucudan silinsin mi?", vm.DeleteQuestion);
        // Confirming deletes both locally (into the trash) and in the depot.
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);

        Assert.False(File.Exists(Path.Combine(stand.Root, "del", "d.txt")));
        Assert.True(File.Exists(Path.Combine(TestSetup.Home, ".Trash", "d.txt")));
        // A head action of delete shows the depot deletion was submitted.
        Assert.Equal("delete", (await stand.Facts("del/d.txt"))!.HeadAction);
        Assert.DoesNotContain(vm.MyFiles, f => f.Name == "d.txt");
    }

    [AvaloniaFact]
    public async Task TheTilesMenuRunsItsCommand()
    {
        var vm = await stand.Vm();
        var window = await stand.Window();
        vm.NavIndex = MainViewModel.NavFiles;
        vm.OpenFolderCommand.Execute("Art");
        // The tile's panel is drawn after the folder loads, so the test waits for a StackPanel
        // with a context menu bound to hero.png.
        await Until(() => window.GetVisualDescendants().OfType<StackPanel>().Any(t => t.ContextMenu != null && t.DataContext is MainViewModel.FileTile { Name: "hero.png" }), "the tile is drawn");
        var tile = window.GetVisualDescendants().OfType<StackPanel>().First(t => t.ContextMenu != null && t.DataContext is MainViewModel.FileTile { Name: "hero.png" });
        tile.ContextMenu!.Open(tile);
        var items = tile.ContextMenu.Items.OfType<MenuItem>().ToList();
        // Checking the fourth item's header pins the menu's order before the second item is
        // clicked by index.
        Assert.Equal("Sil", items[3].Header);
        items[1].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The history loads in the background after the click, so its rows are awaited.
        await Until(() => vm.HistoryRows.Count > 0, "the history is listed");
        Assert.True(vm.HistoryOpen);
        Assert.Equal("first", vm.HistoryRows[0].Description);

        // Closes the menu and history and leaves the Changes page selected for tests that click
        // there.
        tile.ContextMenu.Close();
        vm.HistoryOpen = false;
        vm.NavIndex = MainViewModel.NavChanges;
    }

    [AvaloniaFact]
    public async Task AMarkSavedReachesTheConsoleAndComesBackAfterAReload()
    {
        var vm = await stand.Vm();
        vm.SelectedTile = await Tile(vm, "mark", "m.txt");
        vm.SetMarkStatusCommand.Execute("review");
        (vm.MarkTags, vm.MarkNote) = ("gece, final", "renk");
        await vm.SaveMarkCommand.ExecuteAsync(null);

        // Reloading reads the mark back from the console, so the values below do not come from the
        // form alone.
        await vm.ReloadFilesCommand.ExecuteAsync(null);
        var tile = (MainViewModel.FileTile)vm.FilesEntries.Single(e => e.Name == "m.txt");
        // Tags typed as "gece, final" are shown joined as "gece · final" on the tile.
        Assert.Equal(("review", "gece · final", "renk"), (tile.StatusKey, tile.TagsText, tile.Mark.Note));
        // The form is refilled from the reloaded mark, with review as the chosen status.
        Assert.Equal((true, "gece, final", "renk"), (vm.MarkReview, vm.MarkTags, vm.MarkNote));
    }

    [AvaloniaFact]
    public async Task AMilestoneIsAddedToAServerChangeAndRemoved()
    {
        var vm = await stand.Vm();
        var demo = await stand.Bob("demo", ("ms/a.txt", "a"));
        await vm.RefreshServerCommand.ExecuteAsync(null);
        vm.SelectedChange = vm.ServerChanges.Single(c => c.Number == demo);
        vm.OpenMilestoneFormCommand.Execute(null);
        vm.MilestoneName = "Demo v1";
        await vm.AddMilestoneCommand.ExecuteAsync(null);
        // A second refresh reads milestones back from the console, confirming the save reached it.
        await vm.RefreshServerCommand.ExecuteAsync(null); // read back from the console
        // Once a milestone exists, CanAddMilestone turns false.
        Assert.Equal(("Demo v1", "Demo v1", false), (vm.ServerChanges.Single(c => c.Number == demo).Milestones, vm.ChangeMilestone?.Name, vm.CanAddMilestone));

        await vm.RemoveMilestoneCommand.ExecuteAsync(null);
        await vm.RefreshServerCommand.ExecuteAsync(null);
        // After removal the change has no milestone and one can be added again.
        Assert.Equal(("", null, true), (vm.ServerChanges.Single(c => c.Number == demo).Milestones, vm.ChangeMilestone, vm.CanAddMilestone));
    }

    [AvaloniaFact]
    public async Task ReviewNotesAreAddedResolvedAndDeleted()
    {
        var vm = await stand.Vm();
        vm.FilesFolder = "Art";
        await vm.ReloadFilesCommand.ExecuteAsync(null);
        var tile = vm.FilesEntries.OfType<MainViewModel.FileTile>().Single(t => t.Name == "hero.png");
        ReviewViewModel? review = null;
        // The review view model arrives only through this event, so it is captured before opening.
        vm.ReviewOpened += r => review = r;
        await vm.OpenReviewCommand.ExecuteAsync(tile);

        review!.DraftBody = "renk";
        await review.AddCommand.ExecuteAsync(null);
        var note = Assert.Single(review.Notes);
        // One open note is counted both in the review and on the file's tile, and its author may
        // delete it.
        Assert.Equal(("renk", 1, 1, true), (note.Body, review.OpenCount, tile.OpenNotes, note.CanDelete));
        await review.ToggleResolvedCommand.ExecuteAsync(note);
        // Resolving the note takes it out of both open counts.
        Assert.Equal((true, 0, 0), (review.Notes[0].Resolved, review.OpenCount, tile.OpenNotes));
        await review.DeleteCommand.ExecuteAsync(review.Notes[0]);
        // Reloading from the console confirms the delete was stored, not only removed locally.
        await review.ReloadCommand.ExecuteAsync(null);
        Assert.Empty(review.Notes);
    }

    [AvaloniaFact]
    public async Task HelpMatchesTheGuideFetchedAtSignIn()
    {
        var vm = await stand.Vm();
        vm.HelpQuery = "dosyam kilitli";
        await vm.AskHelpCommand.ExecuteAsync(null);
        // The query matches the one guide entry seeded at sign-in; its action label is looked up
        // in the guide's actions by the entry's action key.
        var hit = Assert.Single(vm.HelpItems);
        Assert.Equal(("Dosya başkasında kilitli", "Gönder"), (hit.Title, hit.ActionLabel));
        Assert.False(vm.HelpNoMatch);
    }

    [AvaloniaFact]
    public async Task BridgeAnswersTheEditorWithTheTokenOnly()
    {
        var vm = await stand.Vm();
        // Starting the bridge writes its port and token to a file in the settings folder, which
        // the test reads as an editor would.
        using var bridge = Bridge.Start(new MainViewModel.BridgeHost(vm));
        using var found = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Dir, Bridge.FileName)));
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{found.RootElement.GetProperty("port").GetInt32()}") };
        // The project is named by an escaped local file path inside the workspace folder.
        var project = Uri.EscapeDataString(Path.Combine(stand.Root, "bridge", "b.txt"));
        async Task<(HttpStatusCode, JsonElement)> Ask(HttpMethod method, string path, object? body = null, bool token = true)
        {
            var req = new HttpRequestMessage(method, path);
            // The token from the discovery file goes in the bridge's header unless the call tests
            // its absence.
            if (token) req.Headers.Add(Bridge.TokenHeader, found.RootElement.GetProperty("token").GetString());
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var res = await http.SendAsync(req);
            // Every response body, the 401 included, is parsed as JSON.
            return (res.StatusCode, JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement);
        }

        var (code, ping) = await Ask(HttpMethod.Get, "/ping");
        Assert.Equal((HttpStatusCode.OK, true), (code, ping.GetProperty("signed_in").GetBoolean()));
        // The same request without the token is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Ask(HttpMethod.Get, "/ping", token: false)).Item1);
        var (_, status) = await Ask(HttpMethod.Get, "/status?project=" + project);
        Assert.Equal(("Game", true, true), (status.GetProperty("project").GetString(), status.GetProperty("selected").GetBoolean(), status.GetProperty("connected").GetBoolean()));

        var file = stand.Mine("bridge/b.txt", "b");
        var (_, changes) = await Ask(HttpMethod.Get, "/changes?fresh=1&project=" + project);
        var row = changes.GetProperty("files").EnumerateArray().Single(f => f.GetProperty("relative").GetString() == "bridge/b.txt");
        Assert.True(row.GetProperty("sendable").GetBoolean());
        // incomplete_ok lets the send go ahead even if some files cannot be sent.
        var (_, sent) = await Ask(HttpMethod.Post, "/send?project=" + project, new { files = new[] { file }, description = "from the editor", incomplete_ok = true });
        Assert.Equal((true, 1), (sent.GetProperty("ok").GetBoolean(), sent.GetProperty("sent").GetInt32()));
        // Head revision 1 confirms the file sent through the bridge reached the depot.
        Assert.Equal(1, (await stand.Facts("bridge/b.txt"))!.HeadRev);
    }
}
