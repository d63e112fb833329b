/*
 * Wraps the console's HTTP JSON API for the desktop app. Every request is built by Req, which
 * resolves a relative path against the configured console URL and adds the bearer token, user
 * agent and language header. Most calls then go through Send<T>, which throws ConsoleException
 * with the server's error text on a non-success status and otherwise deserializes the body. Undo,
 * Chat, downloads, staged uploads and build reports send through their own short-lived clients
 * with longer timeouts than the shared 30-second one. Plugin build reports first try a resumable
 * upload of the package keyed by its SHA-256, and fall back to attaching the zip to the multipart
 * report.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace PVersion.Desktop.Services;

public sealed partial class ConsoleClient
{
    /// <summary>
    /// Held by reference and read on every Req call, so a later change to ConsoleUrl or ApiToken in
    /// this same settings object applies to the next request built.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The shared client used by Send, DeleteMilestone, PreviewImage and DeleteNote; its 30-second
    /// timeout bounds each of those calls.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public ConsoleClient(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Builds a request with the console's base address, auth, user agent and X-PV-Lang header;
    /// callers attach content and send it themselves.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, new Uri(new Uri(_settings.ConsoleUrl.TrimEnd('/') + "/"), path.TrimStart('/')));
        // A null or empty token sends the request with no Authorization header, which the device
        // login calls rely on before any token exists.
        if (!string.IsNullOrEmpty(_settings.ApiToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.ApiToken);
        // The user agent carries the running version from Updater.CurrentText.
        req.Headers.UserAgent.ParseAdd("FenriLio-Desktop/" + Updater.CurrentText);
        // TryAddWithoutValidation adds L.Lang as given, without the header parser checking its
        // format.
        req.Headers.TryAddWithoutValidation("X-PV-Lang", L.Lang);
        return req;
    }

    // Undo: server-side revert of one of the user's changes. An empty
    // depot_file is sent when no specific file is given. A failure is
    // surfaced as a ConsoleException carrying the server's error message.
    public async Task<UndoResult> Undo(string projectId, int change, string depotFile, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, $"v1/projects/{projectId}/changes/{change}/undo");
        req.Content = JsonContent.Create(new { depot_file = depotFile ?? "" });
        // A separate client with a 10-minute timeout is used for this call instead of the shared
        // 30-second one, and is disposed when the method returns.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            string? msg = null;
            // The error body is read as ErrorBody; a body that is not JSON throws JsonException,
            // which is swallowed so the fallback message below is used.
            try { var e = await res.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); msg = e?.Error; }
            catch (System.Text.Json.JsonException) { }
            // Fallback text is the status code and reason phrase, for example "409 Conflict"; Trim
            // drops the trailing space when the reason phrase is empty, giving "500" rather than
            // "500 ".
            throw new ConsoleException((int)res.StatusCode, msg ?? $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
        }
        // A success body is deserialized as UndoResult.
        return (await res.Content.ReadFromJsonAsync<UndoResult>(cancellationToken: ct))!;
    }

    /// <summary>
    /// The Undo response: the JSON keys "change", "new_change", "files" and "blocked"; both lists
    /// stay empty when their keys are absent.
    /// </summary>
    public sealed class UndoResult
    {
        [JsonPropertyName("change")]     public int     Change    { get; set; }
        [JsonPropertyName("new_change")] public int     NewChange { get; set; }
        [JsonPropertyName("files")]      public List<string>       Files    { get; set; } = new();
        [JsonPropertyName("blocked")]    public List<BlockedFile>  Blocked  { get; set; } = new();
    }
    /// <summary>
    /// One entry of UndoResult.Blocked, pairing a depot file with a user string as the server sent
    /// them.
    /// </summary>
    public sealed class BlockedFile
    {
        [JsonPropertyName("depot_file")] public string DepotFile { get; set; } = "";
        [JsonPropertyName("user")]       public string User      { get; set; } = "";
    }

    /// The body of this machine's presence report. An incomplete report gets no engine fields.
    public static Dictionary<string, object?> PresenceBody(string projectId, string version, int? pending, int? nameBlocked, int? syncFailed,
        DateTimeOffset? lastAudit = null, AuditCounts? audit = null, string? engineVersion = null, string? engineAssociation = null, bool incomplete = false)
    {
        // Stays null when no audit counts are given, so the "audit" key is still sent, as JSON
        // null.
        object? auditBody = null;
        if (audit != null)
        {
            // The nested audit object uses its own snake_case keys, one for each AuditCounts value
            // read here.
            auditBody = new Dictionary<string, object>
            {
                ["redownloaded"] = audit.Redownloaded,
                ["changed"] = audit.Changed,
                ["unsent_new"] = audit.UnsentNew,
                ["name_blocked"] = audit.NameBlocked,
            };
        }
        // Nullable values such as pending keep their keys and serialize as JSON null, so the
        // console always receives these nine keys.
        var body = new Dictionary<string, object?>
        {
            ["project_id"] = projectId,
            ["machine"] = Environment.MachineName,
            ["version"] = version,
            ["os"] = RuntimeInformation.OSDescription,
            ["pending"] = pending,
            ["name_blocked"] = nameBlocked,
            ["sync_failed"] = syncFailed,
            ["last_audit"] = lastAudit?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["audit"] = auditBody,
        };
        // An incomplete report returns here, before any engine key is added, so the console never
        // sees engine fields that were not checked.
        if (incomplete)
            return body;
        // Unlike the keys above, engine keys are added only for non-empty values and are otherwise
        // absent, not null.
        if (!string.IsNullOrEmpty(engineVersion))
            body["engine_version"] = engineVersion;
        if (!string.IsNullOrEmpty(engineAssociation))
            body["engine_association"] = engineAssociation;
        return body;
    }

    /// The engines the project's members last reported (/v1/projects/{id}/engines).
    public Task<EngineList> ProjectEngines(string projectId, CancellationToken ct = default)
    {
        // Interlocked keeps the count exact when several callers run at once; EngineCalls reads it
        // with Volatile.Read.
        Interlocked.Increment(ref _engineCalls);
        return Send<EngineList>(
            Req(HttpMethod.Get, "v1/projects/" + projectId + "/engines"), ct);
    }

    /// How many times the engines endpoint has been called.
    internal int EngineCalls => Volatile.Read(ref _engineCalls);

    /// <summary>
    /// Written only through Interlocked.Increment in ProjectEngines.
    /// </summary>
    private int _engineCalls;

    /// <summary>
    /// The StatusBody reply is parsed and discarded; a failed logout throws ConsoleException
    /// through Send.
    /// </summary>
    public async Task Logout(CancellationToken ct = default)
        => await Send<StatusBody>(Req(HttpMethod.Post, "v1/auth/logout"), ct);

    /// <summary>
    /// Returns the people the console lists under "online" for the project.
    /// </summary>
    public Task<PresenceList> Online(string projectId, CancellationToken ct = default)
        => Send<PresenceList>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/presence"), ct);

    /// Reports this machine's state for a project (see PresenceBody); incomplete leaves the engine fields out.
    public async Task Presence(string projectId, string version, int? pending, int? nameBlocked, int? syncFailed, CancellationToken ct = default,
        DateTimeOffset? lastAudit = null, AuditCounts? audit = null, string? engineVersion = null, string? engineAssociation = null, bool incomplete = false)
    {
        // The project id is placed in the path unescaped and is also repeated inside the body as
        // "project_id".
        var req = Req(HttpMethod.Post, "v1/projects/" + projectId + "/presence");
        // Body built by PresenceBody, so incomplete reports carry no engine keys.
        req.Content = JsonContent.Create(PresenceBody(projectId, version, pending, nameBlocked, syncFailed, lastAudit, audit, engineVersion, engineAssociation, incomplete));
        await Send<StatusBody>(req, ct);
    }

    /// Presence from what the project's settings alone know.
    public Task SendPresenceAsync(ProjectSetting p, CancellationToken ct = default)
        => Presence(p.ProjectId, Updater.CurrentText, null, null, p.SyncFailed, ct, p.LastAudit, p.Audit, incomplete: true);

    /// <summary>
    /// Sends {"user", "file"} to the console; the NudgeItem reply is read only to confirm success
    /// and is discarded.
    /// </summary>
    public async Task Nudge(string projectId, string user, string file, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/projects/" + projectId + "/nudge");
        req.Content = JsonContent.Create(new { user, file });
        await Send<NudgeItem>(req, ct);
    }

    /// <summary>
    /// Here the project id is a query value, so it is escaped.
    /// </summary>
    public Task<NudgeList> MyNudges(string projectId, CancellationToken ct = default)
        => Send<NudgeList>(Req(HttpMethod.Get, "v1/me/nudges?project_id=" + Uri.EscapeDataString(projectId)), ct);

    /// <summary>
    /// Body is {"ids": [...]}; an empty sequence still posts an empty array.
    /// </summary>
    public async Task NudgesSeen(IEnumerable<string> ids, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/me/nudges/seen");
        req.Content = JsonContent.Create(new { ids });
        await Send<StatusBody>(req, ct);
    }

    /// <summary>
    /// Unwraps MarkList.Marks; the prefix is escaped as a query value, so "//depot/Art Assets"
    /// becomes "%2F%2Fdepot%2FArt%20Assets".
    /// </summary>
    public async Task<List<FileMark>> Marks(string projectId, string prefix, CancellationToken ct = default)
        => (await Send<MarkList>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/marks?prefix=" + Uri.EscapeDataString(prefix)), ct)).Marks;

    /// <summary>
    /// The whole FileMark is sent under its JSON names with PUT, and the FileMark parsed from the
    /// reply is returned.
    /// </summary>
    public async Task<FileMark> SetMark(string projectId, FileMark mark, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Put, "v1/projects/" + projectId + "/marks");
        req.Content = JsonContent.Create(mark);
        return await Send<FileMark>(req, ct);
    }

    /// <summary>
    /// Unwraps MilestoneList.Milestones.
    /// </summary>
    public async Task<List<Milestone>> Milestones(string projectId, CancellationToken ct = default)
        => (await Send<MilestoneList>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/milestones"), ct)).Milestones;

    /// <summary>
    /// Body {"name", "note", "change"}; returns the Milestone from the reply.
    /// </summary>
    public async Task<Milestone> AddMilestone(string projectId, string name, string note, int change, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/projects/" + projectId + "/milestones");
        req.Content = JsonContent.Create(new { name, note, change });
        return await Send<Milestone>(req, ct);
    }

    /// <summary>
    /// Skips Send because no body is deserialized; on failure the message is only the status and
    /// reason, as the server's error text is not read here.
    /// </summary>
    public async Task DeleteMilestone(string projectId, string id, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Delete, "v1/projects/" + projectId + "/milestones/" + Uri.EscapeDataString(id)), ct);
        if (!res.IsSuccessStatusCode)
            throw new ConsoleException((int)res.StatusCode, $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
    }

    /// <summary>
    /// Returns the whole PreviewList, so callers also see its Enabled flag.
    /// </summary>
    public async Task<PreviewList> Previews(string projectId, string prefix, CancellationToken ct = default)
        => await Send<PreviewList>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/previews?prefix=" + Uri.EscapeDataString(prefix)), ct);

    /// <summary>
    /// The JPEG is sent as raw bytes with an image/jpeg content type; the file and revision travel
    /// in the query string.
    /// </summary>
    public async Task PutPreview(string projectId, string depotFile, int rev, byte[] jpeg, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Put, $"v1/projects/{projectId}/previews?file={Uri.EscapeDataString(depotFile)}&rev={rev}");
        req.Content = new ByteArrayContent(jpeg);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        await Send<OkBody>(req, ct);
    }

    /// <summary>
    /// Any non-success status yields null rather than an exception; cancellation and network errors
    /// still throw.
    /// </summary>
    public async Task<byte[]?> PreviewImage(string projectId, string depotFile, int rev, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Get, $"v1/projects/{projectId}/previews/image?file={Uri.EscapeDataString(depotFile)}&rev={rev}"), ct);
        return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync(ct) : null;
    }

    /// <summary>
    /// Unwraps AiTagList.Tags for files under the escaped prefix.
    /// </summary>
    public async Task<List<AiTag>> AiTags(string projectId, string prefix, CancellationToken ct = default)
        => (await Send<AiTagList>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/ai/tags?prefix=" + Uri.EscapeDataString(prefix)), ct)).Tags;

    /// <summary>
    /// The query is escaped and the result count is capped by the fixed limit=120.
    /// </summary>
    public async Task<AiSearchResult> AiSearch(string projectId, string q, CancellationToken ct = default)
        => await Send<AiSearchResult>(Req(HttpMethod.Get, $"v1/projects/{projectId}/ai/search?q={Uri.EscapeDataString(q)}&limit=120"), ct);

    /// <summary>
    /// Unwraps NoteList.Notes for one depot file.
    /// </summary>
    public async Task<List<ReviewNote>> Notes(string projectId, string depotFile, CancellationToken ct = default)
        => (await Send<NoteList>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/notes?file=" + Uri.EscapeDataString(depotFile)), ct)).Notes;

    /// <summary>
    /// Returns the "counts" map from the reply, a string key to an integer.
    /// </summary>
    public async Task<Dictionary<string, int>> OpenNotes(string projectId, string prefix, CancellationToken ct = default)
        => (await Send<NoteCounts>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/notes/open?prefix=" + Uri.EscapeDataString(prefix)), ct)).Counts;

    /// <summary>
    /// A null atMs serializes as "at_ms": null; the reply's ReviewNote is returned.
    /// </summary>
    public async Task<ReviewNote> AddNote(string projectId, string depotFile, int rev, string body, long? atMs, string shape, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/projects/" + projectId + "/notes");
        req.Content = JsonContent.Create(new { depot_file = depotFile, rev, body, at_ms = atMs, shape });
        return await Send<ReviewNote>(req, ct);
    }

    /// <summary>
    /// Body is {"resolved": true|false}, so the same call both resolves and reopens a note.
    /// </summary>
    public async Task<ReviewNote> ResolveNote(string projectId, string id, bool resolved, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Put, "v1/projects/" + projectId + "/notes/" + Uri.EscapeDataString(id));
        req.Content = JsonContent.Create(new { resolved });
        return await Send<ReviewNote>(req, ct);
    }

    /// <summary>
    /// Mirrors Send's error handling, but returns without reading a body when the delete succeeds.
    /// </summary>
    public async Task DeleteNote(string projectId, string id, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Delete, "v1/projects/" + projectId + "/notes/" + Uri.EscapeDataString(id)), ct);
        if (res.IsSuccessStatusCode)
            return;
        string? msg = null;
        try { var e = await res.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); msg = e?.Error; }
        catch (System.Text.Json.JsonException) { }
        throw new ConsoleException((int)res.StatusCode, msg ?? $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
    }

    /// <summary>
    /// The reply of ProjectEngines: one MemberEngine per entry under "engines".
    /// </summary>
    public sealed class EngineList
    {
        [JsonPropertyName("engines")] public List<MemberEngine> Engines { get; set; } = new();
    }
    /// <summary>
    /// Each string defaults to "" when its key is missing from the reply.
    /// </summary>
    public sealed class MemberEngine
    {
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
        [JsonPropertyName("engine_version")] public string EngineVersion { get; set; } = "";
        [JsonPropertyName("engine_association")] public string EngineAssociation { get; set; } = "";
    }

    /// <summary>
    /// The reply of Online.
    /// </summary>
    public sealed class PresenceList
    {
        [JsonPropertyName("online")] public List<Person> Online { get; set; } = new();
    }
    public sealed class Person
    {
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
    }
    /// <summary>
    /// Reply shape for calls whose result is only checked for success.
    /// </summary>
    public sealed class StatusBody
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    public sealed class NoteList
    {
        [JsonPropertyName("notes")] public List<ReviewNote> Notes { get; set; } = new();
    }
    /// <summary>
    /// Reply of OpenNotes.
    /// </summary>
    public sealed class NoteCounts
    {
        [JsonPropertyName("counts")] public Dictionary<string, int> Counts { get; set; } = new();
    }
    /// <summary>
    /// Reply shape for PutPreview, read only so that Send succeeds.
    /// </summary>
    public sealed class OkBody
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
    }
    /// <summary>
    /// Enabled comes back with the list, so an empty Previews list alone does not tell whether
    /// previews are switched on.
    /// </summary>
    public sealed class PreviewList
    {
        [JsonPropertyName("enabled")] public bool Enabled { get; set; }
        [JsonPropertyName("previews")] public List<PreviewRow> Previews { get; set; } = new();
    }
    /// <summary>
    /// One preview's depot file, revision and state string.
    /// </summary>
    public sealed class PreviewRow
    {
        [JsonPropertyName("depot_file")] public string DepotFile { get; set; } = "";
        [JsonPropertyName("rev")] public int Rev { get; set; }
        [JsonPropertyName("state")] public string State { get; set; } = "";
    }

    public sealed class AiTagList
    {
        [JsonPropertyName("tags")] public List<AiTag> Tags { get; set; } = new();
    }
    /// <summary>
    /// Left unsealed because AiHit extends it with search fields.
    /// </summary>
    public class AiTag
    {
        [JsonPropertyName("depot_file")] public string DepotFile { get; set; } = "";
        [JsonPropertyName("rev")] public int Rev { get; set; }
        [JsonPropertyName("objects")] public List<string> Objects { get; set; } = new();
        [JsonPropertyName("places")] public List<string> Places { get; set; } = new();
        [JsonPropertyName("colors")] public List<string> Colors { get; set; } = new();
        [JsonPropertyName("styles")] public List<string> Styles { get; set; } = new();
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("model")] public string Model { get; set; } = "";
        // the same fields in English, used when the UI language is English
        [JsonPropertyName("en")] public AiLang? En { get; set; }

        /// <summary>
        /// True only when L.Lang is "en" and the reply carried an "en" block.
        /// </summary>
        bool English => L.Lang == "en" && En != null;

        /// every searchable token in the language being shown
        [System.Text.Json.Serialization.JsonIgnore]
        public IEnumerable<string> All =>
            English
                ? En!.Objects.Concat(En.Places).Concat(En.Colors).Concat(En.Styles)
                : Objects.Concat(Places).Concat(Colors).Concat(Styles);

        /// <summary>
        /// Sentence falls back to Description when En's description is empty, while All switches to
        /// En's lists even when those lists are empty.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Sentence => English && En!.Description.Length > 0 ? En.Description : Description;
    }
    /// <summary>
    /// The "en" block of an AiTag, with the same list and description keys.
    /// </summary>
    public sealed class AiLang
    {
        [JsonPropertyName("objects")] public List<string> Objects { get; set; } = new();
        [JsonPropertyName("places")] public List<string> Places { get; set; } = new();
        [JsonPropertyName("colors")] public List<string> Colors { get; set; } = new();
        [JsonPropertyName("styles")] public List<string> Styles { get; set; } = new();
        [JsonPropertyName("description")] public string Description { get; set; } = "";
    }
    /// <summary>
    /// A search result: every AiTag field plus the score and match string.
    /// </summary>
    public sealed class AiHit : AiTag
    {
        [JsonPropertyName("score")] public double Score { get; set; }
        [JsonPropertyName("match")] public string Match { get; set; } = "";
    }
    /// <summary>
    /// Semantic is a flag from the server returned beside the hits.
    /// </summary>
    public sealed class AiSearchResult
    {
        [JsonPropertyName("semantic")] public bool Semantic { get; set; }
        [JsonPropertyName("results")] public List<AiHit> Results { get; set; } = new();
    }

    /// <summary>
    /// Used both as the reply of AddNote and ResolveNote and as an item of NoteList.
    /// </summary>
    public sealed class ReviewNote
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("depot_file")] public string DepotFile { get; set; } = "";
        [JsonPropertyName("rev")] public int Rev { get; set; }
        [JsonPropertyName("author")] public string Author { get; set; } = "";
        [JsonPropertyName("author_id")] public string AuthorId { get; set; } = "";
        [JsonPropertyName("body")] public string Body { get; set; } = "";
        /// <summary>
        /// Defaults to -1 when the reply has no "at_ms" key.
        /// </summary>
        [JsonPropertyName("at_ms")] public long AtMs { get; set; } = -1;
        [JsonPropertyName("shape")] public string Shape { get; set; } = "";
        [JsonPropertyName("resolved")] public bool Resolved { get; set; }
        [JsonPropertyName("resolved_by")] public string ResolvedBy { get; set; } = "";
        [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    }

    public sealed class MarkList
    {
        [JsonPropertyName("marks")] public List<FileMark> Marks { get; set; } = new();
    }

    /// <summary>
    /// Sent as the PUT body by SetMark and returned by it, so every property here goes over the
    /// wire.
    /// </summary>
    public sealed class FileMark
    {
        [JsonPropertyName("depot_file")] public string DepotFile { get; set; } = "";
        [JsonPropertyName("rev")] public int Rev { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
        [JsonPropertyName("note")] public string Note { get; set; } = "";
        [JsonPropertyName("updated_by")] public string UpdatedBy { get; set; } = "";
        [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
    }

    public sealed class MilestoneList
    {
        [JsonPropertyName("milestones")] public List<Milestone> Milestones { get; set; } = new();
    }

    /// <summary>
    /// Change is the change number the milestone was created with in AddMilestone.
    /// </summary>
    public sealed class Milestone
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("note")] public string Note { get; set; } = "";
        [JsonPropertyName("change")] public int Change { get; set; }
        [JsonPropertyName("created_by")] public string CreatedBy { get; set; } = "";
        [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    }

    public sealed class NudgeList
    {
        [JsonPropertyName("nudges")] public List<NudgeItem> Nudges { get; set; } = new();
    }

    /// <summary>
    /// Both the reply of Nudge and an item of MyNudges.
    /// </summary>
    public sealed class NudgeItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("from")] public string From { get; set; } = "";
        [JsonPropertyName("file")] public string File { get; set; } = "";
    }

    /// The assistant chat: the model runs on the console; the desktop sends the
    /// project state, the guide and the conversation.
    public sealed class AssistantStatus { [JsonPropertyName("enabled")] public bool Enabled { get; set; } [JsonPropertyName("model")] public string Model { get; set; } = ""; }
    /// <summary>
    /// Role defaults to "user" when a message is built without setting it.
    /// </summary>
    public sealed class ChatMessage { [JsonPropertyName("role")] public string Role { get; set; } = "user"; [JsonPropertyName("content")] public string Content { get; set; } = ""; }
    /// <summary>
    /// A guide entry sent to the chat; Action may be null.
    /// </summary>
    public sealed class ChatGuide { [JsonPropertyName("action")] public string? Action { get; set; } [JsonPropertyName("title")] public string Title { get; set; } = ""; [JsonPropertyName("explanation")] public string Explanation { get; set; } = ""; [JsonPropertyName("steps")] public string Steps { get; set; } = ""; }
    /// <summary>
    /// Action and ActionLabel are null when the reply has no action; Ms is a number the server
    /// returns.
    /// </summary>
    public sealed class ChatReply { [JsonPropertyName("text")] public string Text { get; set; } = ""; [JsonPropertyName("action")] public string? Action { get; set; } [JsonPropertyName("action_label")] public string? ActionLabel { get; set; } [JsonPropertyName("ms")] public long Ms { get; set; } }
    /// <summary>
    /// Reply of GetGuide: guide entries plus a map of action keys to strings.
    /// </summary>
    public sealed class GuidePayload { [JsonPropertyName("entries")] public List<Guide.Entry> Entries { get; set; } = new(); [JsonPropertyName("actions")] public Dictionary<string, string> Actions { get; set; } = new(); }
    /// <summary>
    /// Reads whether the assistant is enabled and its model name.
    /// </summary>
    public async Task<AssistantStatus> GetAssistantStatus(CancellationToken ct = default)
        => await Send<AssistantStatus>(Req(HttpMethod.Get, "v1/assistant/status"), ct);
    /// <summary>
    /// Sends the project id, the state string, the guide entries and the conversation in one
    /// request, so the whole conversation travels with each turn.
    /// </summary>
    public async Task<ChatReply> Chat(string projectId, string state, IEnumerable<ChatGuide> guide, IEnumerable<ChatMessage> messages, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/assistant/chat");
        // Anonymous-object member names become the JSON keys project_id, state, guide and
        // messages.
        req.Content = JsonContent.Create(new { project_id = projectId, state, guide, messages });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };  // a server-side turn can run long
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            string? msg = null;
            try { var e = await res.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); msg = e?.Error; }
            catch (System.Text.Json.JsonException) { }
            // Same error path as Send: the server's "error" text when readable, otherwise the
            // status and reason.
            throw new ConsoleException((int)res.StatusCode, msg ?? $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
        }
        return (await res.Content.ReadFromJsonAsync<ChatReply>(cancellationToken: ct))!;
    }
    /// <summary>
    /// Fetches the guide payload from "v1/guide".
    /// </summary>
    public async Task<GuidePayload> GetGuide(CancellationToken ct = default)
        => await Send<GuidePayload>(Req(HttpMethod.Get, "v1/guide"), ct);

    /// Files a support ticket. Returns its reference (or its id when it has none)
    /// so the UI can confirm what was filed.
    public async Task<string> CreateTicket(string orgId, string? projectId, string subject, string body, CancellationToken ct = default)
    {
        // The project id may be null and is then sent as JSON null; category and priority are
        // fixed to "connect" and "normal".
        var req = Req(HttpMethod.Post, $"v1/orgs/{orgId}/tickets");
        req.Content = JsonContent.Create(new { subject, body, project_id = projectId, category = "connect", priority = "normal" });
        var res = await Send<TicketCreated>(req, ct);
        // With Ref "" and Id "abc" this returns "abc"; with Ref "R-1" it returns "R-1".
        return string.IsNullOrEmpty(res.Ref) ? res.Id : res.Ref;
    }
    public sealed class TicketCreated
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("ref")] public string Ref { get; set; } = "";
    }

    /// <summary>
    /// Asks for the mirror manifest for this OS; Os.DownloadName is appended unescaped.
    /// </summary>
    public Task<DesktopManifest> GetDesktopVersion(CancellationToken ct = default)
        => Send<DesktopManifest>(Req(HttpMethod.Get, "v1/desktop/version?mirror=1&os=" + Os.DownloadName), ct);

    /// Streams a download to disk. An absolute address on another host is fetched
    /// without the console's credentials and must be https.
    public async Task DownloadToFile(string path, string file, IProgress<string>? progress, CancellationToken ct)
    {
        // Null for relative paths and for full URLs on the console's own host and port; those go
        // through Req and carry the token, while any other host gets a bare request with no
        // Authorization header.
        var elsewhere = ElsewhereUri(path);
        using var req = elsewhere != null ? new HttpRequestMessage(HttpMethod.Get, elsewhere) : Req(HttpMethod.Get, path);
        // Clearing first leaves exactly one user agent, whether the request came from Req or was
        // built bare.
        req.Headers.UserAgent.Clear();
        req.Headers.UserAgent.ParseAdd("FenriLio-Desktop/" + Updater.CurrentText);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
            throw new ConsoleException((int)res.StatusCode, L.T("indirme başarısız ({0})", (int)res.StatusCode));
        // -1 when the server sends no Content-Length, and then no progress is reported at all.
        long total = res.Content.Headers.ContentLength ?? -1;
        await using var src = await res.Content.ReadAsStreamAsync(ct);
        // File.Create truncates any existing file at the target.
        await using var dst = File.Create(file);
        var buf = new byte[65536];
        long done = 0;
        // The last reported tenth of the download, so progress fires once per 10% step rather than
        // on every 64 KiB read.
        int lastTen = -1;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            // With total 1,000,000 bytes, after 250,000 bytes done*10/total is 2 and 20% is
            // reported once; later reads inside that tenth report nothing, and the final read
            // reports 100%.
            if (total > 0 && (int)(done * 10 / total) != lastTen)
            {
                lastTen = (int)(done * 10 / total);
                progress?.Report(L.T("İndiriliyor… %{0}", lastTen * 10));
            }
        }
    }

    /// <summary>
    /// Decides whether a download address leaves the console: null means use Req, a Uri means fetch
    /// that address without credentials.
    /// </summary>
    internal Uri? ElsewhereUri(string path)
    {
        // Relative paths and non-web schemes return null and are treated as console paths.
        if (!Uri.TryCreate(path, UriKind.Absolute, out var target) || target.Scheme is not ("http" or "https"))
            return null;
        // Authority compares host and port case-insensitively, so a full URL on the console's host
        // and port still goes through Req with its token.
        if (Uri.TryCreate(_settings.ConsoleUrl, UriKind.Absolute, out var console)
            && string.Equals(target.Authority, console.Authority, StringComparison.OrdinalIgnoreCase))
            return null;
        // An http address on another host throws ConsoleException with status 0 instead of
        // returning.
        if (target.Scheme != Uri.UriSchemeHttps)
            throw new ConsoleException(0, L.T("güncelleme adresi https değil: {0}", target.Host));
        return target;
    }

    /// <summary>
    /// Builds the multipart build report: a "meta" JSON part, a "log" part that is always present,
    /// and then either a "package_upload" reference or the zip itself.
    /// </summary>
    public static MultipartFormDataContent PluginBuildContent(PluginBuildMeta meta, string? logPath, string? zipPath, string? packageUpload = null)
    {
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(JsonSerializer.Serialize(meta), Encoding.UTF8, "application/json"), "meta");
        byte[] log = Array.Empty<byte>();
        // A null or missing log path still adds the "log" part, with zero bytes.
        if (logPath != null && File.Exists(logPath))
        {
            // FileShare.ReadWrite lets the log be opened while another process still has it open
            // for writing.
            using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A 25 MiB log seeks 20 MiB back from the end, to the 5 MiB mark, so only its last 20
            // MiB is sent.
            if (fs.Length > PluginLogCap)
                fs.Seek(-PluginLogCap, SeekOrigin.End);
            log = new byte[fs.Length - fs.Position];
            // The array is sized to the bytes left after the seek, and ReadExactly fills all of
            // it.
            fs.ReadExactly(log);
        }
        var logContent = new ByteArrayContent(log);
        logContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
        form.Add(logContent, "log", "build-log.txt");
        // A staged upload reference replaces the zip, so the package is never sent twice.
        if (packageUpload != null)
        {
            form.Add(new StringContent(packageUpload), "package_upload");
        }
        else if (PackageFits(meta, zipPath))
        {
            // StreamContent holds the open file and is disposed with the form.
            var zip = new StreamContent(File.OpenRead(zipPath!));
            zip.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            // The package file name carries the engine version from meta.
            form.Add(zip, "package", "FenriLio-" + meta.EngineVersion + ".zip");
        }
        return form;
    }

    /// <summary>
    /// Only a successful build with an existing zip of at most 200 MiB counts; otherwise no package
    /// is staged or attached.
    /// </summary>
    private static bool PackageFits(PluginBuildMeta meta, string? zipPath)
        => meta.Ok && zipPath != null && File.Exists(zipPath) && new FileInfo(zipPath).Length <= PluginPackageCap;

    /// Sends a package in UploadPart pieces ahead of the build report, going on from what the console already has;
    /// the reference is the package's sha256. Null when the console takes no staged uploads: the report then carries the zip.
    private async Task<string?> StageUpload(string zipPath, CancellationToken ct)
    {
        // The zip's SHA-256 names the upload, so a later attempt with the same file finds the same
        // server state.
        var sha = PluginUpdate.Sha256Of(zipPath);
        var total = new FileInfo(zipPath).Length;
        var path = "v1/desktop/uploads/" + sha + "?total=" + total;
        UploadState state;
        // The first GET reports how much the console already holds; a 404 or 405 means no staged
        // uploads and returns null, and other failures propagate.
        try { state = await Send<UploadState>(Req(HttpMethod.Get, path), ct); }
        catch (ConsoleException e) when (e.Status is 404 or 405) { return null; }
        await using var f = File.OpenRead(zipPath);
        var buf = new byte[UploadPart];
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // Runs until the console reports the upload complete, each round starting from the offset
        // the console last reported.
        while (!state.Complete)
        {
            // A null received count starts the upload at offset 0.
            var at = state.Received ?? 0;
            f.Position = at;
            // Reads up to 32 MiB without throwing at end of file; a 70 MiB zip goes up in parts at
            // 0, 32 and 64 MiB, the last part being 6 MiB.
            var n = await f.ReadAtLeastAsync(buf, buf.Length, false, ct);
            // Zero bytes means the console's offset is at or past the end of the file but it is
            // not complete, and this throws instead of looping forever.
            if (n == 0) throw new ConsoleException(409, L.T("Paket gönderilemedi: sunucu eksik parça bekliyor."));
            // The offset is joined with '&' because path already carries "?total=".
            using var req = Req(HttpMethod.Put, path + "&offset=" + at);
            // Only the first n bytes of the reused buffer are sent.
            req.Content = new ByteArrayContent(buf, 0, n);
            using var res = await http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
                throw new ConsoleException((int)res.StatusCode, $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
            // The reply's state drives the next round.
            state = (await res.Content.ReadFromJsonAsync<UploadState>(cancellationToken: ct))!;
        }
        return sha;
    }

    public async Task<string> UploadPluginBuild(PluginBuildMeta meta, string? logPath, string? zipPath, CancellationToken ct = default)
    {
        // Stages only a package that fits; null from StageUpload or a package that does not fit
        // leaves PluginBuildContent to decide whether to attach the zip.
        string? staged = PackageFits(meta, zipPath) ? await StageUpload(zipPath!, ct) : null;
        // Disposing the request also disposes the form and the zip stream inside it.
        using var req = Req(HttpMethod.Post, "v1/desktop/plugin-builds");
        req.Content = PluginBuildContent(meta, logPath, zipPath, staged);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            string? msg = null;
            try { var e = await res.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); msg = e?.Error; }
            catch (System.Text.Json.JsonException) { }
            throw new ConsoleException((int)res.StatusCode, msg ?? $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
        }
        // Returns the created report's id, or "" when the reply body is null.
        return (await res.Content.ReadFromJsonAsync<PluginBuildCreated>(cancellationToken: ct))?.Id ?? "";
    }

    /// For a console on https port 8443, the same address on the default port if
    /// its health check answers ok there; otherwise null.
    public static async Task<string?> PortlessAddress(string consoleUrl, Func<string, Task<string>>? get = null, CancellationToken ct = default)
    {
        // Anything but an absolute https URL on port 8443 returns null at once.
        if (!Uri.TryCreate(consoleUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 8443)
            return null;
        var candidate = "https://" + uri.Host + uri.AbsolutePath.TrimEnd('/');
        try
        {
            // The fetch function can be injected; the default uses its own 10-second client.
            get ??= async url =>
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                return await http.GetStringAsync(url, ct);
            };
            // The check only looks for the text "ok" in quotes anywhere in the health body.
            return (await get(candidate + "/healthz")).Contains("\"ok\"", StringComparison.Ordinal) ? candidate : null;
        }
        catch (Exception)
        {
            // Any failure, cancellation included, yields null.
            return null;
        }
    }

    /// <summary>
    /// A 404 or 405 returns null; any other failure propagates.
    /// </summary>
    public async Task<PluginInfo?> GetPluginInfo(string version, CancellationToken ct = default)
    {
        try
        {
            return await Send<PluginInfo>(Req(HttpMethod.Get, "v1/desktop/plugin/" + Uri.EscapeDataString(version) + "/info"), ct);
        }
        catch (ConsoleException e) when (e.Status == 404 || e.Status == 405)
        {
            return null;
        }
    }

    /// <summary>
    /// The relative path goes through DownloadToFile's console branch, so the request carries the
    /// token.
    /// </summary>
    public async Task<bool> DownloadPlugin(string version, string file, CancellationToken ct = default)
    {
        try
        {
            await DownloadToFile("v1/desktop/plugin/" + Uri.EscapeDataString(version), file, null, ct);
            return true;
        }
        catch (ConsoleException e) when (e.Status == 404)
        {
            // A 404 deletes whatever is at the target and returns false; errors from the delete
            // are ignored.
            try { File.Delete(file); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Shared send path: a non-success status throws ConsoleException with the server's "error"
    /// text or "status reason"; a success body is deserialized as T.
    /// </summary>
    private async Task<T> Send<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            string? msg = null;
            try { var e = await res.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken: ct); msg = e?.Error; }
            catch (System.Text.Json.JsonException) { }
            throw new ConsoleException((int)res.StatusCode, msg ?? $"{(int)res.StatusCode} {res.ReasonPhrase}".Trim());
        }
        // Deserialized with the JSON names declared on the reply classes.
        return (await res.Content.ReadFromJsonAsync<T>(cancellationToken: ct))!;
    }

    /// <summary>
    /// Starts device login, sending this machine's name.
    /// </summary>
    public async Task<DeviceStart> StartDevice(CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/auth/device");
        req.Content = JsonContent.Create(new { machine = Environment.MachineName });
        return await Send<DeviceStart>(req, ct);
    }

    public async Task<string?> PollDevice(string code, CancellationToken ct = default)
    {
        // The code goes into the path unescaped.
        var poll = await Send<DevicePoll>(Req(HttpMethod.Get, "v1/auth/device/" + code), ct);
        // Returns the token only when the status is exactly "approved"; any other status gives
        // null, leaving the caller to poll again.
        return poll.Status == "approved" ? poll.Token : null;
    }

    /// <summary>
    /// A missing or null "prefs" gives an empty dictionary, never null.
    /// </summary>
    public async Task<Dictionary<string, JsonElement>> GetPrefs(CancellationToken ct = default)
        => (await Send<PrefsBody>(Req(HttpMethod.Get, "v1/me/prefs"), ct)).Prefs ?? new Dictionary<string, JsonElement>();

    /// <summary>
    /// The patch dictionary is sent as-is with PUT; the reply is read only to confirm success.
    /// </summary>
    public async Task SetPrefs(Dictionary<string, object> patch, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Put, "v1/me/prefs");
        req.Content = JsonContent.Create(patch);
        await Send<PrefsBody>(req, ct);
    }

    public Task<Me> GetMe(CancellationToken ct = default)
        => Send<Me>(Req(HttpMethod.Get, "v1/auth/me"), ct);

    public Task<P4Accounts> MyAccounts(CancellationToken ct = default)
        => Send<P4Accounts>(Req(HttpMethod.Get, "v1/me/p4-accounts"), ct);

    /// <summary>
    /// Keeps only projects whose "p4" or "hosted" value came back non-null, and returns their ids.
    /// </summary>
    public async Task<List<string>> ProjectIds(CancellationToken ct = default)
        => (await Send<List<ProjectRef>>(Req(HttpMethod.Get, "v1/projects"), ct))
            .Where(p => p.P4.HasValue || p.Hosted.HasValue)
            .Select(p => p.Id)
            .ToList();

    public Task<Downloads> GetDownloads(CancellationToken ct = default)
        => Send<Downloads>(Req(HttpMethod.Get, "v1/downloads"), ct);

    public Task<Opened> OpenedFiles(string projectId, CancellationToken ct = default)
        => Send<Opened>(Req(HttpMethod.Get, "v1/projects/" + projectId + "/p4/opened"), ct);

    /// <summary>
    /// Sends the project id with Os.MachineTag and returns the workspace name from the reply.
    /// </summary>
    public async Task<string> EnsureWorkspace(string projectId, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Post, "v1/me/p4-workspace");
        req.Content = JsonContent.Create(new { project_id = projectId, machine = Os.MachineTag });
        return (await Send<WorkspaceResult>(req, ct)).Workspace;
    }

    /// <summary>
    /// Uses the same machine tag as EnsureWorkspace.
    /// </summary>
    public async Task SetWorkspaceRoot(string projectId, string root, CancellationToken ct = default)
    {
        var req = Req(HttpMethod.Put, "v1/me/p4-workspace/root");
        req.Content = JsonContent.Create(new { project_id = projectId, root, machine = Os.MachineTag });
        await Send<WorkspaceResult>(req, ct);
    }

    /// <summary>
    /// Reply of GetDesktopVersion; either entry may be null.
    /// </summary>
    public sealed class DesktopManifest
    {
        [JsonPropertyName("app")] public DesktopFile? App { get; set; }
        [JsonPropertyName("p4v")] public DesktopFile? P4V { get; set; }
    }
    public sealed class DesktopFile
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("url")]      public string Url    { get; set; } = "";
        [JsonPropertyName("size")]     public long   Size   { get; set; }
        [JsonPropertyName("sha256")]   public string Sha256 { get; set; } = "";
        // A second download location for the same release.
        [JsonPropertyName("fallback_url")] public string FallbackUrl { get; set; } = "";
    }
    /// <summary>
    /// Serialized into the "meta" part of the build report; Ok also gates whether a package is
    /// sent.
    /// </summary>
    public sealed class PluginBuildMeta
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("duration_s")] public double DurationS { get; set; }
        [JsonPropertyName("exit_code")] public int ExitCode { get; set; }
        [JsonPropertyName("timed_out")] public bool TimedOut { get; set; }
        [JsonPropertyName("engine_version")] public string EngineVersion { get; set; } = "";
        [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
        [JsonPropertyName("user")] public string User { get; set; } = "";
    }
    public sealed class PluginBuildCreated
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
    }
    /// <summary>
    /// Received may be null, which StageUpload treats as 0.
    /// </summary>
    public sealed class UploadState
    {
        [JsonPropertyName("received")] public long? Received { get; set; }
        [JsonPropertyName("total")] public long Total { get; set; }
        [JsonPropertyName("complete")] public bool Complete { get; set; }
    }
    public sealed class PluginInfo
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("version_name")] public string VersionName { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("build")] public string Build { get; set; } = "";
    }
    /// The build log sent with a plugin build report is cut to its last 20 MiB;
    /// a package above 200 MiB is not sent.
    public const long PluginLogCap = 20L * 1024 * 1024;
    public const long PluginPackageCap = 200L * 1024 * 1024;
    /// <summary>
    /// Each staged upload part is at most 32 MiB (33,554,432 bytes); StageUpload allocates one
    /// buffer of this size.
    /// </summary>
    internal const int UploadPart = 32 * 1024 * 1024;

    /// <summary>
    /// Reply of StartDevice; Code is what PollDevice later sends.
    /// </summary>
    public sealed class DeviceStart
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    }
    public sealed class DevicePoll
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("token")] public string? Token { get; set; }
    }

    public sealed class PrefsBody
    {
        /// <summary>
        /// Values stay raw JsonElements because the preference types vary.
        /// </summary>
        [JsonPropertyName("prefs")] public Dictionary<string, System.Text.Json.JsonElement>? Prefs { get; set; }
    }

    public sealed class ProjectRef
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        /// <summary>
        /// Kept as raw JSON because ProjectIds checks only whether these values are non-null.
        /// </summary>
        [JsonPropertyName("p4")] public System.Text.Json.JsonElement? P4 { get; set; }
        [JsonPropertyName("hosted")] public System.Text.Json.JsonElement? Hosted { get; set; }
    }
    /// <summary>
    /// Read on error replies to supply ConsoleException's message.
    /// </summary>
    public sealed class ErrorBody
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
    /// <summary>
    /// Reply of EnsureWorkspace and SetWorkspaceRoot.
    /// </summary>
    public sealed class WorkspaceResult
    {
        [JsonPropertyName("workspace")] public string Workspace { get; set; } = "";
        [JsonPropertyName("local_root")] public string? LocalRoot { get; set; }
    }
    public sealed class Me
    {
        [JsonPropertyName("user")] public User User { get; set; } = new();
        [JsonPropertyName("operator")] public bool Operator { get; set; }
    }
    public sealed class User
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
    }
    /// A billing notice on an account's organisation.
    public sealed class BillingNotice
    {
        [JsonPropertyName("org")] public string Org { get; set; } = "";
        [JsonPropertyName("state")] public string State { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("period_end")] public DateTimeOffset PeriodEnd { get; set; }
        [JsonPropertyName("owner")] public bool Owner { get; set; }
    }
    public sealed class P4Accounts
    {
        [JsonPropertyName("accounts")] public List<P4Account> Accounts { get; set; } = new();
    }
    /// <summary>
    /// Billing is null when no notice comes back for the account.
    /// </summary>
    public sealed class P4Account
    {
        [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
        [JsonPropertyName("project")] public string Project { get; set; } = "";
        [JsonPropertyName("p4port")] public string P4Port { get; set; } = "";
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("org_id")] public string OrgId { get; set; } = "";
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    [JsonPropertyName("ca_signed")] public bool CaSigned { get; set; }
        [JsonPropertyName("workspaces")] public List<P4Workspace> Workspaces { get; set; } = new();
        [JsonPropertyName("exists")] public bool Exists { get; set; }
        [JsonPropertyName("running")] public bool Running { get; set; }
        [JsonPropertyName("billing")] public BillingNotice? Billing { get; set; }
    }
    public sealed class P4Workspace
    {
        [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
        [JsonPropertyName("project")] public string Project { get; set; } = "";
        [JsonPropertyName("depot")] public string Depot { get; set; } = "";
        [JsonPropertyName("workspace")] public string Workspace { get; set; } = "";
        [JsonPropertyName("local_root")] public string LocalRoot { get; set; } = "";
        /// <summary>
        /// Mapped from "workspace_exists", not "exists".
        /// </summary>
        [JsonPropertyName("workspace_exists")] public bool Exists { get; set; }
    }
    public sealed class Downloads
    {
        [JsonPropertyName("tools")] public List<DownloadTool> Tools { get; set; } = new();
    }
    public sealed class DownloadTool
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        /// <summary>
        /// Keyed by the OS names the server uses.
        /// </summary>
        [JsonPropertyName("os")] public Dictionary<string, DownloadLink> Os { get; set; } = new();
    }
    public sealed class DownloadLink
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }
    public sealed class Opened
    {
        [JsonPropertyName("files")] public List<OpenedFile> Files { get; set; } = new();
        /// <summary>
        /// An integer count here, unlike the per-file bool on OpenedFile.
        /// </summary>
        [JsonPropertyName("exclusive")] public int Exclusive { get; set; }
    }
    public sealed class OpenedFile
    {
        [JsonPropertyName("depot_file")] public string DepotFile { get; set; } = "";
        [JsonPropertyName("action")] public string Action { get; set; } = "";
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("client")] public string Client { get; set; } = "";
        [JsonPropertyName("exclusive")] public bool Exclusive { get; set; }
    }
}
