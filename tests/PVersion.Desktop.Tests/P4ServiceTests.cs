using PVersion.Desktop.Services;
using Xunit;
using static PVersion.Desktop.Services.P4Service;

/// <summary>
/// P4Service's jobs, run as the program runs them against the p4 stand-in (stubs/p4): each test has a server of its
/// own (a port name under P4STUB_ROOT, set once for the test process) with the users alice and bob, and workspaces
/// in a folder of its own.
/// </summary>
public abstract class P4Test
{
    internal static readonly string Servers = Path.Combine(TestSetup.Home, "p4");
    internal static readonly string Exe = FindExe();

    /// <summary>
    /// Runs once, before the first instance or static member use; because the variable is set
    /// process-wide, every p4 process started later inherits it and finds the servers here.
    /// </summary>
    static P4Test() => Environment.SetEnvironmentVariable("P4STUB_ROOT", Servers);

    protected readonly P4Service P4 = new(new AppSettings { P4Exe = Exe });
    /// <summary>
    /// "t" followed by the first 12 hex digits of a new GUID, for example "t3f2a9c0b1d4e" (13
    /// characters), so concurrently running tests each get a server folder of their own.
    /// </summary>
    readonly string _port = "t" + Guid.NewGuid().ToString("N")[..12];
    readonly string _home = TestSetup.Folder();

    protected P4Test()
    {
        // The users file gives each user the password "pw-" plus the name, which is the convention
        // Join relies on when it logs in.
        Directory.CreateDirectory(Path.Combine(Servers, _port));
        File.WriteAllText(Path.Combine(Servers, _port, "users.json"), """{"alice": {"Password": "pw-alice"}, "bob": {"Password": "pw-bob"}}""");
        // The "+l" file type opens .uasset files exclusively; the Locked flag and the "locked:bob"
        // state asserted in the send tests depend on this default typemap.
        Server("""{"Typemap": ["binary+l //....uasset"]}""");
    }

    /// <summary>The stand-in built with the solution: stubs/p4/bin/&lt;Configuration&gt;/net10.0/p4.</summary>
    static string FindExe()
    {
        // Starts at the test output folder (…/bin/<Configuration>/net10.0/) and walks upward; if
        // no ancestor holds PVersion.slnx, Parent becomes null and the loop throws.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var dir = bin;
        while (!File.Exists(Path.Combine(dir.FullName, "PVersion.slnx"))) dir = dir.Parent!;
        // bin.Parent.Name is the configuration folder, so a Debug test build resolves to
        // stubs/p4/bin/Debug/net10.0/p4.
        return Path.Combine(dir.FullName, "stubs", "p4", "bin", bin.Parent!.Name, "net10.0", "p4");
    }

    /// <summary>
    /// Replaces the whole file, so each call drops the earlier settings; after the Fingerprint call
    /// in the session test, the typemap is gone.
    /// </summary>
    protected void Server(string json) => File.WriteAllText(Path.Combine(Servers, _port, "server.json"), json);

    /// <summary>
    /// Without ws, alice gets workspace "alice-pc" rooted at &lt;home&gt;/alice-pc; passing
    /// "alice-laptop" gives the same user a second workspace and a second folder.
    /// </summary>
    protected ProjectSetting Project(string user, string ws = "") => new()
    {
        ProjectId = "game", Port = _port, User = user, Workspace = ws.Length > 0 ? ws : user + "-pc", Depot = "Game",
        LocalRoot = Path.Combine(_home, ws.Length > 0 ? ws : user + "-pc"),
    };

    /// <summary>The user logged in, with a workspace mapping //Game/... into a new folder.</summary>
    protected async Task<ProjectSetting> Join(string user, string ws = "")
    {
        var p = Project(user, ws);
        Directory.CreateDirectory(p.LocalRoot);
        Assert.True((await P4.Login(p, "pw-" + user)).Ok);
        // The spec goes to "client -i" on stdin. noallwrite leaves synced files read-only until
        // they are opened, which is why Write clears the attribute and the pull tests check
        // ReadOnly; the View maps the whole //Game depot under the workspace root.
        var spec = $"Client: {p.Workspace}\nOwner: {user}\nRoot: {p.LocalRoot}\nOptions: noallwrite noclobber\nView:\n\t//Game/... //{p.Workspace}/...";
        Assert.True((await P4.Run(p, spec, default, "client", "-i")).Ok);
        return p;
    }

