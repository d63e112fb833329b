/*
 * Holds the main view model's shared state: bindable observable properties, the collections the
 * views list, and private caches, gates and timestamps that the other parts of this partial class
 * read and write. It also runs the help panel with its assistant chat. The constructor stores the
 * services and sets the signed-in flag from the saved API token. It starts a refresh only when
 * signed in, exposes that as Ready, and launches the background loops without awaiting them. A
 * help question is first matched against the local guide; only with the assistant on and a project
 * selected is it also sent, with a state packet and the chat history capped at twenty messages.
 */
using Avalonia.Media.Imaging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;
using PVersion.Desktop.Views;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Created with one free slot and a maximum of one, so at most one caller holds this gate at a
    /// time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _previewGate = new(1, 1);
    private readonly HashSet<string> _aiOff = new();
    private readonly Dictionary<string, int> _previewsAt = new();
    /// <summary>
    /// Compares keys ignoring letter case, so two spellings that differ only in case count as one
    /// entry.
    /// </summary>
    private readonly HashSet<string> _noPicture = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Setting ProjectSearch also raises a change notification for InProjectSearch, so bindings on
    /// that property re-read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InProjectSearch))]
    private string projectSearch = "";
    [ObservableProperty] private string projectSearchLine = "";
    private readonly Dictionary<string, ConsoleClient.BillingNotice> _billing = new();
    private string _billingUrl = "";
    [ObservableProperty] private string billingNote = "";

    [ObservableProperty] private string blenderLine = "";
    [ObservableProperty] private string blenderNote = "";
    private List<ConsoleClient.Person> _online = new();
    private DateTime _serverRefreshedAt = DateTime.MinValue;
    private readonly Dictionary<int, int> _changeFiles = new();

    [ObservableProperty] private string pluginNote = "";
    private DateTime _replaceTrialAskedAt = DateTime.MinValue;
    internal BuildTools.Steps ToolSteps { get; set; } = new();

    // ---- Yardım paneli ve asistan ----
    [ObservableProperty] private string helpQuery = "";
    [ObservableProperty] private string helpNote = "";
    public ObservableCollection<HelpItem> HelpItems { get; } = new();
    private string _lastError = "";

    public ObservableCollection<ChatBubble> Chat { get; } = new();
    private readonly List<ConsoleClient.ChatMessage> _chatHistory = new();

    [ObservableProperty] private string updateText = "";
    /// <summary>
    /// Starts with no free slot and a maximum of one: a waiter blocks until something releases it,
    /// and releasing while the slot is already free throws SemaphoreFullException.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _updateWake = new(0, 1);
    private DateTimeOffset _lastUpdateCheck = DateTimeOffset.MinValue;

    [ObservableProperty] private string consoleUrl = "";
    [ObservableProperty] private string userLabel = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private string statusTone = "muted";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string submitDescription = "";
    public ObservableCollection<ProjectItem> Projects { get; } = new();
    public ObservableCollection<string> Log { get; } = new();

    private string _connectedLine = "";

    [ObservableProperty] private string deviceCode = "";

    public ObservableCollection<ChangeItem> MyFiles { get; } = new();
    [ObservableProperty] private string newHeader = "";

    public ObservableCollection<P4Service.ChangeRow> ServerChanges { get; } = new();
    public ObservableCollection<P4Service.FileRow> TeamFiles { get; } = new();
    [ObservableProperty] private string myFilesHeader = L.T("Değişikliklerim");
    [ObservableProperty] private string serverHeader = L.T("Sunucu");
    [ObservableProperty] private string teamHeader = L.T("Ekip");

    [ObservableProperty] private string serverNote = "";
    public ObservableCollection<NameCheck.Issue> NameIssues { get; } = new();
    [ObservableProperty] private string namesHeader = L.T("Dosya adları");

    private List<string> _offlineBlocked = new();
    public ObservableCollection<BlockedFile> BlockedFiles { get; } = new();
    [ObservableProperty] private string blockedNote = "";
    [ObservableProperty] private bool nothingPending = true;
    [ObservableProperty] private string blockedHeader = "";

    public ObservableCollection<P4Service.ServerCopy> ServerCopies { get; } = new();
    [ObservableProperty] private string serverCopyHeader = "";
    [ObservableProperty] private string serverCopyNote = "";


    [ObservableProperty] private string engineLine = "";
    [ObservableProperty] private string teamEngineNote = "";
    /// <summary>
    /// Stores, per key, the time an engine list was kept alongside the list itself.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, ConsoleClient.EngineList Engine)> _teamEngines = new();


    private readonly HashSet<string> _engineSnoozed = new();
    private string _engineNoteKey = "";
    private string _engineSaid = "";
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any engine check has run returns
    /// at once.
    /// </summary>
    internal Task EngineCheckTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty] private string engineName = L.T("proje");
    private readonly HashSet<string> _writableChecked = new(StringComparer.OrdinalIgnoreCase);


    [ObservableProperty] private string shelfText = "";
    public ObservableCollection<P4Service.ShelfRow> OtherShelves { get; } = new();
    private readonly Dictionary<string, DateTime> _shelfTidied = new();

    [ObservableProperty] private string historyTitle = "";
    [ObservableProperty] private string historyPath = "";
    public ObservableCollection<P4Service.RevRow> HistoryRows { get; } = new();

    private readonly HashSet<string> _knownConflicts = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] private bool notificationsOn = true;
    [ObservableProperty] private bool autoShelve = true;
    [ObservableProperty] private string languageHint = "";
    [ObservableProperty] private string languageNote = "";

    [ObservableProperty] private string updatedNote = "";
    [ObservableProperty] private string onlineText = "";
    public ObservableCollection<string> OnlineNames { get; } = new();


    [ObservableProperty] private string auditNote = "";
    [ObservableProperty] private string auditDetail = "";
    [ObservableProperty] private string forceQuestion = "";
    [ObservableProperty] private string syncProblemNote = "";
    [ObservableProperty] private string undoQuestion = "";

    public ObservableCollection<P4Service.FileRow> ChangeFiles { get; } = new();
    [ObservableProperty] private string dropQuestion = "";

    [ObservableProperty] private string sendQuestion = "";
    [ObservableProperty] private string localRoot = "";

    [ObservableProperty] private string progressText = "";
    private string _barPhase = "";
    private DateTime _editorWarnedAt = DateTime.MinValue;

    public ObservableCollection<FilesEntry> FilesEntries { get; } = new();
    public ObservableCollection<Crumb> FilesCrumbs { get; } = new();

    /// <summary>
    /// Only the "all" chip starts switched on, matching the "all" default of _filesFilter below.
    /// </summary>
    public ObservableCollection<FilterChip> FilesChips { get; } = new()
    {
        new() { Key = "all", Label = L.T("Tümü"), On = true },
        new() { Key = "unreal", Label = "Unreal" },
        new() { Key = "image", Label = L.T("Görsel") }, new() { Key = "video", Label = L.T("Video") },
        new() { Key = "audio", Label = L.T("Ses") }, new() { Key = "project", Label = L.T("Proje") },
        new() { Key = "doc", Label = L.T("Belge") }, new() { Key = "other", Label = L.T("Diğer") },
        new() { Key = "st:review", Label = L.T("İncelemede") }, new() { Key = "st:changes", Label = L.T("Revizyon") },
        new() { Key = "st:approved", Label = L.T("Onaylandı") },
    };

    public ObservableCollection<P4Service.RevRow> FileVersions { get; } = new();

    [ObservableProperty] private string filesFolder = "";
    [ObservableProperty] private string filesSearch = "";
    [ObservableProperty] private bool filesGrid = true;
    [ObservableProperty] private double thumbSize = 132;
    [ObservableProperty] private string filesNote = "";
    [ObservableProperty] private string originalsNote = "";
    /// <summary>
    /// The file list starts limited to one FilesPage worth of entries.
    /// </summary>
    private int _filesLimit = FilesPage;
    /// <summary>
    /// Holds the key of the active chip from FilesChips; "all" is the starting value.
    /// </summary>
    private string _filesFilter = "all";
    private List<FileTile> _allTiles = new();
    private List<FolderTile> _folders = new();
    private List<FileTile> _filesSelection = new();
    [ObservableProperty] private string filesManyLine = "";

    [ObservableProperty] private string deleteQuestion = "";
    [ObservableProperty] private string deleteNote = "";
    [ObservableProperty] private string deleteConfirmText = "";
    private List<FileTile> _deletePending = new();

    [ObservableProperty] private string changeSummary = "";

    [ObservableProperty] private string behindLine = "";

    [ObservableProperty] private string compareTitle = "";
    [ObservableProperty] private string compareDepot = "";
    [ObservableProperty] private string compareLocal = "";
    [ObservableProperty] private string compareLeftText = "";
    [ObservableProperty] private string compareRightText = "";

    /// <summary>
    /// Changing MarkStatus raises notifications for all five Mark* flags, so every one of them is
    /// re-read together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MarkNone), nameof(MarkDraft), nameof(MarkReview), nameof(MarkApproved), nameof(MarkChanges))]
    private string markStatus = "";

    [ObservableProperty] private string markTags = "";
    [ObservableProperty] private string markNote = "";
    [ObservableProperty] private string markLine = "";
    private List<ConsoleClient.Milestone> _milestones = new();


    [ObservableProperty] private string milestoneName = "";
    [ObservableProperty] private string milestoneNote = "";
    private string _myUserId = "";
    [ObservableProperty] private string pluginInstalledText = "";
    [ObservableProperty] private string pluginAvailableText = "";
    [ObservableProperty] private string pluginUpdateNote = "";
    [ObservableProperty] private string pluginUpdatedNote = "";
    private readonly Dictionary<string, DateTime> _pluginRetryAt = new();

    /// <summary>
    /// Same shape as _updateWake: no free slot at first and at most one pending release.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _projectsWake = new(0, 1);
    private DateTimeOffset _lastProjectsLook = DateTimeOffset.MinValue;

    [ObservableProperty] private string newProjectNote = "";

    [ObservableProperty] private string unityLine = "";
    [ObservableProperty] private string unityNote = "";
    [ObservableProperty] private string unityButton = "";

    /// <summary>
    /// When no guide is passed, one is built on the same console client.
    /// </summary>
    public MainViewModel(AppSettings settings, ConsoleClient console, P4Service p4, Updater updater, Guide guide = null)
    {
        _settings = settings;
        _console = console;
        _p4 = p4;
        _updater = updater;
        _guide = guide ?? new Guide(console);
        ConsoleUrl = settings.ConsoleUrl;
        // A null or empty saved token means signed out.
        SignedIn = !string.IsNullOrEmpty(settings.ApiToken);
        // When signed out, Ready is an already completed task, so code awaiting it does not hang.
        Ready = SignedIn ? RefreshAsync() : Task.CompletedTask;
        // These loops are started without awaiting them, so the constructor returns without
        // waiting for them to finish.
        UpdateLoopAsync();
        PollAsync();
        BackgroundAsync();
        WatchProjectsAsync();
        LoadAppSettings();
        // Hands RevisionThumbAsync to ThumbBox.Revisions.
        ThumbBox.Revisions = RevisionThumbAsync;
        // Liste değişince "ne kadar değişiklik" özeti de yenilenir.
        ChangeFiles.CollectionChanged += (_, _) => ChangeSummary = Summarize(ChangeFiles);
    }

    /// <summary>
    /// Prefixes the updater's version text with "v".
    /// </summary>
    public string AppVersion => "v" + Updater.CurrentText;

    public Task Ready { get; }

    [RelayCommand]
    private void ToggleHelp()
    {
        HelpOpen = !HelpOpen;
        // The common list is filled only on an open with no items and an empty query, so earlier
        // results and a typed question survive closing and reopening.
        if (HelpOpen && HelpItems.Count == 0 && string.IsNullOrEmpty(HelpQuery)) ShowCommonHelp();
        // The assistant's state is checked again on each open while signed in; the task is
        // discarded because AssistantStatusAsync catches its own failures.
        if (HelpOpen && SignedIn) _ = AssistantStatusAsync();
    }

    /// <summary>Hiç soru yazmadan açınca "bunlarla başlarlar" listesi: senaryoların başı.</summary>
    private void ShowCommonHelp()
    {
        // Shows the first six guide entries, or fewer when the guide holds fewer.
        HelpItems.Clear();
        foreach (var e in _guide.Entries.Take(6))
            HelpItems.Add(new HelpItem(e, _guide.LabelFor(e)));
        HelpNoMatch = false;
        // An empty guide gets a different note, so the user is not shown an empty "common issues"
        // list without explanation.
        HelpNote = _guide.Entries.Count == 0
            ? L.T("Rehber henüz inmedi; konsola bağlanınca gelir.")
            : L.T("Sık karşılaşılanlar. Sorununu kendi sözlerinle de yazabilirsin.");
    }

    /// <summary>Asistan açıkken boş karşılamayı doldurur; kapalıyken metin boş.</summary>
    public string AssistantHint
    {
        get
        {
            // Empty while the assistant is off, which makes HasAssistantHint false.
            if (!AssistantOn) return "";
            return Selected != null
                ? L.T("Asistan açık: sorunu kendi sözlerinle yaz, cevaplasın. Rehber'den uyan sayfalar da altta görünür.")
                : L.T("Asistan açık; cevaplaması için önce üstteki kutudan bir proje seç.");
        }
    }

    public bool HasAssistantHint => AssistantHint.Length > 0;

    /// <summary>Asistan açık mı? Arka ucun kapısı açıkken asistana soruyoruz; kapalı kalan yol değişmiyor.</summary>
    private async Task AssistantStatusAsync()
    {
        // Any failure, not only a refusal, leaves the assistant treated as off.
        try { AssistantOn = (await _console.GetAssistantStatus()).Enabled; }
        catch { AssistantOn = false; }
    }

    /// <summary>Asistana soruyla birlikte yollanan "şu anki durum".</summary>
    private string StatePacket()
    {
        // Null when no project is selected; the project line then says so instead.
        var s = Selected?.Setting;
        // Entries keep a fixed order; an empty EngineLine or an empty MyFiles still leaves an
        // empty string here, which becomes a blank line after joining.
        var lines = new[]
        {
            L.T("Uygulama: PVersion {0} · {1}", Updater.CurrentText, System.Environment.MachineName),
            s != null ? L.T("Proje: {0} · klasör {1} · çalışma alanı {2}", s.Name, s.LocalRoot, s.Workspace) : L.T("Proje: seçili değil"),
            L.T("Araçlar kurulu: {0} · P4V: {1}", _p4.Installed ? L.T("evet") : L.T("hayır"), _p4.P4VInstalled ? L.T("var") : L.T("yok")),
            EngineLine.Length > 0 ? EngineLine : "",
            L.T("Durum satırı: {0}", Status),
            L.T("Oturum: {0}", NeedPassword ? L.T("açık değil") : L.T("açık")),
            L.T("Gönderilmemiş dosya: {0} · sunucuda alınmamış değişiklik: {1}", OfflineCount, BehindCount),
            MyFiles.Count > 0 ? L.T("Bekleyen satırlar: {0}", string.Join("; ",
                MyFiles.Take(8).Select(f => f.Name + " " + f.ActionText + (f.HasReason ? " (" + f.Reason + ")" : "")))) : "",
            L.T("Son hata: {0}", _lastError.Length > 0 ? _lastError : "-"),
            L.T("Son olanlar: {0}", string.Join(" | ", Log.Take(8))),
        };
        // With eleven entries, the result has ten newlines.
        return string.Join("\n", lines);
    }

    [RelayCommand]
    private async Task AskHelpAsync()
    {
        // A question of only spaces trims to empty and falls back to the common list.
        var q = HelpQuery.Trim();
        if (q.Length == 0) { ShowCommonHelp(); return; }
        // Önce yerelde eşleştir: asistan cevap veremese bile senin sözlerin boşa gitmesin.
        var hits = _guide.Match(q);
        HelpItems.Clear();
        foreach (var h in hits) HelpItems.Add(new HelpItem(h.Entry, _guide.LabelFor(h.Entry)));
        // The no-match state appears only when nothing matched and the assistant is off; with it
        // on, the chat may still answer.
        HelpNoMatch = hits.Count == 0 && !AssistantOn;
        HelpNote = hits.Count == 0 && !AssistantOn
            ? L.T("Bunu rehberde bulamadım. Destek talebi açarsan durum bilgisiyle birlikte gider.") : "";
        // Returns before HelpQuery is cleared, so a question that is not sent stays in the box.
        if (!AssistantOn || Selected == null) return;

        HelpQuery = "";
        Chat.Add(new ChatBubble("user", q));
        // The user's message enters the history before the call; if the call fails, it stays there
        // without a reply.
        _chatHistory.Add(new ConsoleClient.ChatMessage { Role = "user", Content = q });
        try
        {
            ChatBusy = true;
            // Select is deferred, so these guide objects are built only when the console client
            // enumerates them.
            var guides = hits.Select(h => new ConsoleClient.ChatGuide
            {
                Title = h.Entry.Title, Explanation = h.Entry.Explanation, Steps = h.Entry.Steps, Action = h.Entry.Action
            });
            var r = await _console.Chat(Selected.Setting.ProjectId, StatePacket(), guides, _chatHistory);
            // The label is null when there is no action. Otherwise the server's label is used when
            // non-empty, then the guide's label for that action key, then "Uygula". For example,
            // action "ticket" with an empty label uses the guide's label if it lists "ticket".
            var label = r.Action == null ? null
                : (r.ActionLabel is { Length: > 0 } ? r.ActionLabel
                    : _guide.Actions.GetValueOrDefault(r.Action, L.T("Uygula")));
            Chat.Add(new ChatBubble("assistant", r.Text, r.Action, label));
            // After the reply is added, the oldest messages are removed from the front until
            // twenty remain; at 22 messages, two are removed.
            _chatHistory.Add(new ConsoleClient.ChatMessage { Role = "assistant", Content = r.Text });
            while (_chatHistory.Count > 20) _chatHistory.RemoveAt(0);
        }
        catch (ConsoleException ex) when (ex.Status is 429 or 503)
        {
            // For 429 or 503, the server's message is shown with a support-ticket button.
            Chat.Add(new ChatBubble("assistant", ex.Message, "ticket", L.T("Destek talebi aç")));
            // Only 503 switches the assistant off, so later questions stay with the local guide
            // until AssistantStatusAsync turns it back on.
            if (ex.Status == 503) AssistantOn = false;
        }
        catch (System.Exception ex)
        {
            // Any other failure keeps the assistant on and offers the same ticket button, with the
            // error text included.
            Chat.Add(new ChatBubble("assistant", L.T("Asistana ulaşılamadı: {0}", ex.Message), "ticket", L.T("Destek talebi aç")));
        }
        finally { ChatBusy = false; }
    }

    /// <summary>Asistanın verdiği uygulama düğmesi: kartla aynı yoldan.</summary>
    [RelayCommand]
    private async Task RunChatActionAsync(ChatBubble b)
    {
        // Does nothing for a null bubble or a bubble without an action.
        if (b?.Action == null) return;
        // Wraps the action in a throwaway guide entry so it runs through the same
        // RunHelpActionAsync path as a guide card.
        var entry = new Guide.Entry { Id = "chat", Title = L.T("Asistan"), Action = b.Action, ActionLabel = b.ActionLabel };
        // Falls back to "Uygula" when the assistant gave no label.
        await RunHelpActionAsync(new HelpItem(entry, b.ActionLabel ?? L.T("Uygula")));
    }

    /// <summary>"Yeni sohbet": önceki sorular bir sonrakine yansımasın.</summary>
    [RelayCommand] private void ClearChat()
    { Chat.Clear(); _chatHistory.Clear(); }

    /// <summary>Olay kaydı klasörünü açar.</summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // The folder is created first so the shell always has an existing directory to open;
            // CreateDirectory does nothing if it already exists.
            System.IO.Directory.CreateDirectory(AppLog.Dir);
            // UseShellExecute lets the operating system open the folder path with its default
            // handler instead of treating it as a program to run.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppLog.Dir) { UseShellExecute = true });
        }
        catch (System.Exception ex) { Say(L.T("Günlük klasörü açılamadı: {0}", ex.Message)); }
    }

    /// <summary>Yardımı açar ve son hatayı (yoksa durum satırını) sorar.</summary>
    [RelayCommand]
    private void AskAboutError()
    {
        // Opens the panel before asking, so the answer and chat land where they can be seen.
        HelpOpen = true;
        // Uses the last error when there is one; otherwise the current status line becomes the
        // question.
        HelpQuery = _lastError.Length > 0 ? _lastError : Status;
        // The ask is not awaited; AskHelpAsync handles its own chat errors.
        _ = AskHelpAsync();
    }
}
