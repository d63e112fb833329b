/*
 * Runs a small HTTP/1.x server on a random loopback port so an Unreal Editor plugin can call into
 * the desktop app. Each start creates a fresh random token and writes the port, token and process
 * id to a discovery JSON file that only the current user may access. AcceptLoop hands each
 * connection to Serve. Serve reads one request with Read, has Route check the Origin, Host and
 * token headers and dispatch to the matching IHost method, then sends a JSON reply with Write and
 * closes the connection. Dispose cancels the shared stop token, stops the listener and deletes the
 * discovery file only if it still names this process.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace PVersion.Desktop.Services;

/// <summary>
/// Unreal Editor ← PVersion arayüzü. Ayrı localhost portu + her açılışta rastgele token.
/// Yeni endpoint ekleyeceksen Route ve IHost'u birlikte güncelle.
/// </summary>
public sealed class Bridge : IDisposable
{
    public const string TokenHeader = "X-PVersion-Token";
    public const string FileName = "bridge.json";
    /// <summary>
    /// Read returns null, and so a 400 reply, when no blank line arrives within MaxHeader bytes or
    /// when Content-Length is above MaxBody.
    /// </summary>
    const int MaxHeader = 16 * 1024, MaxBody = 256 * 1024;

    /// <summary>
    /// Snake-case naming maps IncompleteOk to "incomplete_ok" in both directions. Case-insensitive
    /// reading also accepts other casings. JsonIgnoreCondition.Never writes null properties as
    /// explicit nulls rather than dropping them.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    internal static Reply NeedProject() =>
        Reply.Error(400, "project_required", "?project=<path to the .uproject or to a file of the project>");
    internal static Reply NeedFile() =>
        Reply.Error(400, "file_required", "file: <absolute path of the file>");

    /// <summary>
    /// '+' becomes a space before percent-decoding, as in form encoding, so "a+b%2B" yields "a b+".
    /// Decoding first would turn %2B into '+' and then wrongly into a space.
    /// </summary>
    internal static string Unescape(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));

    /// <summary>
    /// Route calls these only after the Host and token checks pass. Every method except Ping is
    /// called only with a non-empty project, and argument checks for each route happen before the
    /// call.
    /// </summary>
    public interface IHost
    {
        Task<Reply> Ping();
        Task<Reply> Status(string uproject);
        Task<Reply> Pull(string uproject);
        Task<Reply> Send(string uproject, SendRequest request);
        Task<Reply> Focus(string uproject, string tab);
        Task<Reply> PullPreview(string uproject);
        Task<Reply> History(string uproject, string file);
        Task<Reply> Restore(string uproject, RestoreRequest request);
        Task<Reply> Team(string uproject);
        Task<Reply> Changes(string uproject, bool fresh);
        Task<Reply> FileInfo(string project, string file);
        Task<Reply> Mark(string project, MarkRequest request);
        Task<Reply> Review(string project, string file);
    }

    /// <summary>
    /// Code becomes the HTTP status line. Write serializes Body with its runtime type, so anonymous
    /// objects and records keep all their properties.
    /// </summary>
    public sealed record Reply(int Code, object Body)
    {
        public static Reply Ok(object body) => new(200, body);
        public static Reply Error(int code, string error, string message = "") =>
            new(code, new ErrorBody(error, message));
    }

    public sealed record ErrorBody(string Error, string Message);

    public sealed class SendRequest
    {
        public string? Description { get; set; }
        public List<string>? Files { get; set; }
        public bool IncompleteOk { get; set; }
    }

    public sealed class RestoreRequest
    {
        public string? File { get; set; }
        /// <summary>
        /// Route rejects zero or negative values, so a body that omits "rev" and leaves the default
        /// 0 gets a 400 reply.
        /// </summary>
        public int Rev { get; set; }
    }

    public sealed class MarkRequest
    {
        public string? File { get; set; }
        /// <summary>draft | review | approved | changes | "" (kaldır)</summary>
        public string? Status { get; set; }
    }

    /// <summary>
    /// Read lowercases header names, uppercases Method and unescapes query keys and values, but
    /// leaves Path undecoded.
    /// </summary>
    sealed record Request(
        string Method, string Path,
        Dictionary<string, string> Query, Dictionary<string, string> Headers,
        byte[] Body);

    readonly IHost _host;
    readonly TcpListener _listener;
    readonly byte[] _token;
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds the last time a successful poll for each "METHOD /path" was logged. Serve tasks run
    /// concurrently, so Log reads and writes it only under a lock on this dictionary.
    /// </summary>
    readonly Dictionary<string, DateTime> _lastPollLog = new();

    public int Port { get; }
    public string Token { get; }
    public string DiscoveryFile { get; }

    /// <summary>
    /// The listener must start before Port is read, because binding to port 0 makes the OS choose
    /// it. The discovery file needs that port, and the accept loop starts last and is not awaited.
    /// The 32 random bytes give 64 lowercase hex characters, and their ASCII bytes are kept for the
    /// constant-time comparison in Route.
    /// </summary>
    Bridge(IHost host, string dir)
    {
        _host = host;
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _token = Encoding.ASCII.GetBytes(Token);
        _listener = new TcpListener(IPAddress.Loopback, 0);
        // Exclusive use stops another socket from binding the same address and port while this
        // listener holds it.
        _listener.Server.ExclusiveAddressUse = true;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        DiscoveryFile = Path.Combine(dir, FileName);
        WriteDiscovery();
        _ = AcceptLoop();
    }

    /// <summary>
    /// The directory defaults to AppSettings.Dir and is created first, so WriteDiscovery always has
    /// a folder to write into.
    /// </summary>
    public static Bridge Start(IHost host, string? dir = null)
    {
        var actual = dir ?? AppSettings.Dir;
        Directory.CreateDirectory(actual);
        var instance = new Bridge(host, actual);
        AppLog.Write($"Unreal köprüsü açıldı: 127.0.0.1:{instance.Port}");
        return instance;
    }

    void WriteDiscovery()
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            port = Port,
            token = Token,
            pid = Environment.ProcessId,
            app_version = Updater.CurrentText,
        });
        // The bytes go to a temp file named per process and are then moved over the target.
        // Readers never see a half-written file, and two instances never share one temp file.
        // overwrite: true replaces a file left by an earlier instance.
        var tmp = DiscoveryFile + "." + Environment.ProcessId + ".tmp";
        // Dosya token içerdiği için yalnızca mevcut kullanıcı okuyup yazabilir.
        if (!OperatingSystem.IsWindows())
        {
            // UnixCreateMode gives the new file owner read/write permissions only (0600) when it
            // is created.
            using (var fs = new FileStream(tmp, new FileStreamOptions
            {
                Mode = FileMode.Create, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
                fs.Write(bytes);
            File.Move(tmp, DiscoveryFile, overwrite: true);
            return;
        }
        // The ACL makes the current user the owner and disables inheritance, so permissions from
        // the parent folder do not apply. Its single rule gives that user full control.
        var sec = new FileSecurity();
        var user = WindowsIdentity.GetCurrent().User!;
        sec.SetOwner(user);
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(
            user, FileSystemRights.FullControl, AccessControlType.Allow));
        // Passing the FileSecurity to Create applies the ACL when the file is created, not
        // afterwards.
        using (var fs = new FileInfo(tmp).Create(FileMode.Create, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, sec))
            fs.Write(bytes);
        File.Move(tmp, DiscoveryFile, overwrite: true);
    }

    /// <summary>
    /// A second Dispose returns at once because the stop token is already cancelled. Errors from
    /// stopping the listener are ignored so the discovery cleanup still runs.
    /// </summary>
    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
        // Discovery dosyasını yalnızca bu proses yazdıysa (PID'e göre) sil.
        try
        {
            if (File.Exists(DiscoveryFile))
            {
                using var d = JsonDocument.Parse(File.ReadAllText(DiscoveryFile));
                // Another instance may have overwritten the file since it was written. Checking
                // the pid keeps this process from deleting that instance's port and token.
                if (d.RootElement.TryGetProperty("pid", out var p) && p.GetInt32() == Environment.ProcessId)
                    File.Delete(DiscoveryFile);
            }
        }
        catch (Exception e) { AppLog.Write("bridge.json silinemedi: " + e.Message); }
    }

    /// <summary>
    /// Cancellation ends the loop silently. Any other accept error is logged and retried after 200
    /// ms so a lasting failure does not spin. Each client is served on the thread pool without
    /// awaiting, so a slow request does not hold up new connections.
    /// </summary>
    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch when (_stop.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                AppLog.Write("Unreal köprüsü: bağlantı alınamadı: " + e.Message);
                await Task.Delay(200);
                continue;
            }
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>
    /// Each connection carries exactly one request and is disposed on every exit path. Connections
    /// whose peer is not a loopback address are closed without a reply.
    /// </summary>
    async Task Serve(TcpClient conn)
    {
        using (conn)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var what = "?";
            try
            {
                conn.NoDelay = true;
                var s = conn.GetStream();
                if (conn.Client.RemoteEndPoint is not IPEndPoint ep
                    || !IPAddress.IsLoopback(ep.Address))
                    return;
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // This timeout covers only reading the request. Route and Write are not bound by
                // it.
                readCts.CancelAfter(TimeSpan.FromSeconds(15)); // Editor donarsa thread havuzunu açıkta tutma
                var r = await Read(s, readCts.Token);
                // Malformed or incomplete requests get 400 and are not passed to Log.
                if (r == null)
                {
                    await Write(s, Reply.Error(400, "bad_request"));
                    return;
                }
                what = r.Method + " " + r.Path;
                var reply = await Route(r);
                Log(what, reply.Code, watch.ElapsedMilliseconds);
                await Write(s, reply);
            }
            catch (Exception e)
            {
                // When an exception occurs, no reply is written. The log shows the request line if
                // it was parsed, otherwise "?".
                AppLog.Write("Unreal köprüsü: " + what + " takıldı: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Example for GET /status: a 200 at 12:00 is logged, one at 12:05 is dropped, and one at 12:11
    /// is logged. A non-200 removes the entry, so the next success is logged at once. Before any
    /// entry exists, GetValueOrDefault gives DateTime.MinValue, so the first success is always
    /// logged.
    /// </summary>
    void Log(string what, int code, long ms)
    {
        // Sık yoklanan endpointler log'u doldurmasın: başarılı yoklama 10 dakikada bir
        // loglanır, hatalar hemen düşer.
        if (what is "GET /status" or "GET /team" or "GET /changes" or "GET /file")
            lock (_lastPollLog)
            {
                if (code == 200)
                {
                    if (DateTime.UtcNow - _lastPollLog.GetValueOrDefault(what) < TimeSpan.FromMinutes(10)) return;
                    _lastPollLog[what] = DateTime.UtcNow;
                }
                else _lastPollLog.Remove(what);
            }
        AppLog.Write($"Unreal köprüsü: {what} → {code} ({ms} ms)");
    }

    async Task<Reply> Route(Request req)
    {
        // Any Origin header, whatever its value, gets a 403 before the Host and token checks run.
        if (req.Headers.ContainsKey("origin"))
            return Reply.Error(403, "forbidden");
        var host = req.Headers.GetValueOrDefault("host", "");
        // The Host header must match exactly, including the port, so any other name or port for
        // this listener is refused.
        if (host != $"127.0.0.1:{Port}" && host != $"localhost:{Port}")
            return Reply.Error(403, "forbidden");
        // The lookup key is lowercased because Read stores header names in lowercase. The length
        // check runs before FixedTimeEquals, and a missing header becomes an empty array that
        // fails it.
        var sent = Encoding.ASCII.GetBytes(req.Headers.GetValueOrDefault(TokenHeader.ToLowerInvariant(), ""));
        if (sent.Length != _token.Length
            || !CryptographicOperations.FixedTimeEquals(sent, _token))
            return Reply.Error(401, "unauthorized");

        // A missing ?project gives an empty string. Every route except /ping then answers with
        // NeedProject.
        var project = req.Query.GetValueOrDefault("project", "");
        switch (req.Method, req.Path)
        {
            case ("GET", "/ping"):
                return await _host.Ping();
            case ("GET", "/status"):
                return project.Length == 0 ? NeedProject() : await _host.Status(project);
            case ("GET", "/history"):
            {
                if (project.Length == 0) return NeedProject();
                var file = req.Query.GetValueOrDefault("file", "");
                if (file.Length == 0)
                    return Reply.Error(400, "file_required",
                        "?file=<absolute path of the file>");
                return await _host.History(project, file);
            }
            case ("POST", "/pull"):
            {
                if (project.Length == 0) return NeedProject();
                // Only "1" or "true" selects the preview, so "?preview=yes" runs a full pull.
                var preview = req.Query.GetValueOrDefault("preview");
                if (preview is "1" or "true") return await _host.PullPreview(project);
                return await _host.Pull(project);
            }
            case ("POST", "/restore"):
            {
                if (project.Length == 0) return NeedProject();
                RestoreRequest? request;
                // An empty body leaves request null, which gets the bad_request hint instead of
                // bad_json.
                try { request = req.Body.Length == 0 ? null : JsonSerializer.Deserialize<RestoreRequest>(req.Body, Json); }
                catch (JsonException) { return Reply.Error(400, "bad_json"); }
                if (request is null || string.IsNullOrWhiteSpace(request.File) || request.Rev <= 0)
                    return Reply.Error(400, "bad_request",
                        "{\"file\": \"<path>\", \"rev\": <number>}");
                return await _host.Restore(project, request);
            }
            case ("GET", "/team"):
                return project.Length == 0 ? NeedProject() : await _host.Team(project);
            case ("GET", "/changes"):
            {
                if (project.Length == 0) return NeedProject();
                var fresh = req.Query.GetValueOrDefault("fresh");
                return await _host.Changes(project, fresh is "1" or "true");
            }
            case ("POST", "/send"):
            {
                if (project.Length == 0) return NeedProject();
                SendRequest? request;
                try
                {
                    // An empty body or the JSON literal null falls back to a default SendRequest,
                    // so /send works without a body.
                    request = req.Body.Length == 0 ? new SendRequest() : JsonSerializer.Deserialize<SendRequest>(req.Body, Json);
                }
                catch (JsonException) { return Reply.Error(400, "bad_json"); }
                return await _host.Send(project, request ?? new SendRequest());
            }
            case ("POST", "/focus"):
            {
                if (project.Length == 0) return NeedProject();
                // The query value wins, and the body is parsed only when ?tab is absent. A
                // non-object body or a non-string "tab" leaves tab null without an error.
                var tab = req.Query.GetValueOrDefault("tab");
                // ?tab yoksa gövdeden al
                if (tab is null && req.Body.Length > 0)
                    try
                    {
                        using var d = JsonDocument.Parse(req.Body);
                        if (d.RootElement is { ValueKind: JsonValueKind.Object }
                            && d.RootElement.TryGetProperty("tab", out var t) && t.ValueKind == JsonValueKind.String)
                            tab = t.GetString();
                    }
                    catch (JsonException) { return Reply.Error(400, "bad_json"); }
                // Null is allowed and reaches Focus as null. "?tab" with no value gives "", which
                // fails this check and gets bad_tab.
                if (tab is not (null or "changes" or "names" or "server" or "team"))
                    return Reply.Error(400, "bad_tab", "tab: changes | names | server | team");
                return await _host.Focus(project, tab);
            }
            case ("POST", "/review"):
            {
                if (project.Length == 0) return NeedProject();
                var file = req.Query.GetValueOrDefault("file", "");
                // Unlike /focus, an empty ?file= value also falls through to the body, because the
                // check is on length and not on absence.
                if (file.Length == 0 && req.Body.Length > 0)
                    try
                    {
                        using var d = JsonDocument.Parse(req.Body);
                        if (d.RootElement is { ValueKind: JsonValueKind.Object }
                            && d.RootElement.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.String)
                            file = f.GetString() ?? "";
                    }
                    catch (JsonException) { return Reply.Error(400, "bad_json"); }
                if (file.Length == 0) return NeedFile();
                return await _host.Review(project, file);
            }
            case ("POST", "/mark"):
            {
                if (project.Length == 0) return NeedProject();
                MarkRequest? request;
                try { request = req.Body.Length == 0 ? null : JsonSerializer.Deserialize<MarkRequest>(req.Body, Json); }
                catch (JsonException) { return Reply.Error(400, "bad_json"); }
                if (request is null || string.IsNullOrWhiteSpace(request.File))
                    return NeedFile();
                // Both null and "" pass this check and reach Mark unchanged.
                if (request.Status is not (null or "" or "draft" or "review" or "approved" or "changes"))
                    return Reply.Error(400, "bad_status", "status: draft | review | approved | changes | \"\"");
                return await _host.Mark(project, request);
            }
            case ("GET", "/file"):
            {
                if (project.Length == 0) return NeedProject();
                var file = req.Query.GetValueOrDefault("file", "");
                if (file.Length == 0) return NeedFile();
                return await _host.FileInfo(project, file);
            }
            default:
                // A known path with the wrong method gets 405, and anything else gets 404. This
                // path list must stay in step with the cases above.
                return req.Path is "/ping" or "/pull" or "/send" or "/team" or "/file"
                           or "/status" or "/focus" or "/history" or "/restore" or "/changes" or "/mark" or "/review"
                    ? Reply.Error(405, "method_not_allowed") : Reply.Error(404, "not_found");
        }
    }

    /// <summary>
    /// Reads until CRLFCRLF appears within the header buffer, then parses the request line,
    /// headers, query and a Content-Length body. It returns null on early end of stream, a full
    /// buffer, a malformed request line, any Transfer-Encoding or an invalid length. Cancellation
    /// is raised as an exception.
    /// </summary>
    static async Task<Request?> Read(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[MaxHeader];
        var n = 0;
        int headerEnd;
        while ((headerEnd = IndexOfHeaderEnd(buf, n)) < 0)
        {
            if (n == buf.Length) return null;
            var read = await s.ReadAsync(buf.AsMemory(n), ct);
            if (read == 0) return null;
            n += read;
        }
        // headerEnd is the index of the blank-line CRLFCRLF, so the header text excludes it and
        // the body starts four bytes later.
        var lines = Encoding.ASCII.GetString(buf, 0, headerEnd).Split("\r\n");
        var first = lines[0].Split(' ');
        // The request line must have exactly three parts, for example "GET /ping HTTP/1.1". Extra
        // spaces make more parts and are rejected.
        if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var i = line.IndexOf(':');
            // When a header repeats, the last value wins. Lines with no colon, or starting with a
            // colon, are skipped.
            if (i > 0) headers[line[..i].Trim().ToLowerInvariant()] = line[(i + 1)..].Trim();
        }
        // Only Content-Length bodies are supported, so any non-empty Transfer-Encoding rejects the
        // request.
        if (headers.TryGetValue("transfer-encoding", out var te) && te.Length > 0)
            return null;
        var length = 0;
        if (headers.TryGetValue("content-length", out var cl))
        {
            if (!int.TryParse(cl, out length) || length < 0 || length > MaxBody) return null;
        }
        var body = new byte[length];
        // Example: n=120, headerEnd=96, length=50 gives have=min(20,50)=20, and the loop reads the
        // other 30 bytes. Bytes beyond length that were already read are ignored.
        var have = Math.Min(n - (headerEnd + 4), length);
        Array.Copy(buf, headerEnd + 4, body, 0, have);
        // 100 Continue is sent only if body bytes are still missing, so clients that wait for it
        // do not stall.
        if (have < length && headers.TryGetValue("expect", out var expect)
            && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), ct);
        while (have < length)
        {
            var read = await s.ReadAsync(body.AsMemory(have), ct);
            if (read == 0) return null;
            have += read;
        }
        var target = first[1];
        var q = target.IndexOf('?');
        var path = q < 0 ? target : target[..q];
        // When a query key repeats, the last one wins. A pair without '=' maps to an empty string,
        // and empty pairs from "&&" are skipped.
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (q >= 0)
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                if (i < 0) query[Unescape(pair)] = "";
                else query[Unescape(pair[..i])] = Unescape(pair[(i + 1)..]);
            }
        // The method is uppercased so that "get" matches the uppercase cases in Route.
        return new Request(first[0].ToUpperInvariant(), path, query, headers, body);
    }

    /// <summary>
    /// Scans from the start of the first n bytes on every call. It returns the index of the CR that
    /// begins the blank line, or -1 if there is none yet.
    /// </summary>
    static int IndexOfHeaderEnd(byte[] b, int n)
    {
        for (var i = 0; i + 3 < n; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n')
                return i;
        return -1;
    }

    static async Task Write(NetworkStream s, Reply reply)
    {
        // The runtime type is passed so the body is serialized by its actual type rather than as
        // object.
        var body = JsonSerializer.SerializeToUtf8Bytes(reply.Body, reply.Body.GetType(), Json);
        var status = reply.Code switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            409 => "Conflict",
            503 => "Service Unavailable",
            _ => "Error",
        };
        // Content-Length comes from the serialized bytes. Connection: close matches the
        // one-request-per-connection model, and any status code not in the switch gets the reason
        // "Error".
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {reply.Code} {status}\r\n" +
            "Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\n" +
            "Connection: close\r\n\r\n");
        await s.WriteAsync(head);
        await s.WriteAsync(body);
        await s.FlushAsync();
    }
}