    protected static string Local(ProjectSetting p, string rel) => Path.Combine(p.LocalRoot, rel);
    protected static string Read(ProjectSetting p, string rel) => File.ReadAllText(Local(p, rel));
    protected static bool ReadOnly(ProjectSetting p, string rel) => File.GetAttributes(Local(p, rel)).HasFlag(FileAttributes.ReadOnly);

    /// <summary>
    /// Returns the full local path, which tests pass on as the local side of a ServerCopy.
    /// </summary>
    protected static string Write(ProjectSetting p, string rel, string text)
    {
        var f = Local(p, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        // Synced files are read-only under noallwrite, and WriteAllText would fail on them;
        // clearing the attribute first lets tests overwrite pulled files.
        if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
        File.WriteAllText(f, text);
        return f;
    }

    /// <summary>Writes the files and sends them as the app does: local work opened, then submitted.</summary>
    protected async Task<int> Send(ProjectSetting p, string description, params (string Rel, string Text)[] files)
    {
        foreach (var (rel, text) in files) Write(p, rel, text);
        // Reconcile is what opens the written files for add or edit; without it the submit would
        // have nothing opened to send.
        Assert.True((await P4.ReconcileNow(p)).Ok);
        // Relative paths become depot paths by prefixing "//Game/", matching the View mapping in
        // Join.
        var r = await P4.SubmitFiles(p, description, files.Select(f => "//Game/" + f.Rel));
        Assert.True(r.Ok, r.Text);
        return SubmittedChange(r);
    }

    /// <summary>
    /// Progress reports go to a throwaway sink; only the sync result is checked.
    /// </summary>
    protected async Task Pull(ProjectSetting p) => Assert.True((await P4.SyncWithProgress(p, new Seen<SyncState>(), default)).Result.Ok);

    protected sealed class Seen<T> : IProgress<T>
    {
        public readonly List<T> All = [];
        /// <summary>
        /// Reports may arrive from more than one thread during a sync, so adding to the list is
        /// locked.
        /// </summary>
        public void Report(T value) { lock (All) All.Add(value); }
    }
}

public class P4SessionTests : P4Test
{
    [Fact]
    public async Task LoginOpensTheSessionAndTheServerKeyIsTrusted()
    {
        var p = Project("alice");
        // Another client (a tickets file of its own) logs in as alice first: that doesn't log this one in.
        var other = new System.Diagnostics.ProcessStartInfo(Exe, ["-p", p.Port, "-u", "alice", "login"]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        other.Environment["P4TICKETS"] = Path.Combine(TestSetup.Folder(), "tickets");
        // The password goes in on stdin, and the exit code of 0 shows the other login really
        // succeeded, so the Refused state that follows comes from the separate tickets file rather
        // than from a failed login.
        using (var login = System.Diagnostics.Process.Start(other)!) { login.StandardInput.WriteLine("pw-alice"); login.StandardInput.Close(); login.WaitForExit(); Assert.Equal(0, login.ExitCode); }
        Assert.Equal(Session.Refused, await P4.SessionState(p));
        Assert.Contains("Password invalid", (await P4.Login(p, "wrong")).Err);
        Assert.True((await P4.Login(p, "pw-alice")).Ok);
        Assert.Equal(Session.Open, await P4.SessionState(p));

        // A server fingerprint the project does not yet record makes LoggedIn false; once the
        // project stores the same value it is true again, and a changed server fingerprint is
        // refused.
        Server("""{"Fingerprint": "AB:CD:EF"}""");
        Assert.False(await P4.LoggedIn(p));
        p.Fingerprint = "AB:CD:EF";
        Assert.True(await P4.LoggedIn(p));
        Server("""{"Fingerprint": "12:34:56"}""");
        Assert.Equal(Session.Refused, await P4.SessionState(p));
        // Replacing the settings with only Down makes the server unreachable, which is a state
        // distinct from Refused.
        Server("""{"Down": true}""");
        Assert.Equal(Session.Unreachable, await P4.SessionState(p));
    }
}

public class P4PullTests : P4Test
{
    [Fact]
    public async Task PullPlansAndBringsTheDepotWithProgress()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "a\r\n"), ("Art/b.png", "png\0data"));
        var bob = await Join("bob");

