using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriLio.Desktop.Services;

namespace FenriLio.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private bool _searching;
    private bool _projectSearchMode;

    /// <summary>
    /// Runs the "find a project" flow: fetches the user's projects and lets
    /// them open/switch in the Team view.
    /// </summary>
    [RelayCommand]
    private async Task SearchProjectAsync(string? query, CancellationToken ct)
    {
        // Single-flight guard: a second search while one is awaiting is dropped rather than
        // queued, so the console never lists projects twice at once.
        if (_searching) return;
        _searching = true;
        // Search mode is left on after the listing finishes; only EndProjectSearch turns it off.
        _projectSearchMode = true;
        NavIndex = NavTeam;
        try
        {
            // A null query is sent as an empty string, so the console never receives null.
            await _console.ListProjectsAsync(query ?? "", ct);
        }
        finally
        {
            // Cleared in finally so a cancelled or failed listing does not leave search blocked
            // for the rest of the session.
            _searching = false;
        }
    }

    [RelayCommand]
    private void EndProjectSearch()
    {
        _projectSearchMode = false;
    }

    // ---- Subscription notes ------------------------------------------------

    [ObservableProperty] private bool billingCanRenew;
    private bool _billingDismissed;
    private bool _billingEnded;

    [RelayCommand]
    private void RenewSubscription()
    {
        OpenUrl(BillingNote.RenewUrl(SessionInfo.StudioName(_settings.ConsoleUrl)));
    }

    /// <summary>
    /// The note with the button changes its words a little when it can't open
    /// the payment page for you.
    /// </summary>
    public string RenewSuffix => BillingCanRenew ? " " + L.S("billing_renew") : "";

    [RelayCommand]
    private void DismissBillingNote()
    {
        // The dismissed flag is set before the observable property changes, so anything reacting
        // to BillingCanRenew already sees the note as dismissed.
        _billingDismissed = true;
        BillingCanRenew = false;
    }

    /// <summary>
    /// A quiet note when the FenriLio server hasn't answered in a while.
    /// </summary>
    [ObservableProperty] private bool serverDown;

    // ---- Finding Blender ---------------------------------------------------

    /// <summary>
    /// True while the folder is being picked or the add-on is being installed,
    /// so the button can be spelled out instead of just spinning.
    /// </summary>
    [ObservableProperty] private bool blenderInstalling;

    /// <summary>
    /// Opens a folder picker for finding a Blender the search didn't find —
    /// sometimes Blender is on the computer but wasn't found, so this lets the
    /// person point at it and try the add-on again.
    /// </summary>
    [RelayCommand]
    private async void LookForBlender()
    {
        var folder = Native.PickBlenderFolder(
            Native.Win32Window(), L.S("blender_locate_prompt"));
        // A cancelled picker returns null, and nothing is marked as installing.
        if (folder == null) return;

        // Set only after a folder is chosen, so cancelling the picker never flashes the busy
        // state.
        BlenderInstalling = true;
        try
        {
            await _console.Blender.LookInFolderAsync(folder);
        }
        finally
        {
            // Reset in finally so a failed look-up does not leave the button stuck in its
            // installing wording.
            BlenderInstalling = false;
        }
    }

    /// <summary>
    /// Downloads the add-on from the FenriLio server and has a Blender install
    /// it, so the person doesn't have to fetch a file themselves.
    /// </summary>
    [RelayCommand]
    private async Task InstallBlenderAddonAsync()
    {
        BlenderInstalling = true;
        // Starts false so an exception from the install skips the restart prompt below.
        var done = false;
        try
        {
            done = await _console.Blender.InstallAddonAsync();
        }
        finally
        {
            // The busy flag is cleared before the message box, which blocks; otherwise the button
            // would show as installing while the dialog is up.
            BlenderInstalling = false;
        }

        // Only once the installer has actually started — otherwise this would
        // ask them to restart for an install that never happened.
        if (done && !BlenderSetup.IsRunning())
            Native.Message(L.S("blender_addon_title"), L.S("blender_addon_restart"));
    }

    /// <summary>
    /// Reports "since when it hasn't reached the server". It's a timer-driven
    /// moment — refreshed by <see cref="RefreshServerCopyAsync"/> rather than
    /// kept up to the second, so the ticker could never catch it.
    /// </summary>
    public string BehindFor => _behindFor;
    private string _behindFor;
    public string OnlineFor => _onlineFor;
    private string _onlineFor;
    private string _serverRefreshedFor;

    // Set while holding back the Refresh shown to the team. Guards against it
    // running again before it's answered — where one would clear the dot and
    // the other would put it straight back.
    private bool _refreshingServer;

    [ObservableProperty]
    private bool isUnrealProject;

    [ObservableProperty]
    private bool pluginBuilding;
    [ObservableProperty]
    private bool pluginNeedsVs;
    private CancellationTokenSource _pluginCts;

    [RelayCommand]
    private async Task InstallUnrealPluginAsync()
    {
        var folder = Native.PickUnrealProjectFolder(
            Native.Win32Window(), L.S("unreal_locate_prompt"));
        // Null means the picker was cancelled; nothing is reset or started.
        if (folder == null) return;

        PluginBuilding = true;
        // Cleared before each attempt, so a Visual Studio requirement from a previous run does not
        // carry over into this one.
        PluginNeedsVs = false;
        try
        {
            var done = await _console.Unreal.InstallAsync(
                Path.Combine(folder, ProjectItem.Folder));
            // A null result means nothing was installed, so no restart message is shown; the
            // finally block still clears PluginBuilding.
            if (done == null) return; // already up to date

            // True and false pick two different restart wordings; null has already returned above.
            Native.Message(L.S("unreal_plugin_title"),
                done.Value ? L.S("unreal_plugin_restart") : L.S("unreal_plugin_restart2"));
        }
        finally
        {
            PluginBuilding = false;
        }
    }

    [RelayCommand]
    private async Task BuildUnrealPluginAsync()
    {
        var project = Selected?.KnownFolder;
        // Only a project with a known local folder can be built; without one this does nothing.
        if (project == null) return;

        PluginBuilding = true;
        PluginNeedsVs = false;
        // A new source on every build; the earlier one is replaced without being cancelled or
        // disposed.
        _pluginCts = new CancellationTokenSource();
        try
        {
            var done = await _console.Unreal.InstallAsync(project, _pluginCts.Token);
            if (done == null) return;

            Native.Message(L.S("unreal_plugin_title"),
                done.Value ? L.S("unreal_plugin_restart") : L.S("unreal_plugin_restart2"));
        }
        finally
        {
            // Cleared in finally so a cancelled or failed build does not leave the build state on.
            PluginBuilding = false;
        }
    }

    [RelayCommand]
    private void StopPluginBuild()
    {
        // Cancels through the Unreal service rather than _pluginCts, so installs started without
        // that token can be stopped too.
        _console.Unreal.Cancel();
    }

    [ObservableProperty]
    private bool toolsOffer;
    [ObservableProperty]
    private bool toolsInstalling;
    private bool _toolsRestart;

    [RelayCommand]
    private async Task InstallBuildToolsAsync()
    {
        var tools = _console.Unreal.Tools;
        // The offer is hidden before the install starts, so it cannot be clicked twice while the
        // first install is still running.
        ToolsOffer = false;
        ToolsInstalling = true;
        try
        {
            var ok = await tools.InstallAsync();
            // A nullable result: true means installed, null means an install is already running,
            // and false means it did not finish.
            if (ok == true)
                Native.Message(L.S("tools_title"), L.S("tools_done"));
            else if (ok == null)
            {
                // Already under way. The installer's window can be hidden, and
                // when it is it looks like nothing happened — bring it forward.
                tools.BringToFront();
            }
            else if (tools.DidNotOpen)
                Native.Message(L.S("tools_title"), L.S("tools_no"));
            else if (!tools.Started)
                Native.Message(L.S("tools_title"), L.S("tools_declined"));
            else if (!_toolsRestart)
            {
                Native.Message(L.S("tools_title"), L.S("tools_installed"));
                // The installed-but-needs-restart message is shown at most once for the life of
                // this view model.
                _toolsRestart = true;
            }
        }
        finally
        {
            // Cleared in finally so the installing state ends even when the installer throws.
            ToolsInstalling = false;
        }
    }

    [RelayCommand]
    private void DeclineBuildTools()
    {
        // Saved right away so the dismissal survives a restart of the app.
        _settings.DismissedBuildTools = true;
        _settings.Save();
        ToolsOffer = false;
    }

    /// <summary>
    /// Hands the person off to Visual Studio's download, which Unreal points
    /// at, while this keeps watching for the install. Once it is found, the
    /// build goes ahead on its own.
    /// </summary>
    [RelayCommand]
    private void OpenVsDownload()
    {
        var url = _console.Unreal.ProjectFor(Selected?.KnownFolder ?? "")?.VisualStudio?.DownloadUrl
            ?? UnrealProject.VisualStudioDownload;
        OpenUrl(url);

        // Opening the download undoes an earlier "don't offer" choice, so the offer can come back
        // while the watch runs.
        _settings.DismissedBuildTools = false;
        _settings.Save();

        ToolsOffer = true;
        // Fire-and-forget: the watch outlives this command and calls back when the tools appear.
        _ = _console.Unreal.WatchForBuildToolsAsync(async () =>
        {
            // The callback may run off the UI thread, so observable properties are only set
            // through the dispatcher.
            await DispatchAsync(() => ToolsOffer = false);

            // A plugin build that asked for the tools was waiting — carry it on.
            if (PluginNeedsVs && Selected?.KnownFolder is { } folder)
                await DispatchAsync(() => BuildUnrealPluginCommand.Execute(null));
        });
    }

    private readonly AppSettings _settings;
    private readonly ConsoleClient _console;
    private readonly P4Service _p4;
    private readonly Updater _updater;

    // ---- Help --------------------------------------------------------------

    private readonly Guide _guide;

    /// <summary>
    /// Whether the Help panel is open.
    /// </summary>
    [ObservableProperty]
    private bool helpOpen;

    /// <summary>
    /// True when the Ask box was used but nothing in the guide matched, so the
    /// panel can say so rather than sitting empty.
    /// </summary>
    [ObservableProperty]
    private bool helpNoMatch;

    [RelayCommand]
    private void ToggleHelp()
    {
        // Plain flip; nothing else is reset when the panel opens or closes.
        HelpOpen = !HelpOpen;
    }

    [RelayCommand]
    private void ClearChat()
    {
        _console.Chat.Clear();
    }

    /// <summary>
    /// Opens the folder the logs are written to, so there's one obvious place
    /// to find them rather than a path on a screen.
    /// </summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            var dir = Log.FolderPath;
            // The folder is created first so the shell has something to open on a fresh install
            // that has not logged yet.
            System.IO.Directory.CreateDirectory(dir);
            // UseShellExecute hands the folder path to the shell, which opens it in the system
            // file browser.
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Whether the assistant replies to the hints it logs — nearby errors,
    /// stuck syncs — rather than only when the person stops to ask.
    ///
    /// Changing it asks the server where it came out, since the server's count
    /// is the one it holds to. When this app can't reach the server it simply
    /// goes on asking only when bidden.
    ///
    /// Turning it off clears what's been heard, rather than picking up from
    /// where a turn-off would have left off: another turn-on would then answer
    /// for all of it at once — where a person who came bad would find the help
    /// arriving in a burst, which only made the worse of it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AssistantHint), nameof(HasAssistantHint))]
    private bool assistantOn;

    [ObservableProperty]
    private bool chatBusy;
    [ObservableProperty]
    private bool updateReady;

    [RelayCommand]
    private async Task AskHelpAsync(CancellationToken ct)
    {
        // The no-match flag is reset before each ask, so an earlier empty result does not stay on
        // screen.
        HelpNoMatch = false;
        await _console.Chat.SendAsync(Selected?.P4client, ct);
    }

    // ---- Chat replies with buttons of their own ----------------------------

    /// <summary>
    /// Buttons under an assistant reply — an emailed fix can be sent from
    /// here, which is the point of it: the person gets back to nobody, so the
    /// thing they're meant to do has to be where they'll see it.
    /// </summary>
    [RelayCommand]
    private async Task RunChatActionAsync(ChatBubble item, CancellationToken ct)
    {
        // A null bubble or a bubble with no action does nothing.
        if (item?.Action == null) return;
        // Action kinds not listed here fall through and do nothing.
        switch (item.Action.Kind)
        {
            case ResolveAction.Support:
                await _console.SendSupportAsync(item.Action.Body, ct);
                break;
            case ResolveAction.Handled:
                _console.Chat.DismissAction(item);
                break;
            case ResolveAction.Convert:
                ConvertFolder(item.Action.Body);
                break;
        }
    }

    /// <summary>
    /// Converts a project to FenriLio — what the Assistant's "convert" button
    /// sends the person to do. Has to be with them: part of it becomes a P4
    /// workspace, and that changes the folder it came from.
    /// </summary>
    private void ConvertFolder(string folder)
    {
        string path;
        // A path that cannot be mapped to this machine ends the convert with no message.
        try { path = PlatformPaths.ExpandToHost(folder); }
        catch { return; }

        // A missing folder is reported with its expanded path, so the person sees the path that
        // was actually checked.
        if (!System.IO.Directory.Exists(path))
        {
            Native.Message(L.S("open_convert_title"), string.Format(L.S("assist_convert_missing"), path));
            return;
        }

        NavIndex = NavTeam;

        // Store it where "Start a new project" would: from there the project
        // ends up Scanned, which is what makes its Convert button appear.
        FilesPicked = new FilesEntry(Path.GetFileName(path), path);
        // Marks the project root as lying outside the folder it was found in.
        _rootElsewhere = path;
        ShowProject = false;
        ShowSetup = false;
        // Not awaited: the scan runs in the background while the Team view shows.
        _console.ScanFolderAsync(path, true);
    }

    [RelayCommand]
    private async void AskAboutError()
    {
        var text = L.TakeClipboard();
        // An empty clipboard sends nothing; the clipboard text is trimmed before it goes into the
        // prompt.
        if (text == "") return;

        NavIndex = NavTeam;
        await _console.Chat.SendAsync(Selected?.P4client,
            string.Format(L.S("err_prompt"), text.Trim()));
    }

    // ---- Help: the guide's links -------------------------------------------

    [RelayCommand]
    private async Task RunHelpActionAsync(HelpItem item)
    {
        // A null item switches on null, matches no case and does nothing.
        switch (item?.Kind)
        {
            case HelpItem.Unknown:
                await _console.Chat.AskAcceptAsync();
                break;
            case HelpItem.Ask:
                await _console.Chat.SendAsync(Selected?.P4client,
                    item.Action, CancellationToken.None);
                break;
            case HelpItem.Open:
                // An unrecognised Body falls back to the Changes view rather than failing.
                NavIndex = item.Body switch
                {
                    "Team" => NavTeam,
                    "Names" => NavNames,
                    "Files" => NavFiles,
                    "Log" => NavLog,
                    _ => NavChanges,
                };
                break;
            case HelpItem.Url:
                Help.Open(item.Body);
                break;
        }
    }

    [RelayCommand]
    private async Task OpenTicketAsync()
    {
        await _console.OpenSupportTicketAsync(Selected?.P4client);
    }

    [ObservableProperty]
    private bool signedIn;

    [ObservableProperty]
    private bool busy;

    [ObservableProperty]
    private bool needPassword;

    [ObservableProperty]
    private int offlineCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AssistantHint), nameof(HasAssistantHint))]
    private ProjectItem selected;

    [ObservableProperty]
    private int newCount;

    [ObservableProperty]
    private int behindCount;

    [ObservableProperty]
    private bool behind;

    private FileSystemWatcher _watcher;
    private CancellationTokenSource _watchDebounce;

    private bool _checking;

    /// <summary>
    /// Non-empty when the yaml's project_root differs from the folder it
    /// was found in — i.e. the clone has been moved outside FenriLio.
    /// </summary>
    private string _rootElsewhere;

    /// <summary>
    /// Someone in the project has committed a path the name check objects to.
    /// Those files will sit out of every sync until the offending commit is
    /// shelved away. Shown as a note, and paired with the Fix names button.
    /// </summary>
    [ObservableProperty]
    private bool hasNameIssues;

    /// <summary>
    /// Files sitting out of sync while someone else has some open — shelved
    /// and able to trail a name that won't sync down to you.
    /// </summary>
    [ObservableProperty]
    private int blockedCount;

    /// <summary>
    /// Quieter than the name-check one. Someone else working on something is
    /// the normal case, so this is worth seeing once, not on every keystroke.
    /// </summary>
    [ObservableProperty]
    private bool blockedNoticeOpen;

    private int _blockedSnoozedAt;

    /// <summary>
    /// Runs the full name scan now rather than waiting for a sync or a shelve.
    /// Worth a button because projects most often end up with a bad path at
    /// rest — nobody is syncing one run by run after a camera copy.
    /// </summary>
    [RelayCommand]
    private async Task ScanNamesAsync()
    {
        // Skipped while busy or during setup; Selected is not null-checked here, so it must be set
        // whenever this command runs outside setup.
        if (!Busy && !ShowSetup)
            await _console.P4.GetAsync(Selected.P4client, c => ApplyCommitStatus(c, calm: false));
    }

    [RelayCommand]
    private void RevealInExplorer(string path)
    {
        Native.RevealInExplorer(path);
    }

    /// <summary>
    /// Sets an auto-synced copy aside and puts its files back to what the team
    /// shelved. Destructive for the local work — it's only offered on copies
    /// nothing has been written to yet, and asks first.
    /// </summary>
    [RelayCommand]
    private async Task TakeServerCopyAsync(P4Service.ServerCopy copy)
    {
        // Returns when there is no copy, or when the person declines to replace local work.
        if (copy == null || !Native.Confirm(L.S("copy_take_title"), string.Format(L.S("copy_take_body"),
                copy.Timestamp, copy.Description))) return;

        ProgressVisible = true;
        try
        {
            await _console.P4.TakeServerCopyAsync(copy,
                onMessage: m => ConsoleClient.SetWork(L.S(m)));
            await RemoteRowsAsync();
            // A non-operator loses a pending force re-download once the server copy has been
            // taken.
            if (!IsOperator) ForceArmed = false;
        }
        finally
        {
            // The work line is cleared in finally, so a failed take does not leave a stale status.
            ConsoleClient.SetWork("");
            ProgressVisible = false;
        }
    }

    /// <summary>
    /// Moves an auto-synced copy aside without taking the shelf — for when the
    /// local files are the ones that are wanted.
    /// </summary>
    [RelayCommand]
    private async Task KeepLocalCopyAsync(P4Service.ServerCopy copy)
    {
        if (copy == null || !Native.Confirm(L.S("copy_keep_title"), string.Format(L.S("copy_keep_body"),
                copy.Timestamp, copy.Description))) return;

        await _console.P4.DiscardServerCopyAsync(copy);
        await RemoteRowsAsync();
    }

    [RelayCommand]
    private void SnoozeBlocked()
    {
        // Remembers how far behind the project was when snoozed; with no project selected this
        // stores 0.
        _blockedSnoozedAt = Selected?.Outdated ?? 0;
        BlockedNoticeOpen = false;
    }

    [RelayCommand]
    private async void FixNames()
    {
        // The note is closed before the fix starts, so it does not stay up during a long rename.
        NameIssuesOpen = false;
        await _console.FixNamesAsync();
    }

    [RelayCommand]
    private async Task RenameAllInUnrealAsync()
    {
        var project = Selected?.KnownFolder;
        if (project == null) return;
        // Stops before closing the note when the person declines, so the note stays up.
        if (!NamesView.Confirm(L.S("names_rename_unreal"), L.S("names_rename_unreal_q"))) return;

        NameIssuesOpen = false;
        await _console.RenameAllInUnrealAsync(project);
    }

    [RelayCommand]
    private async Task RenameIssueAsync(NameCheck.Issue issue)
    {
        var project = Selected?.KnownFolder;
        if (issue == null || project == null) return;

        // A non-null result is an error message; null means the rename worked.
        if (await _console.RenameInUnrealAsync(project, issue) is { } error)
        {
            MessageSelectable.Show(error, L.S("names_rename_in_unreal"), Window);
            // When the error text mentions "closed", only the names are scanned again so the list
            // shows what is actually on disk.
            if (error.Contains("closed"))
                await _console.P4.ScanNamesOnlyAsync(Selected.P4client, true);
        }
    }

    /// <summary>
    /// Holds the team's-engine notice back, once for this project or for all.
    /// The whole project's rather than the per-shelf message's: it's the same
    /// question either way, and it shouldn't ask again when a shelf is opened.
    /// </summary>
    [RelayCommand]
    private void DismissTeamEngineNote()
    {
        // Only the first engine issue decides whether the dismissal covers every project or just
        // this one.
        var everywhere = TeamEngineIssue?.ElementAtOrDefault(0) is UnrealVersion.TeamEngine t && t.IsEveryProject;
        NoteDismiss.Write(everywhere
            ? L.S("team_engine_dismissed") + "engine=*never*"
            : L.S("team_engine_dismissed") + "engine=*never*.*started*" + Selected?.Folder);
        // Emptied straight away, so the note hides without waiting for a reload.
        TeamEngineIssue = [];
    }

    [RelayCommand]
    private async Task ResetListAsync()
    {
        if (!Native.Confirm(
            L.S("reset_title"),
            L.S("reset_text")))
            return;

        Busy = true;
        try
        {
            // The reset finishes before the refresh, so the refresh reads the list after the
            // reset.
            await _console.P4.ResetAsync(Selected?.P4client);
            await _console.RefreshAsync();
        }
        finally
        {
            // Busy is cleared even when the reset throws.
            Busy = false;
        }
    }

    // ---- My work (shelve) --------------------------------------------------

    [RelayCommand]
    private async Task ShelveAsync()
    {
        Busy = true;
        var lt = L.S("shelve_title");
        var text = L.S("field_physical_cue_desc");

        try
        {
            var result = await _console.P4.ShelveAsync(Selected?.P4client, Selected?.KnownFolder, text);
            // Nothing to shelve returns before the refresh at the bottom, so the Nothing branch of
            // that check is never reached from here.
            if (result.Status == P4Service.ShelveStatus.Nothing)
            {
                Native.Message(lt, L.S("shelve_nothing"));
                return;
            }

            // Shelf first, log after: the log call owns the busy spinner for
            // its own fetch, so nesting it inside ours left that spinner on
            // through the log's load and the next user action.
            if (result.Status == P4Service.ShelveStatus.Ok)
                await _console.P4.ShelveLogsAsync(Selected?.P4client, Selected?.KnownFolder, Window);

            // A status not named here, Failed included, shows the generic failure text.
            Native.Message(lt, result.Status switch
            {
                P4Service.ShelveStatus.Ok => L.S("shelve_done"),
                P4Service.ShelveStatus.Missing => L.S("shelve_missing"),
                P4Service.ShelveStatus.Moved => string.Format(L.S("shelve_moved"), result.Part),
                _ => L.S("shelve_failed"),
            });

            // A folder that held no sequences refreshes its bookmark here —
            // the daemon has long since gone quiet by the time a shelve runs.
            if (result.Status is P4Service.ShelveStatus.Ok or P4Service.ShelveStatus.Nothing)
                await _console.RefreshAsync();
        }
        finally
        {
            Busy = false;
        }
    }

    // ---- The copy on the server hasn't reached us yet ----------------------

    /// <summary>
    /// Files that are shelved and haven't been synced down — someone saved
    /// them, and the people who didn't have the list say "pull 1 file" where
    /// they should say this.
    /// </summary>
    [ObservableProperty]
    private int serverCopyCount;

    // ---- Team's engine, for an Unreal project not through FenriLio ---------

    /// <summary>What this machine has, read once when the project is picked.</summary>
    private UnrealVersion.Version _localEngine;

    private string _engineAssociation;

    /// <summary>
    /// The team target most recently asked about. Guards against a slow answer
    /// for an old selection landing over the new one.
    /// </summary>
    private string _engineCheckingFor;

    /// <summary>
    /// A P4 client holds one workspace, so a shelf can't be pulled onto the
    /// existing one — this makes that say so instead of failing with whatever
    /// Perforce thought the original work was.
    /// </summary>
    [ObservableProperty]
    private bool hasOtherShelves;

    // ---- Show completed ----------------------------------------------------

    [ObservableProperty]
    private bool historyOpen;

    // ---- Settings ----------------------------------------------------------

    [ObservableProperty]
    private bool settingsOpen;

    [ObservableProperty]
    private bool startWithWindows;

    /// <summary>
    /// Set while the checkbox is being filled in from the saved setting, so the
    /// fill-in doesn't count as the person clicking it.
    /// </summary>
    private bool _loadingSettings;

    // Index into the tidied-up language list below. -1 while loading, so the
    // control's own initial selection doesn't write anything.
    [ObservableProperty]
    private int languageIndex;

    // ---- The main navigation ----------------------------------------------
    private string _countsFor;

    /// <summary>0 = Changes, 1 = Files, 2 = History, 3 = Team, 4 = Names, 5 = Log.</summary>
    public const int NavChanges = 0;
    public const int NavFiles = 1;
    public const int NavHistory = 2;
    public const int NavTeam = 3;
    public const int NavNames = 4;
    public const int NavLog = 5;

    [ObservableProperty]
    private int navIndex;

    // ---- History audit -----------------------------------------------------

    [ObservableProperty]
    private bool auditOpen;

    [ObservableProperty]
    private bool auditNamesVisible;

    [ObservableProperty]
    private bool auditChangesVisible;

    [RelayCommand]
    private async void DismissAudit()
    {
        if (!Native.Confirm(
            L.S("audit_dismiss_title"),
            L.S("audit_dismiss_text")))
            return;

        AuditOpen = false;
        SelectedChange = null;
        await _console.CloseAuditAsync(Selected?.Folder);
    }

    [RelayCommand]
    private void ShowMyChanges()
    {
        AuditNamesVisible = false;
    }


    [RelayCommand]
    private void ShowNames()
    {
        AuditNamesVisible = true;
        SelectedChange = null;
    }


    [RelayCommand]
    private void AuditShowChanges()
    {
        AuditChangesVisible = true;
    }


    [RelayCommand]
    private void AuditShowNames()
    {
        AuditChangesVisible = false;
    }

    [RelayCommand]
    private async Task AuditAsync()
    {
        Busy = true;
        try
        {
            var ok = await _console.P4.AuditAsync(Selected?.P4client);
            Native.Message(L.S("audit_title"), ok
                ? L.S("audit_done")
                : string.Format(L.S("audit_failed_fmt"), _settings.SupportEmail));
        }
        finally
        {
            Busy = false;
        }
    }

    // ---- Force re-download -------------------------------------------------

    [ObservableProperty]
    private bool forceArmed;

    private P4Service.LocalWork _forceWork;

    [RelayCommand]
    private Task AskForceRedownloadAsync()
    {
        // A change a full sync wouldn't do anything to — while timelines are
        // in. Left named and enabled, the prompt would land on a view saying
        // nothing has changed and Confirm would then 'do' that. The reason
        // stays in the note, and re-offers the all-files sync.
        if (_forceWork?.PartialForTimelines == true) return Task.CompletedTask;

        ForceArmed = true;
        return Task.CompletedTask;
    }


    [RelayCommand]
    private void CancelForceRedownload()
    {
        ForceArmed = false;
        // The held work is dropped on cancel, so a later confirm cannot act on a stale partial
        // flag.
        _forceWork = null;
    }


    [RelayCommand]
    private async Task ConfirmForceRedownloadAsync()
    {
        ForceArmed = false;
        // A new source per run; StopSync cancels whichever one is current.
        _syncCts = new();
        CanStopSync = true;
        ProgressVisible = true;
        // The bar is reset before the download so it never starts from the last run's value.
        Progress = 0;
        try
        {
            await _console.P4.ForceRedownloadAsync(Selected?.P4client, Selected?.KnownFolder,
                Seen(), next => Progress = next,
                c => ApplyCommitStatus(c, calm: false),
                status: ConsoleClient.SetWork,
                partial: _forceWork?.PartialForTimelines,
                cancel: _syncCts.Token);
        }
        finally
        {
            CanStopSync = false;
            // Stop and progress are hidden even when the download throws or is cancelled.
            ProgressVisible = false;
        }
    }


    [RelayCommand]
    private void DismissSyncProblemNote()
    {
        NoteDismiss.Write(L.S("sync_problem_dismissed") + "ignore_sync_problem=true");
        SyncProblemVisible = false;
    }

    // ---- On a change view: nudge + undo ------------------------------------

    [RelayCommand]
    private async Task NudgeAsync(P4Service.FileRow row)
    {
        // A null row, such as a click on an empty cell, does nothing.
        if (row is null)
            return;

        NudgeCaption = await _console.PokeTargetAsync(Selected?.P4client, Selected?.KnownFolder, row.Path);
        // An empty caption means there was nobody to nudge, so no note is shown.
        NudgeVisible = NudgeCaption != "";
    }

    // ---- Undo last ---------------------------------------------------------

    [ObservableProperty]
    private bool undoArmed;

    private (int Id, string Description)? _undoPending;

    // ---- Take the newer version back ---------------------------------------

    [RelayCommand]
    private void AskUndo(object o)
    {
        // Set aside over a view that reverts by filtering the list — the claim
        // there is what confirming is asking about (see SetNew).
        if (o is not P4Service.ChangeRow row && Selected?.KnownFolder is { } folder
            && _console.P4.Updates.Found(folder) is { } review
            && review.RevertCaption is { } button)
        {
            // -1 marks a filtered-view revert, kept apart from card ids and from the 0 that means
            // nothing to undo.
            _undoPending = (-1, button);
            UndoArmed = true;
            return;
        }

        // A card already knows what it's asking about, since it carries the
        // renders it showed — the list's current SelectedChange can have moved
        // on to another card by the time someone confirms.
        var (i, description) = o is ReviewCard card
            ? ((int)card.Id, card.Title)
            : (0, L.S("undo_pending"));
        // Anything that is not a card has id 0 and is ignored.
        if (i == 0) return;

        _undoPending = (i, description);
        UndoArmed = true;
    }

    [RelayCommand]
    private void CancelUndo()
    {
        UndoArmed = false;
        _undoPending = null;
    }

    [RelayCommand]
    private async Task ConfirmUndoAsync()
    {
        // Nothing pending, whether never armed or already cancelled, returns without touching the
        // armed state.
        if (_undoPending is not (var i, _)) return;

        // Disarmed before the await so a second click cannot start another restore.
        UndoArmed = false;

        // Claiming back a whole version. Reverting looks like the obvious gentler
        // option — it writes exactly what the client already has — but a client's
        // rows only describe what it downloaded, which updating anything else
        // edits may have cut short, so revert lines can already differ from the
        // folder (see P4Service.RevertLinesAsync). Re-downloading every file is
        // what stops lying about the folder: count drift against the server only
        // decides the loop up front, and other people shelving during it were the
        // old way this looked safe.
        //
        // Only this change's files — 'get shelved' pulls every shelf, which is the
        // wrong answer when two teams share a depot. Those two are why this is
        // claiming the version rather than reverting it: no view writes to P4
        // except the pull itself.
        await _console.RestoreRenderAsync(Selected?.Folder, i, _undoPending);
    }


    [RelayCommand]
    private async Task RevertFileAsync(ChangeItem item)
    {
        // Claiming back every file one more version. Reverting would look like
        // the surgical option but can't say which files carry it when another
        // version shares their lines — (see P4Service.ReverterFilesAsync) — so
        // this re-downloads everything at the one before, whatever the folder's
        // file mode, and takes none back on P4. The file this is launched for
        // only says what the person was looking at.
        await _console.RestoreRenderAsync(Selected?.Folder);
    }

    /// <summary>
    /// What's showing in the right-hand panel, or null when nothing's open.
    ///
    /// It's a row from whichever of Team / History / Files is on screen, since
    /// each has its own kind — one panel fits all three. The Files browser
    /// additionally keeps <see cref="SelectedTile"/> separate so its preview
    /// can show before any thumbnail has loaded.
    /// </summary>
    [ObservableProperty]
    private P4Service.ChangeRow selectedChange;

    // ---- Drop this change --------------------------------------------------

    [ObservableProperty]
    private bool dropArmed;

    private ChangeItem _dropPending;

    [RelayCommand]
    private void CancelDrop()
    {
        DropArmed = false;
        _dropPending = null;
    }

    [RelayCommand]
    private async Task ConfirmDropAsync()
    {
        // Confirming without a pending drop does nothing.
        if (_dropPending == null) return;

        DropArmed = false;

        // The pending item is kept after the drop.
        await _console.DropRenderAsync(Selected?.Folder, _dropPending);
    }

    // ---- Send, when something might collide ---------------------------------

    [ObservableProperty]
    private bool sendArmed;

    private Func<Task> _sendPending;
    private bool _sendIncompleteOk;

    [RelayCommand]
    private async Task SendIncompleteAsync()
    {
        // Runs only while a held send is waiting; otherwise does nothing.
        if (_sendPending is { } send)
        {
            SendArmed = false;
            // Cleared before awaiting, so a send that is held again can set a new pending send
            // without being overwritten afterwards.
            _sendPending = null;
            // Kept until the send answers, so a send that then refuses on a
            // proxy file (SendOptions) remembers what was just accepted — and
            // the file keeps its ✗ from the pre-check instead of waiting on a
            // name scan that had already run.
            _sendIncompleteOk = true;
            try
            {
                await send();
            }
            finally
            {
                // Reset whatever the outcome, so the acceptance applies only to this one send.
                _sendIncompleteOk = false;
            }
        }
    }


    [RelayCommand]
    private async void FixNamesFirst()
    {
        SendArmed = false;
        await _console.FixNamesAsync();
    }

    /// <summary>
    /// Converts one pending change to FenriLio and sends it alone, with note
    /// <paramref name="i"/> — the per-file convert flow, no project-wide
    /// conversion first.
    /// </summary>
    [RelayCommand]
    private async Task SendOneAsync(ChangeItem i)
    {
        await RunSend(c =>
        {
            // The note is set inside the send, so it belongs to this change when the send starts.
            SetNote(i.Id);
            return c.P4.SendSingleAsync(
                Selected?.P4client, c.Files, Selected?.KnownFolder, i.Description, ToTracked,
                calm: false,
                onMessage: LogWork);
        });
    }

    /// <summary>
    /// Sends only the change's new files, with no conversion first.
    /// </summary>
    [RelayCommand]
    private async Task SendNewAsync()
    {
        // Only a change item has new files to send; any other selection does nothing.
        if (SelectedChange is not ChangeItem i) return;

        // A change missing its tooling sends as proxies, which the next person
        // then can't open — so this asks once, for this change and the ones
        // after it (see the note on GetSendProxies: the people sending a change
        // they worked on just can't open what they send, so checking each file
        // would be asked on files that were never going to be their problem).
        if (_settings.SendProxies == null && !ShowProject)
        {
            var needed = await _console.P4.NeedingToolingAsync(
                Selected?.P4client, _console.P4.Uploadable(i.NewFiles), Selected?.KnownFolder);
            // One file is named in the question; several are given as a count.
            if (needed.Count == 1)
                _settings.SendProxies = Native.Confirm(
                    L.S("proxies_title"),
                    string.Format(L.S("proxies_text"), Path.GetFileName(needed[0].Path)),
                    [new Native.Button(L.S("tools_download"), Native.ButtonRole.Cancel),
                     new Native.Button(L.S("proxies_send"))]);
            else if (needed.Count > 1)
                _settings.SendProxies = Native.Confirm(
                    L.S("proxies_title"),
                    string.Format(L.S("proxies_text2"), needed.Count),
                    [new Native.Button(L.S("tools_download"), Native.ButtonRole.Cancel),
                     new Native.Button(L.S("proxies_send"))]);

            // 0 and the first dialog are the same case for this change — nothing
            // needs tooling — so only a known answer of no stops here.
            if (_settings.SendProxies == false)
                return;
        }

        // When proxies are allowed, no tooled list is built and onProxies is passed as null, so no
        // per-file picking happens.
        var withTools = _settings.SendProxies != true
            ? _console.P4.Uploadable(i.NewFiles)
            : null;
        await RunSend(c => c.P4.SendNewAsync(
            Selected?.P4client, P4Service.Paths(i.NewFiles), Selected?.KnownFolder, i.Description,
            calm: false,
            onHeld: () => SendArmed = true,
            onMessage: LogWork,
            onProxies: withTools == null ? null
                : (files, append) => c.PickSendable(files, withTools, i.Description, append)));
    }

    [RelayCommand]
    private async Task TakeTheirsAsync(ChangeItem i)
    {
        // The conflict flag only picks the wording; both paths bring the file from the server.
        await BringFromServerAsync(i, i.HasConflict
            ? L.S("conflict_replace")
            : L.S("conflict_replace_new"));
    }

    [RelayCommand]
    private async Task KeepMineAsync(ChangeItem i)
    {
        await BringFromServerAsync(i, i.HasConflict
            ? L.S("conflict_keep")
            : L.S("conflict_keep_new"));
    }

    [ObservableProperty]
    private bool needsSetup;

    [ObservableProperty]
    private bool showSetup;

    [ObservableProperty]
    private bool showProject;

    [ObservableProperty]
    private bool progressVisible;

    [ObservableProperty]
    private double progress;

    /// <summary>
    /// What the bar is being crossed with. 0 until there's a total — an
    /// indeterminate stretch and a finished project both live here.
    /// </summary>
    private bool _barActive;
    private int _barDone;
    private int _barTotal;

    [ObservableProperty]
    private bool canStopSync;

    private CancellationTokenSource _syncCts;

    [RelayCommand]
    private void StopSync()
    {
        // The sync stops at its next cancellation check, which is why the status reads "stopping"
        // rather than stopped.
        _syncCts?.Cancel();
        StatusText = L.S("sync_stopping");
    }


    [RelayCommand]
    private async Task InstallProjectAsync()
    {
        // Unreal projects load their issues instead of syncing versions.
        if (IsUnrealProject)
        {
            await LoadIssuesAsync(Selected?.KnownFolder, CancellationToken.None);
            return;
        }

        if (Selected?.KnownFolder is { } folder)
            await SyncVersionsAsync(folder);
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        Busy = true;
        try
        {
            var result = await _console.P4.LoginAsync(
                Username ?? "", Password ?? "",
                Native.Win32Window(), L.S("login_passwd_prompt"));

            // The login's own rationale (SSO, VPN, sign-in page) when there is
            // one — this is why the dialog's wording has to be settled before
            // anyone relies on it, since the label allows a couple of lines.
            if (result.Reason is not ("" or "wrong password" or "signed out"))
                Native.Message(L.S("login_failed_title"), result.Reason);

            // A second factor takes priority over a password prompt; at most one of the two is
            // shown.
            if (result.NeedsSecondFactor)
                Native.Message(L.S("twofa_title"), L.S("twofa_body"));
            else if (result.NeedsPassword)
                Native.Message(L.S("passwd_title"), L.S("passwd_body"));

            if (Password != "")
                Password = "";
            // A failed sign-in passes 5 and a success passes 0 to the refresh.
            await _console.RefreshAsync(result.Ok ? 0 : 5);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        Busy = true;
        try
        {
            var result = await _console.P4.LoginAsync(
                Username ?? "", Password ?? "",
                Native.Win32Window(), L.S("login_passwd_prompt"));

            // The login's own rationale (SSO, VPN, sign-in page) when there is
            // one — this is why the dialog's wording has to be settled before
            // anyone relies on it, since the label allows a couple of lines.
            if (result.Reason is not ("" or "wrong password" or "signed out"))
                Native.Message(L.S("login_failed_title"), result.Reason);

            if (result.NeedsSecondFactor)
                Native.Message(L.S("twofa_title"), L.S("twofa_body"));
            else if (result.NeedsPassword)
                Native.Message(L.S("passwd_title"), L.S("passwd_body"));

            if (Password != "")
                Password = "";
            await _console.RefreshAsync(result.Ok ? 0 : 5);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void OpenP4V()
    {
        try
        {
            // Without a configured path this relies on p4v.exe being found by the shell.
            Process.Start(new ProcessStartInfo(_settings.P4vPath ?? "p4v.exe") { UseShellExecute = true });
        }
        catch
        {
            // Any launch failure ends in the same "not found" message.
            Native.Message(L.S("p4v_title"), L.S("p4v_text2"));
        }
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        try
        {
            // Same delay as the window opening — the file browser otherwise
            // appears only when the mouse next moves over the window.
            await Task.Delay(250);
            var folder = UnrealProject.TidyUserFolder(Native.PickFolder(
                Native.Win32Window(), L.S("setup_pick_folder")));
            // A cancelled pick, or a folder the tidy step rejects, gives null and nothing is
            // scanned.
            if (folder != null)
            {
                FilesPicked = new FilesEntry(Path.GetFileName(folder), folder);
                await _console.ScanFolderAsync(folder);
            }
        }
        catch (Exception e)
        {
            // Any failure in picking or scanning is shown with its message rather than thrown.
            Native.Message(L.S("open_failed_title"), e.Message);
        }
    }

    // ---- Folding — the hover toggle that goes to the title bar ------------

    [ObservableProperty]
    private bool navFolded;

    /// <summary>
    /// Two-level collapse: the sidebar shrinks to a narrow activity rail first,
    /// and a second press hides it entirely (see NavFolded). The page grid
    /// snaps to two even columns on the way in, so the right column grows
    /// instead of emptying.
    /// </summary>
    [RelayCommand]
    private void ToggleNav()
    {
        NavFolded = !NavFolded;

        // While the sidebar is expanded the right-hand panel gets only what's
        // left over — too narrow for NOTE NOW, which had to push the page's
        // only horizontal scrollbar out before it fit. It waits until the
        // sidebar folds instead of taking that space back: the fold is the
        // same gesture as asking for more room.
        if (NavFolded && SelectedChange is ChangeItem item
            && item.NewFiles is [{ Forceable: true } file])
            item.ProxyMessage = L.S("forcenotes_hint");
    }

    // ---- Appearance --------------------------------------------------------

    [ObservableProperty]
    private int themeIndex;

    // ---- Files -------------------------------------------------------------

    /// <summary>
    /// Which entry of the project the folder sequences are under, when there
    /// is more than one. Picked in the drawer.
    /// </summary>
    [ObservableProperty]
    private FilesEntry filesPicked;

    /// <summary>
    /// The tile whose file the panel is describing. Kept apart from
    /// <see cref="SelectedChange"/> so it can show the moment a tile is clicked,
    /// before its thumbnail has come back.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTileHint), nameof(ShowTilePanel))]
    private FileTile selectedTile;

    [ObservableProperty]
    private bool filesLoading;

    [ObservableProperty]
    private bool filesMore;

    private const int FilesPage = 300;

    /// <summary>Bumped on each load, so a slow one finishing late can't overwrite a new one.</summary>
    private int _filesGen;

    /// <summary>
    /// Reads the work files of a video project rather than its render — false
    /// while a file folder is being looked at, since those are just files.
    /// </summary>
    [ObservableProperty]
    private bool isVideoProject;

    /// <summary>
    /// Whether to offer the way to start a new layout. Grown once every plate
    /// holds footage: a half-filled project is still being laid out, and
    /// offering it then would invite a second one on top.
    /// </summary>
    [ObservableProperty]
    private bool canMakeVideoLayout;

    private MediaProject.Originals _originals;
    private DateTime _originalsAt;

    public const int TilePx = 256;
    public const int DetailPx = 512;

    private CancellationTokenSource _saveSoon;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilesMany), nameof(ShowTileHint), nameof(ShowTilePanel), nameof(DeleteMenuText))]
    private int filesManyCount;

    [ObservableProperty]
    private bool deleteArmed;

    /// <summary>
    /// Fire-and-forget; the load generation counter keeps a late page from overwriting a newer
    /// load.
    /// </summary>
    [RelayCommand]
    private void FilesShowMore() { _ = LoadFilesPageAsync(false, false); }

    [RelayCommand]
    private async Task ReloadFilesAsync()
    {
        // Cleared first so the reload starts at the first page rather than adding to the old list.
        FolderFiles.Clear();
        await LoadFilesPageAsync(true, false);
    }

    /// <summary>
    /// Opens the enlarged view for a tile. Picked in the panel rather than by
    /// a double-click, so the thumbnail decoded for the panel's preview box —
    /// the same size and body — is what's shown.
    /// </summary>
    [RelayCommand]
    private void OpenFile(FileTile tile)
    {
        if (tile == null) return;

        // The drawer covers the panel it replaces, so there's nothing left
        // to show there until it closes.
        NavFolded = false;
        SelectedTile = tile;
    }

    [RelayCommand]
    private async Task NudgeTileAsync(FileTile tile)
    {
        // The tile is not null-checked; a caption comes back empty when there is nobody to nudge.
        tile.NudgeCaption = await _console.PokeTargetAsync(Selected?.P4client, Selected?.KnownFolder, tile.Path);
        tile.NudgeVisible = tile.NudgeCaption != "";
    }

    /// <summary>
    /// Asks once for the whole selection. Read off the first tile rather than
    /// naming <see cref="SelectedTile"/>, since arming from the list asks too.
    /// </summary>
    [RelayCommand]
    private void AskDeleteSelected()
    {
        // Asks only when a selection exists and a tile is set; the one question covers all chosen
        // tiles.
        if (FilesManyCount > 0 && SelectedTile is { } tile)
            AskDelete(tile);
    }

    /// <summary>
    /// Asks the panel's Files view whether this tile would go the plain way or
    /// revert (see AskDeleteAsync there), then arms for whichever comes back.
    /// </summary>
    [RelayCommand]
    private async void AskDelete(FileTile tile)
    {
        if (tile == null) return;

        // The tile goes before the answer, so there's no gap while the check
        // runs in which its proxy could still be generating again.
        _console.CancelProxies(tile.Path);

        // Only puts this back where it was: the things that wait for a delete
        // to be decided about must ask about each tile that gets one (see
        // ResumeDelete) — a batch moving on to the next file on the strength
        // of this one would leave the rest deciding against a view that has
        // already turned back.
        var paused = _console.PauseWatch();
        // Watching resumes whatever the answer, and the result says whether a prompt is now up.
        _console.ResumeWatch(await AskDeleteAsync(tile, paused));
    }

    /// <summary>
    /// Asks the panel's Files view what this tile would do when deleted — a
    /// set of revert claims, or an ordinary delete marks (see AskDeleteAsync
    /// there) — and arms the confirm box for whichever it said, showing every
    /// file that does not appear in any version.
    ///
    /// Returns whether a prompt is now up. False when there is nothing to do:
    /// the files are gone, or can't be known about — server unreachable, a
    /// partial download — and there is nothing to decide about them; an
    /// unknown answer must never be acted on as though it were a known one.
    /// </summary>
    private async Task<bool> AskDeleteAsync(
        FilesPanel.FileTileData tile, HashSet<string> paused)
    {
        if (Selected?.KnownFolder is not { } project)
            return false;

        var deletion = await _console.P4.AskDeleteAsync(tile.Path, project);
        // An unknown answer never arms a delete; nothing happens.
        if (!deletion.Known)
            return false;

        // No version contains these. Arming would offer Delete here for what
        // reverting was chosen for, and leave arguing with the last version —
        // so it's said about and left alone.
        if (deletion.Try == P4Service.Deletion.Attempt.None)
        {
            Native.Message(L.S("delete_file_title"), deletion.Notice);
            return false;
        }

        // Pending notes are saved only once a prompt is actually going up.
        foreach (var note in paused)
            ConsoleClient.SaveNote(note);

        if (deletion.Try == P4Service.Deletion.Attempt.Revert)
        {
            RevertLead = deletion.Notice;
            RevertTitle = "";
            ConfirmLabel = L.S("del_revert");
            MoreLead = "";
            // The confirm label changed, so the command is asked to re-evaluate whether it can
            // run.
            ConfirmDeleteCommand.NotifyCanExecuteChanged();

            AskRevert(["<h3>" + Html.Escape(L.S("del_revert_explain")) + "</h3>"]);
        }
        else
        {
            RevertLead = "";
            RevertTitle = L.S("shelved_someone");
            RevertWarning = L.S("ask_revert_blocked");

            ImpactParas = L.SplitParagraphs(deletion.Notice);
            ImpactOfCount(deletion.Changes, deletion.Changes, DescLine.Combine(L.S("applying_to_one"), L.S("applying_to_change")));
        }

        // The count fills the format; the single-file wording is used when nothing is
        // multi-selected.
        DeleteLead = string.Format(FilesManyCount > 0 ? L.S("delete_leadN_fmt") : L.S("delete_lead1_fmt"), FilesManyCount);
        RestartLine = tile.IsRedChanged ? L.S("ask_delete_restart") : "";

        ConfirmCount = 0;
        ChangesLoading = ModifiedVisible = false;
        FewerTaken = true;

        SendButtonOn = false;
        DeleteVisible = true;
        DeleteArmed = true;
        // Fire-and-forget: the earlier versions fill in after the prompt is already showing.
        _ = LoadPreviousAsync(deletion.Names, deletion.Versions);
        return true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        DeleteArmed = false;
        DeletingApplied = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (Selected?.KnownFolder is not { } project)
            return;

        // Disarmed before the send so the confirm cannot be pressed twice.
        DeleteArmed = false;
        if (!await RunSend(async c =>
        {
            var applied = await c.P4.DeleteSelectedAsync(
                project,
                [.. FolderFiles.Where(t => t.Chosen)],
                onMessage: m => LogWork(string.Format(L.S(m), FilesManyCount)));
            // The video layout is checked only when the delete was applied.
            if (applied)
                _console.CheckVideoLayout(project);
            return applied;
        }))
            ConflictCheck.Current.Refresh();
    }

    // The COMPARE overlay.
    [ObservableProperty]
    private bool compareOpen;

    /// <summary>
    /// The revision rendered beside the latest. Moved by the arrows; only mouse
    /// wheel, touch and the arrow keys reach here — the buttons are the sorted
    /// versions of the same thing.
    /// </summary>
    [ObservableProperty]
    private int compareRev;

    [ObservableProperty]
    private bool canMark;

    [ObservableProperty]
    private bool markBusy;

    /// <summary>
    /// The milestone this render is part of, None when it isn't. It drives the
    /// toggle to markers the server refused, which is what taught the app there
    /// are two versions — without this the on-screen toggle had nothing to drive.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddMilestone))]
    private ConsoleClient.Milestone changeMilestone;

    /// <summary>
    /// Adding or removing a milestone. Set false by more than milestones — the
    /// person moving on to compare, choosing the next render — so the rest of
    /// that reads as continuing, not as starting over.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddMilestone))]
    private bool milestoneFormOpen;

    public const int ReviewPx = 1600;

    /// <summary>
    /// Approves a tile without opening its mark — yes if it wasn't, no if it
    /// was. For the places that sit in for the toggle: the Stage tile and the
    /// card you already are on.
    /// </summary>
    [RelayCommand]
    private Task ApproveTileAsync(FileTile tile)
    {
        // Ignored while a mark update is running, so approvals cannot overlap.
        if (tile == null || MarkBusy) return Task.CompletedTask;

        return SetApprovedHereAsync(tile, !tile.IsApproved);
    }

    [RelayCommand]
    private void OpenMilestoneForm()
    {
        // A blank milestone is used when none exists, so the form opens empty instead of failing.
        var mark = ChangeMilestone ?? new ConsoleClient.Milestone();
        MilestonePath = mark.Path;
        MilestoneName = mark.Name;
        MilestoneIsFinal = mark.Name == L.S("milestone_default_final");
        // A set artist mask takes priority over the milestone's stored start.
        MilestoneStarts = ArtistMask ?? mark.From;
        MilestoneFormOpen = true;
    }

    /// <summary>
    /// Marks this version approved, or takes the mark off it — for the
    /// button, which asks what it's for, and the double click, which doesn't
    /// need to. Server work, so the row settles when the server has answered
    /// rather than when the click lands.
    /// </summary>
    [RelayCommand]
    private async void SetMarkStatus(string value)
    {
        var mark = ChangeMilestone;
        // Skipped when there is no milestone, the status is unchanged, or another update is
        // running.
        if (mark == null || value == mark.Status || MarkBusy) return;
        MarkBusy = true;

        try
        {
            if (await _console.UpdateConversionReviewAsync(mark.Id, value))
            {
                // The new status is applied only after the server accepts it; a copy is made with
                // the status replaced.
                ChangeMilestone = mark with { Status = value };
                if (value == "Approved")
                    Native.Message(L.S("mark_title"), string.Format(L.S("mark_done_fmt"), mark.Title));
            }
            else
                Native.Message(L.S("mark_title"), string.Format(L.S("modify_failed"), _settings.SupportEmail));
        }
        finally
        {
            MarkBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveMarkAsync()
    {
        // A path that is empty or only whitespace saves nothing.
        if (MilestonePath.AsSpan().Trim().IsEmpty)
            return;

        MarkBusy = true;
        try
        {
            var saved = await _console.SaveMilestoneAsync(
                ChangeMilestone ?? new(),
                MilestonePath.Trim(),
                MilestoneName.Trim(),
                MilestoneStarts?.Trim() ?? "");

            // Assigned by RefreshMilestoneAsync via LoadAsync.
            MilestoneFormOpen = !saved;
        }
        finally
        {
            MarkBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddMilestoneAsync()
    {
        if (Selected is not { } project || SelectedChange is null || !CanAddMilestone)
            return;

        // Stops unless the host agrees to look after this client.
        if (!Host.Maintain(project.P4client))
            return;

        MarkBusy = true;
        try
        {
            MilestoneFormOpen = !await _console.AddMilestoneAsync(
                ChangeMilestone,
                SelectedChange.Change,
                MilestonePath.Trim(),
                string.IsNullOrWhiteSpace(MilestoneName) ? L.S("unnamed") : MilestoneName.Trim(),
                MilestoneIsFinal,
                MilestoneStarts?.Trim() ?? "");
        }
        finally
        {
            MarkBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveMilestoneAsync()
    {
        if (Selected is not { } project || ChangeMilestone is null)
            return;

        MarkBusy = true;
        try
        {
            await _console.RemoveMilestoneAsync(ChangeMilestone);
        }
        finally
        {
            MarkBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenReviewAsync(FileTile tile)
    {
        // A tile with no change has nothing to compare against.
        if (tile is null || string.IsNullOrEmpty(tile.Change))
            return;

        var files = FilmstripView.NumberedFrames(
            tile.Path,
            tile.Change,
            () =>
            {
                SelectedTile = tile;
            },
            _settings.P4Timeout);
        await OpenCompareAsync(files);
    }

    // ---- Plugin update ----------------------------------------------------

    [ObservableProperty]
    private bool pluginChecking;

    private bool _pluginUpdating;

    /// <summary>
    /// Set while <see cref="ShowChecked"/> is re-filling rows from the persisted
    /// choice, so the write-back to settings can be skipped — everything is
    /// still going to be checked at the end of the pass.
    /// </summary>
    private bool _pickUnchecked;

    /// <summary>
    /// Stops asking, for somebody who's decided they don't want to be checked.
    /// By language, because that's the one thing visible on this quiet path —
    /// asking after a day rather than a week, since the person who opens this
    /// to turn it off is somebody the question has already reached (see
    /// <see cref="PluginUpdate.Pending"/>).
    /// </summary>
    [RelayCommand]
    private void DismissPluginUpdatedNote()
    {
        NoteDismiss.Write(L.S("plugin_updated_dismissed") + "version=1.0.0&language=ja&asked=01.01.2000 00:00:00");
    }

    // ---- Proper patch numbers ---------------------------------------------

    [RelayCommand]
    private async Task CheckPluginUpdateAsync()
    {
        PluginChecking = true;
        try
        {
            // Installs without asking only when not every timeline is eligible and no Unreal
            // project is open.
            var any = await _console.Unreal.CheckAndApplyAsync(
                installWithoutAsking:
                !ConsoleClient.AllTimelinesEligible()
                && !_console.Unreal.HasOpenProjects,
                force: true);

            // A nullable result: null means the check failed, false means no update was found, and
            // true means one was applied.
            if (any == null)
                Native.Message(L.S("plugin_check_title"), L.S("plugin_check_failed"));
            else if (any == false)
                Native.Message(L.S("plugin_check_title"), L.S("plugin_check_none"));
            else if (PluginUpdate.NotInstalled)
                Native.Message(L.S("plugin_check_title"), L.S("plugin_check_notinstalled"));
            else
                Native.Message(L.S("plugin_check_title"), L.S("plugin_check_done"));
        }
        finally
        {
            PluginChecking = false;
        }
    }

    private ProjectItem _newProject;
    [ObservableProperty]
    private int settingsSection;

    [RelayCommand]
    private void GoToNewProject()
    {
        ShowSetup = false;
        NavIndex = NavTeam;
    }

    // Shown once after "Start a new project" is filled on the website. Swaps
    // the usual now-up-to-date note for the steps that actually come next.
    [RelayCommand]
    private void DismissNewProjectNote()
    {
        NewProject = null;
    }

    [RelayCommand]
    private void OpenProjectFolder(ProjectItem p)
    {
        // Folder may be empty while the project is being set up — fall back
        // to p4browse rather than Explorer for the same reason Open Studio
        // never wins over them (Public Testing notes on that project).
        var url = ProjectItem.WebUrl(_settings.ConsoleUrl, p);
        // An empty folder falls back to the web page, and only when there is a URL.
        if (p.Folder != "")
        {
            if (PlatformPaths.IsMac)
                Native.RevealInFinder(p.Folder);
            else
                _ = FolderOpener.OpenAsync(p.Folder,
                    _console.LocalRootFor(p.P4client) ?? _console.P4.LocalRootOf(url));
        }
        else if (url != "")
            OpenUrl(url);
    }

    [RelayCommand]
    private void SelectProject(ProjectItem item)
    {
        if (item == null) return;

        if (!SendArmed && SelectedChange is { })
        {
            // Leaving the project a proxy download is for — its watcher is
            // still stopping under the live batch, so the audit is told before
            // that (the route below ends in Audit at the bottom of this hop).
            _console.CancelProxies((string)null);

            // Exactly one of these branches runs: a revert or delete is cancelled first, then a
            // send outside an audit.
            if (SelectedChange.IsRedChanged || SelectedChange.Deleting)
                CancelRevert();

            else if (!InAuditFlow)
                CancelSend();

            else if (!AuditNamesVisible && AuditChangesVisible && !SendArmed)
            {
                ModifiedVisible = false;
                SelectedChange = null;
            }

            // One compare a time. The overlay is window-wide, so opening one
            // over this panel — or under another one — would compare the two the
            // person is not looking at.
            if (CompareOpen)
                Compare.Close();
        }

        // The old selection is passed along with the new one so the switch can tear down what
        // belonged to the old project.
        Change(Selected, item);
        NavIndex = NavTeam;
    }

    /// <summary>
    /// Whether this person is on the operator allowlist — there's a separate
    /// server signin for them, and it's off by default. Shown as a quiet note
    /// under Developer tools.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDeveloperTools))]
    private bool isOperator;

    public const string WebsiteUrl = "https://product.example";

    /// <summary>
    /// Where the website's own pages live — each language under its own code,
    /// like /ja/, which is what its language switcher links to.
    /// </summary>
    public const string SiteBase = "https://product.example/";

    [ObservableProperty]
    private bool canInstallUnity;

    /// <summary>
    /// Pulls helper files for the selected project from the FenriLio console.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task InstallUnityPackageAsync()
    {
        // Concurrent runs are allowed for this command, so the Unity install must cope with
        // overlapping calls.
        await _console.Unity.InstallAsync();
    }
}
