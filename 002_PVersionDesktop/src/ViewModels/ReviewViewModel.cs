/*
 * Holds the review screen state for one depot file at one revision. All notes for the file are
 * fetched once into a local list, and every change to that list goes through Rebuild, which fills
 * the numbered rows shown in the view. For video, a timeline position drives three things: frame
 * fetching, the default time for a new note, and which drawings are overlaid. The add, resolve and
 * delete commands call the console client, patch the local list, rebuild, and raise
 * OpenCountChanged. Call LoadAsync (or SetNotes) before UseVideoAsync, because the starting moment
 * is picked from the loaded notes, and call Close when the screen goes away.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public sealed partial class ReviewViewModel : ObservableObject
{
    private readonly ConsoleClient _console;
    private readonly string _projectId;
    private readonly string _myId;

    public string DepotFile { get; }
    public int Rev { get; }
    public string Name { get; }
    public string Where { get; }
    public bool IsVideo { get; }
    public bool HasPicture => Picture is not null;
    public bool CanDraw => HasPicture;
    public string NoPictureText => L.T("Bu dosyanın resmi yok; notlar çizimsiz yazılır.");
    public string OpenLine => L.T("NOTLAR · {0} açık", OpenCount);
    public bool ToolRect => Tool == "rect";
    public bool ToolArrow => Tool == "arrow";
    public bool ToolPen => Tool == "pen";
    public bool HasDraft => Draft is not null;

    // Sunucuyla eşleşen tüm notlar bir kez gelir; sürüm ve eskileri seçiciler
    // bunun üstünden süzülür (ağ turu yok, akıcı geçiş var).
    private List<ConsoleClient.ReviewNote> _all = [];

    /// <summary>
    /// Cleared and refilled in full by Rebuild; rows are never edited in place.
    /// </summary>
    public ObservableCollection<NoteRow> Notes { get; } = new();

    [ObservableProperty] private bool loading = true;
    [ObservableProperty] private bool showOld;
    [ObservableProperty] private bool showResolved = true;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private NoteRow? selectedNote;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpenLine))]
    private int openCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToolRect), nameof(ToolArrow), nameof(ToolPen))]
    private string tool = "rect";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDraft))]
    private NoteShape? draft;
    [ObservableProperty] private string draftBody = "";
    [ObservableProperty] private string draftAt = "";

    /// <summary>
    /// Holds the most recent shown frames; Show disposes anything beyond the newest two.
    /// </summary>
    private readonly Queue<Bitmap> _frames = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicture), nameof(CanDraw))]
    private Bitmap? picture;

    /// <summary>
    /// Frame fetcher installed by SetVideo and cleared by Close; ShowFrame's loop stops once it is
    /// null.
    /// </summary>
    private Func<long, Task<Bitmap?>>? _frame;
    /// <summary>
    /// Latest moment the view asked for; ShowFrame's loop compares against it to detect newer
    /// requests.
    /// </summary>
    private long _wantMs = -1;
    /// <summary>
    /// True while a ShowFrame loop is running, so only one fetch loop exists at a time.
    /// </summary>
    private bool _busy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTimeline), nameof(Length), nameof(DurationText))]
    private long durationMs;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PositionText))]
    private double position;

    // Bu kadar yakın bir anda başlayan tüm notlar aynı anda gösterilir.
    internal const long NearMs = 500;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasVideoLine))]
    private string videoLine = "";

    private string? _videoFile;

    public ReviewViewModel(ConsoleClient console, string projectId, string myId,
        string depotFile, int rev, string name, string where, bool isVideo)
    {
        _console = console;
        _projectId = projectId;
        _myId = myId;
        DepotFile = depotFile;
        Rev = rev;
        Name = name;
        Where = where;
        IsVideo = isVideo;
    }

    public event Action? ShapesChanged;
    public event Action<int>? OpenCountChanged;

    /// <summary>
    /// A failed picture fetch is only logged, so the notes still load and the screen works without
    /// a drawing surface.
    /// </summary>
    public async Task LoadAsync(Func<Task<Bitmap?>> picture)
    {
        Loading = true;
        try { Picture = await picture(); }
        catch (Exception ex) { AppLog.Write("İnceleme: resim alınamadı: " + ex.Message); }
        await ReloadAsync();
        Loading = false;
    }

    [RelayCommand]
    public async Task ReloadAsync()
    {
        try
        {
            // On failure _all keeps its previous contents, and Rebuild still runs with them.
            _all = await _console.Notes(_projectId, DepotFile);
            Status = "";
        }
        catch (Exception ex)
        {
            Status = L.T("Notlar alınamadı: {0}", ex.Message);
        }
        Rebuild();
    }

    /// <summary>
    /// Replaces the note list without any network call.
    /// </summary>
    internal void SetNotes(IEnumerable<ConsoleClient.ReviewNote> notes)
    {
        _all = notes.ToList();
        Rebuild();
    }

    // Sıra: önce o anki sürüm (eskilerin arkasına saklanmaması için), sonra
    // bulunduğu an (hiç bir zaman yoksa listenin sonuna).
    private void Rebuild()
    {
        // The selection is kept by note id across the clear; if that note no longer passes the
        // filters, the selection becomes null.
        var pick = SelectedNote?.Note.Id;
        Notes.Clear();
        var i = 0;
        // Example with Rev 5: when ShowOld is off, only revision 5 notes pass; when it is on,
        // revisions up to 5 pass, and later revisions never do. Notes without a time (AtMs below
        // 0) sort last within their group.
        foreach (var n in _all
                     .Where(x => (x.Rev == Rev || (ShowOld && x.Rev < Rev))
                                 && (ShowResolved || !x.Resolved))
                     .OrderBy(x => x.Rev == Rev ? 0 : 1)
                     .ThenBy(x => x.AtMs < 0 ? long.MaxValue : x.AtMs)
                     .ThenBy(x => x.CreatedAt))
            Notes.Add(new NoteRow(n, ++i, n.Rev == Rev,
                n.AuthorId.Length > 0 && n.AuthorId == _myId));
        SelectedNote = pick is null ? null : Notes.FirstOrDefault(r => r.Note.Id == pick);
        // Counts every unresolved note in _all, whatever the revision or the filters.
        OpenCount = _all.Count(x => !x.Resolved);
        ShapesChanged?.Invoke();
    }

    partial void OnShowOldChanged(bool value) => Rebuild();

    partial void OnShowResolvedChanged(bool value) => Rebuild();

    partial void OnDraftChanged(NoteShape? value) => ShapesChanged?.Invoke();

    public bool HasTimeline => DurationMs > 0;
    public double Length => DurationMs;
    public string DurationText => FormatMoment(DurationMs);
    public string PositionText => FormatMoment((long)Position);
    public bool HasVideoLine => VideoLine.Length > 0;

    /// <summary>
    /// If the duration is unknown or not positive, or the first frame cannot be read, only the
    /// message is set. DurationMs then stays 0, so the timeline stays off. Reaching SetVideo means
    /// length was positive.
    /// </summary>
    public async Task UseVideoAsync(string file)
    {
        _videoFile = file;
        var length = await VideoFrames.DurationMs(file);
        var start = length is > 0 ? StartMoment(length.Value) : 0;
        Bitmap? first = length is > 0 ? await VideoFrames.At(file, start, MainViewModel.ReviewPx) : null;
        if (first is null)
        {
            VideoLine = L.T("Bu video bu bilgisayarda açılamadı; notlar zamanıyla yazılır.");
            return;
        }
        SetVideo(length!.Value, ms => VideoFrames.At(file, ms, MainViewModel.ReviewPx), first);
    }

    /// <summary>
    /// Clearing _frame ends any running ShowFrame loop at its next pass; VideoFrames is released
    /// only if a video file was used.
    /// </summary>
    public void Close()
    {
        _frame = null;
        if (_videoFile is not null)
            VideoFrames.Release();
    }

    /// <summary>
    /// Earliest moment among open notes on this revision, capped at the video length, or 0 when
    /// there are none. Example: open notes at 12000 and 3000 with length 8000 give 3000; a single
    /// note at 9000 gives 8000.
    /// </summary>
    private long StartMoment(long length) => Math.Min(
        _all.Where(x => x.Rev == Rev && x.AtMs >= 0 && !x.Resolved).Select(x => x.AtMs).DefaultIfEmpty(0).Min(),
        length);

    /// <summary>
    /// On the first call DurationMs is still 0, so setting Position does not trigger
    /// OnPositionChanged. That is why DraftAt and the first frame are set here by hand.
    /// </summary>
    internal void SetVideo(long length, Func<long, Task<Bitmap?>> frame, Bitmap? opening = null)
    {
        _frame = frame;
        VideoLine = "";
        // Önce pozisyon, sonra süre verilir.
        Position = StartMoment(length);
        DurationMs = length;
        DraftAt = FormatMoment((long)Position);
        if (opening is not null) Show(opening);
        else ShowFrame((long)Position);
        ShapesChanged?.Invoke();
    }

    /// <summary>
    /// Each call records the wanted moment; if a loop is already running, it picks that moment up
    /// after its current fetch. Example: a slider moving to 1000, 1200 and 1400 during the fetch
    /// for 1000 fetches 1400 next and skips 1200. The loop ends when no newer request arrived
    /// during a fetch.
    /// </summary>
    private async void ShowFrame(long ms)
    {
        _wantMs = ms;
        if (_busy || _frame is null) return;
        _busy = true;
        try
        {
            while (true)
            {
                var at = _wantMs;
                var frame = _frame;
                if (frame is null) break;
                if (await frame(at) is { } bitmap) Show(bitmap);
                if (_wantMs == at) break;
            }
        }
        catch (Exception ex) { AppLog.Write("İnceleme: video karesi gösterilemedi: " + ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// The new frame becomes the picture before older ones are disposed, so the bitmap on screen
    /// stays alive.
    /// </summary>
    private void Show(Bitmap frame)
    {
        Picture = frame;

        _frames.Enqueue(frame);
        while (_frames.Count > 2) _frames.Dequeue().Dispose();
    }

    /// <summary>
    /// The command parameter is a signed millisecond offset. Example: Position 500 with -1000
    /// clamps to 0.
    /// </summary>
    [RelayCommand]
    private void Step(string? ms)
    {
        if (!HasTimeline || !long.TryParse(ms, out var by)) return;
        Position = Math.Clamp(Position + by, 0, DurationMs);
    }

    /// <summary>
    /// A drawing shows when there is no timeline, when the note has no time, or when it lies within
    /// NearMs of the position. Example at 12000: a note at 12400 shows, one at 12600 does not.
    /// </summary>
    public bool OnPicture(NoteRow row)
        => row.Shape is not null && (!HasTimeline
           || row.Note.AtMs < 0
           || Math.Abs(row.Note.AtMs - (long)Position) <= NearMs);

    /// <summary>
    /// Keeps the time box following the slider, so a new note defaults to the moment being viewed.
    /// </summary>
    partial void OnPositionChanged(double value)
    {
        if (!HasTimeline) return;
        DraftAt = FormatMoment((long)value);
        ShowFrame((long)value);
        ShapesChanged?.Invoke();
    }

    /// <summary>
    /// Selecting a timed note of this revision jumps to its moment, capped at the duration, which
    /// in turn runs OnPositionChanged.
    /// </summary>
    partial void OnSelectedNoteChanged(NoteRow? value)
    {
        if (HasTimeline && value is { IsCurrent: true, HasAt: true })
            Position = Math.Min(value.Note.AtMs, DurationMs);
        ShapesChanged?.Invoke();
    }

    /// <summary>
    /// Parts are combined in base 60, with a comma accepted as the decimal mark. Example: "1:05.5"
    /// gives 65.5 s, so 65500; "1:2:3" gives 3723000. Blank text, an empty part, a negative part or
    /// more than three parts returns null.
    /// </summary>
    internal static long? ParseMoment(string text)
    {
        var value = text.Trim().Replace(',', '.');
        if (value.Length == 0) return null;

        // Kısa biçim istendi: dakika:saniye (ör. 0:12 ya da 1:05.5). H:M:S de
        // verilirse o da çalışır, ama akla gelen tek biçim bu.
        var parts = value.Split(':');
        if (parts.Length > 3) return null;
        double seconds = 0;
        foreach (var part in parts)
        {
            if (!double.TryParse(part, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 0)
                return null;
            seconds = seconds * 60 + n;
        }
        return (long)Math.Round(seconds * 1000);
    }

    /// <summary>
    /// A negative value, meaning an untimed note, returns an empty string. Example: 65500 gives
    /// 65.5 s, so "1:05.5"; 59950 rounds to 60.0, so "1:00"; 13300 gives "0:13.3".
    /// </summary>
    internal static string FormatMoment(long ms)
    {
        if (ms < 0) return "";
        // Rounded to tenths first, so 59.95 s carries to the next minute.
        var seconds = Math.Round(ms / 100.0) / 10;
        var total = (long)(seconds / 60);
        var rest = seconds - total * 60;
        // Yaz kutusuna (en fazla 7 krkt) sığsın, TimeSpan'ın uzun
        // "00:00:13.3000000"ını basmak yerine kullandığımız ifade.
        var tenth = (long)Math.Round(rest * 10) % 10;
        return tenth == 0
            ? $"{total}:{(long)Math.Round(rest):00}"
            : $"{total}:{Math.Floor(rest):00}.{tenth}";
    }

    /// <summary>
    /// A null parameter falls back to the rectangle tool.
    /// </summary>
    [RelayCommand] private void SetTool(string? t) => Tool = t ?? "rect";
    [RelayCommand] private void ClearDraft() => Draft = null;

    /// <summary>
    /// An empty body is refused. A time is sent only for video and only when the box is filled; the
    /// draft drawing is sent as JSON, or as an empty string when there is none.
    /// </summary>
    [RelayCommand]
    private async Task AddAsync()
    {
        var body = DraftBody.Trim();
        if (body.Length == 0) { Status = L.T("Notu yaz, sonra ekle."); return; }

        long? atMs = null;
        // Boş geçilirse zaman eklenmez ("not bir ana değinmeyebilir");
        // doluysa ya geçerli ya da net bir hatadır, sessizce atlanmaz.
        if (IsVideo && DraftAt.Trim().Length > 0)
        {
            if (ParseMoment(DraftAt) is not { } at)
            {
                Status = L.T("Zamanı dakika:saniye olarak yaz (ör. 0:12 ya da 1:05.5).");
                return;
            }
            atMs = at;
        }

        try
        {
            var note = await _console.AddNote(_projectId, DepotFile, Rev, body, atMs,
                Draft?.ToJson() ?? "");
            // The note returned by the server is appended locally, with no reload.
            _all.Add(note);
            Draft = null;
            DraftBody = "";
            DraftAt = "";
            Status = "";
            Rebuild();
            // Selecting the new note may move the video position to its time.
            SelectedNote = Notes.FirstOrDefault(r => r.Note.Id == note.Id);
            OpenCountChanged?.Invoke(OpenCount);
        }
        catch (Exception ex) { Status = L.T("Not eklenemedi: {0}", ex.Message); }
    }

    [RelayCommand]
    private async Task ToggleResolvedAsync(NoteRow? row)
    {
        if (row is null) return;
        try
        {
            // Sends the inverse of the row's current state, then swaps the returned note into _all
            // by id.
            var updated = await _console.ResolveNote(_projectId, row.Note.Id, !row.Note.Resolved);
            _all[_all.FindIndex(x => x.Id == updated.Id)] = updated;
            Rebuild();
            OpenCountChanged?.Invoke(OpenCount);
        }
        catch (Exception ex) { Status = L.T("Not güncellenemedi: {0}", ex.Message); }
    }

    [RelayCommand]
    private async Task DeleteAsync(NoteRow? row)
    {
        if (row is null) return;
        try
        {
            // The local list changes only after the server call succeeds; a failure leaves it
            // untouched and sets Status.
            await _console.DeleteNote(_projectId, row.Note.Id);
            _all.RemoveAll(x => x.Id == row.Note.Id);
            Rebuild();
            OpenCountChanged?.Invoke(OpenCount);
        }
        catch (Exception ex) { Status = L.T("Not silinemedi: {0}", ex.Message); }
    }

    /// <summary>
    /// Row wrapper for one note. Its drawing is parsed only for current-revision notes, so drawings
    /// from older revisions never appear over this picture.
    /// </summary>
    public sealed class NoteRow
    {
        public NoteRow(ConsoleClient.ReviewNote note, int number, bool current, bool mine)
        {
            Note = note;
            Number = number;
            IsCurrent = current;
            CanDelete = mine;
            Shape = current ? NoteShape.Parse(note.Shape) : null;
        }

        public ConsoleClient.ReviewNote Note { get; }
        public int Number { get; }
        public bool IsCurrent { get; }
        public bool CanDelete { get; }
        public NoteShape? Shape { get; }

        public bool Resolved => Note.Resolved;
        public string Body => Note.Body;
        public string AtText => FormatMoment(Note.AtMs);
        public bool HasAt => Note.AtMs >= 0;

        /// <summary>
        /// Shows the author, or a fallback word, then the local day.month hour:minute, and for
        /// older notes the revision label.
        /// </summary>
        public string Meta =>
            (Note.Author.Length > 0 ? Note.Author : L.T("biri")) + " · " +
            Note.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm")
            + (IsCurrent ? "" : " · " + L.T("{0}. sürüm", Note.Rev));

        public string ResolvedText =>
            Note.Resolved ? L.T("Çözüldü · {0}", Note.ResolvedBy) : "";

        public string ToggleText => Note.Resolved ? L.T("Yeniden aç") : L.T("Çözüldü");

        public bool HasDrawing => Shape is not null;

        // Çözülmüş notlar silinmiyor (iz kalıyor) ama solmuş duruyor.
        public double Fade => Note.Resolved ? 0.55 : 1;
    }
}