        var (plan, _) = await P4.PullPlan(bob);
        // The expected plan lists //Game/Art/b.png before //Game/a.txt, and each entry carries the
        // action "added".
        Assert.Equal(["added //Game/Art/b.png", "added //Game/a.txt"], plan!.Select(r => r.Action + " " + r.DepotFile));
        var seen = new Seen<SyncState>();
        var (r, updated) = await P4.SyncWithProgress(bob, seen, default);
        Assert.True(r.Ok, r.Text);
        Assert.Equal(2, updated);
        // The last report is 2 of 2 files and 10 of 10 bytes: a.txt is stored as "a\n" (2 bytes)
        // and b.png as "png", a NUL and "data" (8 bytes).
        Assert.Equal(new SyncState(2, 2, 10, 10), seen.All[^1]);
        // The "a\r\n" alice wrote arrives as "a\n", and read-only because of noallwrite.
        Assert.Equal("a\n", Read(bob, "a.txt"));
        Assert.True(ReadOnly(bob, "a.txt"));
        // A second sync with nothing new reports 0 updated files.
        Assert.Equal(0, (await P4.SyncWithProgress(bob, seen, default)).Updated);
    }

    [Fact]
    public async Task PullTakesOverWritableFilesAndSettlesLocalCopies()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("changed.txt", "1"), ("same.txt", "1"));
        var bob = await Join("bob");
        await Pull(bob);
        // changed.txt is edited without being opened; same.txt only becomes writable with
        // unchanged content; theirs.txt exists only locally until alice adds it.
        Write(bob, "changed.txt", "bob's work");
        File.SetAttributes(Local(bob, "same.txt"), FileAttributes.Normal);
        Write(bob, "theirs.txt", "bob's own copy");
        await Send(alice, "second", ("changed.txt", "2"), ("same.txt", "2"), ("theirs.txt", "server"));

        var (r, _) = await P4.SyncWithProgress(bob, new Seen<SyncState>(), default);
        Assert.True(r.Ok, r.Text);
        // The edited file is kept and reported by local path; the merely writable one with
        // unchanged content is overwritten with revision 2.
        Assert.Equal([Local(bob, "changed.txt")], r.LocalWork);
        Assert.Equal("bob's work", Read(bob, "changed.txt"));
        Assert.Equal("2", Read(bob, "same.txt"));
        // A local file that the server now also has is reported by depot path and left as it was,
        // not overwritten.
        Assert.Equal("//Game/theirs.txt", Assert.Single(r.ServerToo).DepotPath);
        Assert.Equal("bob's own copy", Read(bob, "theirs.txt"));
    }

    [Fact]
    public async Task AFileWhereTheDepotHasAFolderFailsAloneAndIsReported()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "a"), ("Art/b.txt", "b"));
        var bob = await Join("bob");
        // A local file named Art stands where the depot has the folder Art/, so only Art/b.txt can
        // fail; a.txt must still arrive.
        Write(bob, "Art", "bob's file");

        var (r, _) = await P4.SyncWithProgress(bob, new Seen<SyncState>(), default);
        Assert.False(r.Ok);
        Assert.Equal("a", Read(bob, "a.txt"));
        Assert.Equal(Local(bob, "Art/b.txt"), FailureFile(Assert.Single(SyncFailures(r))));
    }

    [Fact]
    public async Task AServerCopyIsTakenOrTheLocalOneKept()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "server a"), ("b.txt", "server b"));
        var bob = await Join("bob");

        // Taking the server copy overwrites the local file and returns the path of a backup
        // holding the local content.
        var (taken, backup) = await P4.TakeServerCopy(bob, new ServerCopy("//Game/a.txt", Write(bob, "a.txt", "bob a"), 1), default, TestSetup.Folder());
        Assert.True(taken.Ok, taken.Text);
        Assert.Equal("server a", Read(bob, "a.txt"));
        Assert.Equal("bob a", File.ReadAllText(backup));

        Assert.True((await P4.KeepLocalCopy(bob, new ServerCopy("//Game/b.txt", Write(bob, "b.txt", "bob b"), 1))).Ok);
        Assert.Equal("bob b", Read(bob, "b.txt"));
        // Keeping the local copy leaves the content in place and opens the file for edit.
        Assert.Equal("edit", (await P4.FactsOf(bob, "//Game/b.txt"))!.Action);
    }

    [Fact]
    public async Task RecentChangesAndHowFarBehind()
    {
        var alice = await Join("alice");
        var first = await Send(alice, "first", ("a.txt", "1"));
        var bob = await Join("bob");
        await Pull(bob);
        var second = await Send(alice, "second", ("a.txt", "2"));

        // Recent changes come newest first.
        Assert.Equal([(second, "alice", "second"), (first, "alice", "first")],
            (await P4.RecentChanges(bob, 10)).Select(c => (c.Number, c.User, c.Description)));
        // Bob synced the first change but not the second, so he is one change behind and his have
        // change is the first.
        Assert.Equal(1, await P4.Behind(bob));
        Assert.Equal(first, await P4.HaveChange(bob));

        // A delete leaves the have list: once up to date the workspace stands at it, not behind it.
        await Pull(bob);
        var gone = await P4.DeleteNow(bob, ["//Game/a.txt"], "gone");
        Assert.Equal((0, gone.Change), (await P4.Behind(bob), await P4.HaveChange(bob)));
    }

    [Fact]
    public async Task AuditRepairsTheWorkspaceAndForcedDownloadRestoresContent()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "a"), ("gone.txt", "g"), ("edit.txt", "e"));
        File.Delete(Local(alice, "gone.txt"));
        Write(alice, "edit.txt", "changed");
        Write(alice, "new.txt", "n");

        // The deleted file is fetched again (counted as redownloaded), the edited one opened
        // (counted as changed), and the new file opened by depot path.
        var audit = await P4.Audit(alice, null);
        Assert.Equal(1, audit.Redownloaded);
        Assert.Equal(1, audit.ChangedOpened);
        Assert.Equal(["//Game/new.txt"], audit.NewOpened);
        Assert.Equal("g", Read(alice, "gone.txt"));

        File.SetAttributes(Local(alice, "a.txt"), FileAttributes.Normal);
        File.WriteAllText(Local(alice, "a.txt"), "damaged");
        // Restoring the read-only attribute hides the damage from attribute checks, so only a
        // content comparison can find it; it is reported as damaged, not opened.
        File.SetAttributes(Local(alice, "a.txt"), FileAttributes.ReadOnly);
        var work = await P4.FindLocalWork(alice);
        Assert.Equal(["//Game/a.txt"], work.Damaged);
        Assert.Equal(["//Game/edit.txt", "//Game/new.txt"], work.Opened);
        var (done, total, _, stopped) = await P4.ForceRedownload(alice, work, null);
        Assert.Equal((2, 2, false), (done, total, stopped));
        // The forced download finished without stopping and put the depot content back over the
        // damaged file.
        Assert.Equal("a", Read(alice, "a.txt"));
    }
}

public class P4SendTests : P4Test
{
    [Fact]
    public async Task MyFilesAndTheTeamsFiles()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "1"), ("Maps/m.uasset", "map"));
        var bob = await Join("bob");
        await Pull(bob);
        Write(alice, "a.txt", "2");
        Write(alice, "Maps/m.uasset", "map 2");
        // Alice's edits are opened here, including m.uasset, which the typemap opens with a lock.
        Assert.True((await P4.ReconcileNow(alice)).Ok);

        // Opened files come back with action and depot path, m.uasset before a.txt.
        Assert.Equal(["edit //Game/Maps/m.uasset", "edit //Game/a.txt"], (await P4.MyOpened(alice)).Select(f => f.Action + " " + f.DepotPath));
        Assert.Empty(await P4.MyOpened(bob));
        var team = await P4.TeamOpened(bob);
        // Bob sees alice's open files by bare file name and user; only the .uasset carries the
        // lock from the typemap.
        Assert.Equal([("m.uasset", "alice", true), ("a.txt", "alice", false)], team.Select(f => (f.Name, f.User, f.Locked)));
    }

    [Fact]
    public async Task LocalWorkIsFoundOpenedAndSent()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("keep.txt", "1"), ("gone.txt", "1"), ("Maps/m.uasset", "map"));
        var bob = await Join("bob");
        await Pull(bob);
        Write(bob, "Maps/m.uasset", "bob's map");
        // Bob opens m.uasset, which takes its exclusive lock before alice touches her copy.
        Assert.True((await P4.ReconcileNow(bob)).Ok);
        Write(alice, "keep.txt", "2");
        File.Delete(Local(alice, "gone.txt"));
        Write(alice, "new.txt", "n");
        Write(alice, "ağaç.txt", "name the rule refuses");
        Write(alice, "Maps/m.uasset", "alice's map");

        // Unopened local work is listed as "offline", except for m.uasset, which is reported as
        // locked by bob; the names are sorted ordinally before comparing.
        Assert.Equal(["add ağaç.txt offline", "add new.txt offline", "delete gone.txt offline", "edit keep.txt offline", "edit m.uasset locked:bob"],
            (await P4.OfflineDetailed(alice)).Select(f => $"{f.Action} {f.Name} {f.Change}").Order(StringComparer.Ordinal));
        Assert.True((await P4.ReconcileNow(alice)).Ok);
        var opened = (await P4.MyOpened(alice)).Select(f => f.DepotPath).ToList();
        // After reconcile, neither the file whose name the naming rule refuses nor the file bob
        // has locked is opened, which leaves three.
        Assert.Equal(["//Game/gone.txt", "//Game/keep.txt", "//Game/new.txt"], opened);

        var seen = new Seen<SyncState>();
        var sent = await P4.SubmitFiles(alice, "work", opened, default, seen);
        Assert.True(sent.Ok, sent.Text);
        Assert.True(SubmittedChange(sent) > 0);
        // 3 of 3 files, and 2 bytes: "2" and "n" are one byte each, and the delete sends none.
        Assert.Equal(new SyncState(3, 3, 2, 2), seen.All[^1]);
        // Bob's view of the file head shows the delete alice submitted.
        Assert.Equal("delete", (await P4.FactsOf(bob, "//Game/gone.txt"))!.HeadAction);
    }

    [Fact]
    public async Task WorkIsRevertedDiscardedDeletedOrReset()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "1"), ("b.txt", "1"));
        Write(alice, "a.txt", "2");
        Write(alice, "new.txt", "n");
        Assert.True((await P4.ReconcileNow(alice)).Ok);

        Assert.True((await P4.RevertFile(alice, "//Game/a.txt")).Ok);
        Assert.Equal("1", Read(alice, "a.txt"));
        // Discarding a new file removes both the local file and its open, so nothing is left
        // opened.
        var discarded = await P4.DiscardNew(alice, "//Game/new.txt", false);
        Assert.True(discarded.Ok, discarded.Why);
        Assert.False(File.Exists(Local(alice, "new.txt")));
        Assert.Empty(await P4.MyOpened(alice));

        var deleted = await P4.DeleteNow(alice, ["//Game/b.txt"], "remove b");
        Assert.True(deleted.Ok, deleted.Why);
        // Left lists paths the delete could not complete; it is empty here because b.txt was open
        // nowhere.
        Assert.Empty(deleted.Left);
        Assert.False(File.Exists(Local(alice, "b.txt")));
        Assert.Equal("delete", (await P4.FactsOf(alice, "//Game/b.txt"))!.HeadAction);

        Write(alice, "a.txt", "3");
        Assert.True((await P4.ReconcileNow(alice)).Ok);
        // Creates an extra numbered pending change with a description, so the reset must clear
        // pending changes too, not just opened files.
        Assert.True((await P4.Run(alice, "Change: new\nDescription:\n\tleft empty", default, "change", "-i")).Ok);
        Assert.True((await P4.ResetList(alice)).Ok);
        Assert.Empty(await P4.MyOpened(alice));
        // The reset drops the opens and pending changes but keeps the local content.
        Assert.Equal("3", Read(alice, "a.txt"));
        Assert.Equal("", (await P4.Run(alice, null, default, "-ztag", "changes", "-s", "pending")).Out);
    }

    [Fact]
    public async Task AddsWhoseFileIsGoneAreDropped()
    {
        var alice = await Join("alice");
        Write(alice, "new.txt", "n");
        Assert.True((await P4.ReconcileNow(alice)).Ok);
        File.Delete(Local(alice, "new.txt"));
        // The add was opened, then its file removed; one such add is dropped.
        Assert.Equal(1, await P4.DropMissingAdds(alice));
        Assert.Empty(await P4.MyOpened(alice));
    }

    [Fact]
    public async Task AConflictKeepsMineOrTakesTheirs()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("mine.txt", "1"), ("theirs.txt", "1"));
        var bob = await Join("bob");
        await Pull(bob);
        await Send(bob, "bob's", ("mine.txt", "bob"), ("theirs.txt", "bob"));
        Write(alice, "mine.txt", "alice");
        Write(alice, "theirs.txt", "alice");
        Assert.True((await P4.ReconcileNow(alice)).Ok);

        // Bob has submitted over both files, so alice's submit is refused until she resolves; the
        // failed submit leaves her files in the default change.
        var early = await P4.SubmitFiles(alice, "too early", ["//Game/mine.txt"]);
        Assert.Contains("must resolve", early.Err);
        Assert.All(await P4.MyOpened(alice), f => Assert.Equal("default", f.Change));
        // Resolving as mine makes the same submit succeed.
        Assert.True((await P4.KeepMine(alice, "//Game/mine.txt")).Ok);
        Assert.True((await P4.SubmitFiles(alice, "mine wins", ["//Game/mine.txt"])).Ok);

        // Taking theirs writes bob's content, backs up alice's version to the given folder, and
        // reverts the open.
        var theirs = await P4.TakeTheirs(alice, "//Game/theirs.txt", default, TestSetup.Folder());
        Assert.True(theirs.Ok, theirs.Text);
        Assert.Equal("bob", Read(alice, "theirs.txt"));
        Assert.Equal("alice", File.ReadAllText(theirs.Backup));
        Assert.Empty(await P4.MyOpened(alice));
    }

    [Fact]
    public async Task PluginUpdateSendsTheNewPackageAndDeletesWhatItNoLongerHolds()
    {
        var alice = await Join("alice");
        await Send(alice, "plugin 1", ("Plugins/PVersion/PVersion.uplugin", "{ \"Version\": 1 }"), ("Plugins/PVersion/Old.dll", "o"), ("Plugins/PVersion/Keep.txt", "k"));
        var pkg = TestSetup.Folder();
        File.WriteAllText(Path.Combine(pkg, "PVersion.uplugin"), "{ \"Version\": 2, \"VersionName\": \"1.2\" }");
        File.WriteAllText(Path.Combine(pkg, "Keep.txt"), "k2");

        // The package holds PVersion.uplugin and Keep.txt but not Old.dll; its version values
        // match the uplugin text written above.
        var o = await P4.UpdatePlugin(alice, new PluginUpdate.Package(2, "1.2", "console", pkg), default, TestSetup.Folder());
        Assert.Equal(PluginUpdate.Result.Updated, o.Result);
        // Files that the old plugin folder had but the package lacks are submitted as deletes.
        Assert.Equal("delete", (await P4.FactsOf(alice, "//Game/Plugins/PVersion/Old.dll"))!.HeadAction);
        var bob = await Join("bob");
        await Pull(bob);
        Assert.Equal("k2", Read(bob, "Plugins/PVersion/Keep.txt"));
        Assert.False(File.Exists(Local(bob, "Plugins/PVersion/Old.dll")));
    }
}

public class P4ShelfAndHistoryTests : P4Test
{
    [Fact]
    public async Task ShelvedWorkIsListedUnshelvedAndTidied()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "1"));
        Write(alice, "a.txt", "draft");
        Assert.True((await P4.ReconcileNow(alice)).Ok);
        Assert.True((await P4.Shelve(alice, ["//Game/a.txt"])).Ok);
        Assert.Equal("default", Assert.Single(await P4.MyOpened(alice)).Change);

        // Same user, second workspace and folder; the shelf made in alice-pc must be visible from
        // here.
        var laptop = await Join("alice", "alice-laptop");
        await Pull(laptop);
        var shelf = Assert.Single(await P4.MyShelves(laptop));
        // The shelf records the workspace it came from and one file.
        Assert.Equal(("alice-pc", 1), (shelf.Workspace, shelf.Files));
        Assert.True((await P4.Unshelve(laptop, shelf.Change)).Ok);
        Assert.Equal("draft", Read(laptop, "a.txt"));

        // Tidying from the original workspace removes the shelf, which the laptop then no longer
        // lists.
        await P4.TidyShelf(alice, null);
        Assert.Empty(await P4.MyShelves(laptop));
    }

    [Fact]
    public async Task HistoryListsRevisionsAndAnOldOneComesBack()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "one"), ("b.txt", "b"));
        await Send(alice, "second", ("a.txt", "two"));
        // Revisions come newest first, with their change descriptions.
        Assert.Equal([(2, "second"), (1, "first")], (await P4.History(alice, "//Game/a.txt")).Select(r => (r.Rev, r.Description)));
        Assert.Equal("alice", await P4.LastSubmitter(alice, "//Game/a.txt"));

        Write(alice, "a.txt", "unsent");
        // Restoring revision 1 over an unsent local edit backs that edit up, writes the old
        // content and opens the file for edit.
        var restored = await P4.RestoreVersion(alice, "//Game/a.txt", 1, default, TestSetup.Folder());
        Assert.True(restored.Ok, restored.Text);
        Assert.Equal("one", Read(alice, "a.txt"));
        Assert.Equal("unsent", File.ReadAllText(restored.Backup));
        Assert.Equal("edit", (await P4.FactsOf(alice, "//Game/a.txt"))!.Action);

        Assert.True((await P4.DeleteNow(alice, ["//Game/b.txt"], "drop b")).Ok);
        Assert.True((await P4.RestoreVersion(alice, "//Game/b.txt", 1, default, TestSetup.Folder())).Ok);
        // For a file deleted at head, restoring an old revision opens it as an add instead.
        Assert.Equal("add", (await P4.FactsOf(alice, "//Game/b.txt"))!.Action);
    }

    [Fact]
    public async Task AFolderIsListedAndARevisionPrinted()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "one"), ("Art/b.png", "png"), ("Art/Old/c.txt", "c"));
        await Send(alice, "second", ("a.txt", "two"));

        // Only direct children are listed: a.txt with head and have revision 2 and the folder Art,
        // while Art/b.png and Art/Old stay inside Art.
        var (files, folders) = await P4.ListFolder(alice, "");
        Assert.Equal([("a.txt", 2, 2)], files.Select(f => (f.Name, f.HeadRev, f.HaveRev)));
        Assert.Equal(["Art"], folders);
        var (art, below) = await P4.ListFolder(alice, "Art");
        Assert.Equal(["b.png"], art.Select(f => f.Name));
        Assert.Equal(["Old"], below);

        var target = Path.Combine(TestSetup.Folder(), "a1.txt");
        Assert.True(await P4.PrintRevision(alice, "//Game/a.txt", 1, target, 1000));
        Assert.Equal("one", File.ReadAllText(target));
        Assert.False(await P4.PrintRevision(alice, "//Game/a.txt", 2, target, 2));
    }

    [Fact]
    public async Task WorkspaceIsMadeWritableAndBackToCheckouts()
    {
        var alice = await Join("alice");
        await Send(alice, "first", ("a.txt", "1"));
        Assert.True(ReadOnly(alice, "a.txt"));

        // Turning the workspace writable returns a non-empty text and clears the read-only flag on
        // synced files; UseCheckouts turns AllWrite off again.
        Assert.NotEqual("", await P4.MakeWritable(alice));
        Assert.True(await P4.AllWrite(alice));
        Assert.False(ReadOnly(alice, "a.txt"));
        await P4.UseCheckouts(alice);
        Assert.False(await P4.AllWrite(alice));
    }
}
