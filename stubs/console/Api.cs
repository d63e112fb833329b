// Stand-in for the product's web console (the maker's server, which can't be had), the REST API that
// PVersion Desktop's ConsoleClient talks to at AppSettings.ConsoleUrl. It listens on 127.0.0.1 only (port
// from --urls), starts from a seed file (--seed) and keeps what clients change in memory. Sign-in approves
// the device code for the seed's user; AI tags/search and the assistant are off unless the seed turns them
// on for an org (then answered from the seed's records and the request); billing answers unpaid
// unless the seed says otherwise; p4 work is done by running the p4 stand-in (--p4 or the seed's p4_exe).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;

namespace ConsoleStub;

public static class Stub
{
    public static readonly string OsKey = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";
    private static readonly TimeSpan OnlineFor = TimeSpan.FromMinutes(10);

    static IResult Err(int code, string message) => Results.Json(new { error = message }, statusCode: code);
    static IResult Ok(object body) => Results.Json(body);
    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static User Me(HttpContext c) => (User)c.Items["user"]!;
    static Project Proj(HttpContext c) => (Project)c.Items["project"]!;
    static bool Under(string path, string? prefix) => path.StartsWith(prefix ?? "", StringComparison.OrdinalIgnoreCase);

    public static WebApplication Build(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        var port = Regex.Match(b.Configuration["urls"] ?? "", @":(\d+)/?$").Groups[1].Value;
        b.WebHost.UseUrls($"http://127.0.0.1:{(port.Length > 0 ? port : "5080")}");
        b.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        b.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 512L << 20);
        b.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = State.Json.PropertyNamingPolicy;
            o.SerializerOptions.DefaultIgnoreCondition = State.Json.DefaultIgnoreCondition;
        });
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        var st = new State(b.Configuration["seed"] ?? throw new ArgumentException("--seed <file> is required"), b.Configuration["p4"]);

        var app = b.Build();
        app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(st.Temp, true); } catch (IOException) { } });
        app.UseExceptionHandler(x => x.Run(c => c.Response.WriteAsJsonAsync(new { error = c.Features.Get<IExceptionHandlerFeature>()?.Error.Message })));
        app.UseStatusCodePages(s => s.HttpContext.Response.WriteAsJsonAsync(
            new { error = $"{s.HttpContext.Response.StatusCode} {ReasonPhrases.GetReasonPhrase(s.HttpContext.Response.StatusCode)}" }));

        var open = app.MapGroup("/v1");
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext.Request.Headers.Authorization.ToString();
            User? u;
            lock (st) u = st.UserOf(h.StartsWith("Bearer ") ? h[7..] : null);
            if (u == null) return Err(401, "not signed in");
            ctx.HttpContext.Items["user"] = u;
            return await next(ctx);
        });
        var pj = v1.MapGroup("/projects/{id}").AddEndpointFilter(async (ctx, next) =>
        {
            Project? p;
            lock (st) p = st.ProjectOf(Me(ctx.HttpContext), ctx.HttpContext.Request.RouteValues["id"] as string ?? "");
            if (p == null) return Err(404, "no such project");
            ctx.HttpContext.Items["project"] = p;
            return await next(ctx);
        });
        P4? P4Of(HttpContext c, Project? p = null) => st.P4Exe is { } exe ? new P4(exe, p ?? Proj(c), Me(c)) : null;
        var noP4 = Err(503, "the p4 server is not reachable");

        // ---- sign-in (device code, approved at once for the seed's user) ----
        app.MapGet("/device", (string? code) => Results.Text($"Device {code}: this console stand-in approves sign-ins by itself.\n"));
        open.MapPost("/auth/device", (HttpContext c) =>
        {
            var d = new Device(Hex(16), Hex(4).ToUpperInvariant(), DateTimeOffset.UtcNow.AddMinutes(10));
            lock (st) st.Devices[d.Code] = d;
            return Ok(new { code = d.Code, user_code = d.UserCode, url = $"{Base(c)}/device?code={d.UserCode}", expires_in = 600 });
        });
        open.MapGet("/auth/device/{code}", (string code) =>
        {
            lock (st)
            {
                if (!st.Devices.TryGetValue(code, out var d)) return Err(404, "unknown device code");
                if (d.Used || d.Expires < DateTimeOffset.UtcNow) return Ok(new { status = d.Used ? "used" : "expired" });
                d.Used = true;
                var token = Hex(32);
                st.Tokens[token] = st.SignInUser().Id;
                return Ok(new { status = "approved", token });
            }
        });
        v1.MapGet("/auth/me", (HttpContext c) => Ok(new { user = new { Me(c).Id, Me(c).Email, Me(c).Name }, @operator = Me(c).Operator }));
        v1.MapPost("/auth/logout", (HttpContext c) =>
        {
            lock (st)
            {
                st.Tokens.Remove(c.Request.Headers.Authorization.ToString()[7..]);
                foreach (var k in st.Online.Keys.Where(k => k.User == Me(c).Id).ToList()) st.Online.Remove(k);
            }
            return Ok(new { status = "ok" });
        });
        v1.MapGet("/me/prefs", (HttpContext c) => { lock (st) return Ok(new { prefs = st.Prefs.GetValueOrDefault(Me(c).Id) ?? new() }); });
        v1.MapPut("/me/prefs", (HttpContext c, Dictionary<string, JsonElement> patch) =>
        {
            lock (st)
            {
                var mine = st.Prefs.TryGetValue(Me(c).Id, out var m) ? m : st.Prefs[Me(c).Id] = new();
                foreach (var (k, v) in patch)
                    if (v.ValueKind == JsonValueKind.Null) mine.Remove(k); else mine[k] = v.Clone();
                return Ok(new { prefs = mine });
            }
        });

        // ---- projects, accounts, workspaces ----
        v1.MapGet("/projects", (HttpContext c) =>
        {
            lock (st)
                return Ok(st.MyProjects(Me(c)).Select(x => new
                {
                    id = x.P.Id, name = x.P.Name, org_id = x.P.Org,
                    p4 = x.P.P4Port.Length > 0 ? new { port = x.P.P4Port, depot = x.P.Depot } : null,
                    hosted = x.P.Hosted ? (bool?)true : null,
                }).ToList());
        });
        v1.MapGet("/me/p4-accounts", async (HttpContext c) =>
        {
            var u = Me(c);
            List<(Account A, Project P, string Root, Org? Org)> mine;
            lock (st) mine = st.MyProjects(u).Select(x => (x.A, x.P, st.RootOf(x.A, x.P, ""), st.Seed.Orgs.FirstOrDefault(o => o.Id == x.P.Org))).ToList();
            var accounts = new List<object>();
            foreach (var (a, p, root, org) in mine)
            {
                var p4 = P4Of(c, p);
                var ws = State.WorkspaceName(a, u, p, "");
                var bill = org?.Billing;
                var (running, exists) = p4 != null ? await p4.Reach() : (false, false);
                accounts.Add(new
                {
                    project_id = p.Id, project = p.Name, p4port = p.P4Port, user = u.P4User, org_id = p.Org,
                    fingerprint = p.Fingerprint, ca_signed = p.CaSigned,
                    workspaces = new[] { new { project_id = p.Id, project = p.Name, depot = p.Depot, workspace = ws, local_root = root,
                        workspace_exists = p4 != null && await p4.Spec(ws) != null } },
                    exists, running,
                    billing = org == null || bill!.State == "active" ? null : new
                    {
                        org = org.Name, state = bill.State, url = bill.Url ?? $"{Base(c)}/orgs/{org.Id}/billing",
                        period_end = bill.PeriodEnd ?? DateTimeOffset.UtcNow.Date, owner = org.Owner == u.Id,
                    },
                });
            }
            return Ok(new { accounts });
        });
        async Task<IResult> Workspace(HttpContext c, WorkspaceIn w, bool setRoot)
        {
            var u = Me(c);
            Project? p; Account? a; string root;
            lock (st)
            {
                if ((p = st.ProjectOf(u, w.ProjectId ?? "")) == null) return Err(404, "no such project");
                a = st.AccountOf(u, p.Id)!;
                if (setRoot)
                {
                    if (string.IsNullOrWhiteSpace(w.Root)) return Err(400, "root is required");
                    st.Roots[(u.Id, p.Id, w.Machine ?? "")] = w.Root;
                }
                root = st.RootOf(a, p, w.Machine ?? "");
            }
            var name = State.WorkspaceName(a, u, p, w.Machine ?? "");
            if (P4Of(c, p) is not { } p4) return setRoot ? Ok(new { workspace = name, local_root = root }) : noP4;
            // POST creates a missing workspace; PUT moves an existing one's root.
            if (await p4.Spec(name) != null == setRoot && await p4.SaveClient(name, root) is { } bad) return Err(502, bad);
            return Ok(new { workspace = name, local_root = root });
        }
        v1.MapPost("/me/p4-workspace", (HttpContext c, WorkspaceIn w) => Workspace(c, w, false));
        v1.MapPut("/me/p4-workspace/root", (HttpContext c, WorkspaceIn w) => Workspace(c, w, true));

        // ---- downloads: the p4 stand-in as p4cli, P4V, the desktop app ----
        open.MapGet("/downloads", (HttpContext c) =>
        {
            var tools = new List<object>();
            if (st.P4Exe != null)
                tools.Add(new { id = "p4cli", os = new Dictionary<string, object> { [OsKey] = new { url = $"{Base(c)}/v1/downloads/p4cli/{OsKey}/p4" } } });
            if (st.P4v.Count > 0)
                tools.Add(new { id = "p4v", os = st.P4v.ToDictionary(x => x.Key, x => (object)new { version = st.Seed.P4v!.Version, url = FileUrl(c, "p4v", x.Key, x.Value) }) });
            return Ok(new { tools });
        });
        open.MapGet("/downloads/p4cli/{os}/p4", (string os) =>
        {
            if (st.P4Exe == null || os != OsKey) return Err(404, "no p4 for " + os);
            // A framework-dependent build can't run away from its folder: hand out a launcher for it instead.
            return File.Exists(Path.ChangeExtension(st.P4Exe, ".dll")) && !OperatingSystem.IsWindows()
                ? Results.Text($"#!/bin/sh\nexec '{st.P4Exe.Replace("'", "'\\''")}' \"$@\"\n", "application/octet-stream")
                : Results.File(st.P4Exe, "application/octet-stream");
        });
        static string FileUrl(HttpContext c, string what, string os, Published f) => $"{Base(c)}/v1/desktop/files/{what}/{os}/{Path.GetFileName(f.Path)}";
        open.MapGet("/desktop/version", (HttpContext c, string? os) =>
        {
            if (string.IsNullOrEmpty(os)) return Err(400, "os is required");
            object? Entry(string what, Release? r, Dictionary<string, Published> files) => r != null && files.TryGetValue(os, out var f)
                ? new { version = r.Version, url = FileUrl(c, what, os, f), size = f.Size, sha256 = f.Sha256, fallback_url = r.FallbackUrl ?? "" } : null;
            return Ok(new { app = Entry("app", st.Seed.Desktop, st.App), p4v = Entry("p4v", st.Seed.P4v, st.P4v) });
        });
        open.MapGet("/desktop/files/{what}/{os}/{name}", (string what, string os, string name) =>
            (what == "app" ? st.App : what == "p4v" ? st.P4v : null) is { } set && set.TryGetValue(os, out var f) && Path.GetFileName(f.Path) == name
                ? Results.File(f.Path, "application/octet-stream") : Err(404, "no such file"));

        // ---- the Unreal plug-in: published packages, build reports, staged uploads ----
        v1.MapGet("/desktop/plugin/{engine}/info", (string engine) =>
        {
            lock (st)
                return st.Plugins.TryGetValue(engine, out var f)
                    ? Ok(new { version = f.Version, version_name = f.VersionName, size = f.Size, sha256 = f.Sha256, build = f.Build })
                    : Err(404, "no plug-in published for " + engine);
        });
        v1.MapGet("/desktop/plugin/{engine}", (string engine) =>
        {
            lock (st) return st.Plugins.TryGetValue(engine, out var f) ? Results.File(f.Path, "application/zip") : Err(404, "no plug-in published for " + engine);
        });
        // A staged package is named by its sha256 and taken in parts, each at the offset the console has reached.
        object UploadState(Upload x) => new { received = x.Received, total = x.Total, complete = x.Received == x.Total };
        Upload? UploadOf(HttpContext c, string sha, long total = 0)
        {
            lock (st)
            {
                var key = Me(c).Id + "/" + sha;
                if (st.Uploads.TryGetValue(key, out var x) || total <= 0 || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")) return x;
                var file = Path.Combine(st.Temp, "upload-" + st.Uploads.Count);
                File.Create(file).Dispose();
                return st.Uploads[key] = new Upload(sha, Me(c).Id, total, file);
            }
        }
        v1.MapGet("/desktop/uploads/{sha}", (HttpContext c, string sha, long total) =>
            UploadOf(c, sha, total) is { } x ? Ok(UploadState(x)) : Err(400, "a sha256 name and a positive total are required"));
        v1.MapPut("/desktop/uploads/{sha}", async (HttpContext c, string sha, long total, long offset) =>
        {
            if (UploadOf(c, sha, total) is not { } x) return Err(400, "a sha256 name and a positive total are required");
            if (offset != x.Received) return Err(409, $"expected offset {x.Received}");
            await using (var fs = new FileStream(x.File, FileMode.Append))
            {
                await c.Request.Body.CopyToAsync(fs);
                if (fs.Length > x.Total) { fs.SetLength(x.Received); return Err(400, "more bytes than the upload's total"); }
                x.Received = fs.Length;
            }
            if (x.Received == x.Total && Published.Of(x.File).Sha256 != sha)
            {
                File.WriteAllBytes(x.File, []);
                x.Received = 0;
                return Err(422, "the package does not match its sha256; send it again");
            }
            return Ok(UploadState(x));
        });
        v1.MapPost("/desktop/plugin-builds", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return Err(400, "a multipart form is expected");
            var form = await c.Request.ReadFormAsync();
            JsonObject? meta;
            try { meta = JsonNode.Parse(form["meta"].ToString()) as JsonObject; } catch (JsonException) { meta = null; }
            if (meta == null) return Err(400, "meta is required");
            string id;
            lock (st) id = st.NextId();
            string? pkg = null;
            if (form["package_upload"].ToString() is { Length: > 0 } staged)
            {
                if (UploadOf(c, staged) is not { } x) return Err(400, "unknown package_upload");
                if (x.Received != x.Total) return Err(409, "the staged upload is not complete");
                lock (st) st.Uploads.Remove(Me(c).Id + "/" + staged);
                pkg = x.File;
            }
            else if (form.Files["package"] is { } zip)
            {
                pkg = Path.Combine(st.Temp, $"build-{id}.zip");
                await using var fs = File.Create(pkg);
                await zip.CopyToAsync(fs);
            }
            Published? pub = null;
            if (pkg != null && meta["ok"]?.GetValue<bool>() == true)
                try { pub = Published.Plugin(pkg, id); } catch (InvalidDataException) { return Err(400, "the package is not a zip"); }
            var engine = string.Join('.', (meta["engine_version"]?.GetValue<string>() ?? "").Split('.').Take(2));
            lock (st)
            {
                st.Builds.Add(new PluginBuild(id, Me(c).Id, meta, form.Files["log"]?.Length ?? 0, pkg));
                if (pub != null && engine.Length > 0 && (!st.Plugins.TryGetValue(engine, out var cur) || pub.Version >= cur.Version)) st.Plugins[engine] = pub;
            }
            return Ok(new { id });
        });

        // ---- the team: presence, engines, nudges ----
        pj.MapPost("/presence", (HttpContext c, JsonObject body) =>
        {
            var machine = body["machine"]?.GetValue<string>() ?? "";
            lock (st) st.Online[(Proj(c).Id, Me(c).Id, machine)] = new Presence(Proj(c).Id, Me(c).Id, machine, DateTimeOffset.UtcNow, body);
            return Ok(new { status = "ok" });
        });
        IEnumerable<(Presence X, User U)> Reports(Project p) =>
            from x in st.Online.Values where x.Project == p.Id join u in st.Seed.Users on x.UserId equals u.Id select (x, u);
        pj.MapGet("/presence", (HttpContext c) =>
        {
            lock (st)
                return Ok(new { online = Reports(Proj(c)).Where(r => DateTimeOffset.UtcNow - r.X.At < OnlineFor)
                    .Select(r => new { email = r.U.Email, name = r.U.Name, user = r.U.P4User, machine = r.X.Machine }).ToList() });
        });
        pj.MapGet("/engines", (HttpContext c) =>
        {
            lock (st)
                return Ok(new { engines = Reports(Proj(c)).Where(r => r.X.Body["engine_version"] != null).Select(r => new
                {
                    user = r.U.P4User, name = r.U.Name, email = r.U.Email, machine = r.X.Machine,
                    engine_version = r.X.Body["engine_version"]!.GetValue<string>(),
                    engine_association = r.X.Body["engine_association"]?.GetValue<string>() ?? "",
                }).ToList() });
        });
        pj.MapPost("/nudge", (HttpContext c, NudgeIn w) =>
        {
            if (string.IsNullOrEmpty(w.File)) return Err(400, "file is required");
            lock (st)
            {
                var to = st.Seed.Users.FirstOrDefault(u => u.P4User == w.User && st.AccountOf(u, Proj(c).Id) != null);
                if (to == null) return Err(404, $"{w.User} is not in this project");
                var n = new Nudge(st.NextId(), Proj(c).Id, to.Id, Me(c).Label, w.File);
                st.Nudges.Add(n);
                return Ok(new { id = n.Id, from = n.From, file = n.File });
            }
        });
        v1.MapGet("/me/nudges", (HttpContext c) =>
        {
            var project = c.Request.Query["project_id"].ToString();
            lock (st)
                return st.ProjectOf(Me(c), project) == null ? Err(404, "no such project")
                    : Ok(new { nudges = st.Nudges.Where(n => n.Project == project && n.To == Me(c).Id && !n.Seen).Select(n => new { id = n.Id, from = n.From, file = n.File }).ToList() });
        });
        v1.MapPost("/me/nudges/seen", (HttpContext c, IdsIn w) =>
        {
            lock (st)
                foreach (var n in st.Nudges.Where(n => n.To == Me(c).Id && (w.Ids ?? new()).Contains(n.Id))) n.Seen = true;
            return Ok(new { status = "ok" });
        });

        // ---- marks, milestones, previews, review notes ----
        string[] statuses = { "", "draft", "review", "approved", "changes" };
        pj.MapGet("/marks", (HttpContext c, string? prefix) =>
        {
            lock (st) return Ok(new { marks = st.Marks.Where(m => m.Project == Proj(c).Id && Under(m.DepotFile, prefix)).ToList() });
        });
        pj.MapPut("/marks", (HttpContext c, MarkIn w) =>
        {
            if (w.DepotFile?.StartsWith("//") != true || w.Rev <= 0) return Err(400, "depot_file and rev are required");
            if (!statuses.Contains(w.Status ?? "")) return Err(400, "unknown status: " + w.Status);
            var m = new Mark(Proj(c).Id, w.DepotFile, w.Rev, w.Status ?? "", w.Tags ?? new(), w.Note ?? "", Me(c).Label, DateTimeOffset.UtcNow);
            lock (st)
            {
                st.Marks.RemoveAll(x => x.Project == m.Project && x.DepotFile == m.DepotFile && x.Rev == m.Rev);
                // A blank mark removes the file's mark.
                if (m.Status.Length > 0 || m.Tags.Count > 0 || m.Note.Length > 0) st.Marks.Add(m);
            }
            return Ok(m);
        });
        pj.MapGet("/milestones", (HttpContext c) =>
        {
            lock (st) return Ok(new { milestones = st.Milestones.Where(m => m.Project == Proj(c).Id).Reverse().ToList() });
        });
        pj.MapPost("/milestones", (HttpContext c, MilestoneIn w) =>
        {
            if (string.IsNullOrWhiteSpace(w.Name) || w.Change <= 0) return Err(400, "name and change are required");
            lock (st)
            {
                var m = new Milestone(st.NextId(), Proj(c).Id, w.Name.Trim(), w.Note ?? "", w.Change, Me(c).Label, DateTimeOffset.UtcNow);
                st.Milestones.Add(m);
                return Ok(m);
            }
        });
        pj.MapDelete("/milestones/{mid}", (HttpContext c, string mid) =>
        {
            lock (st)
                return st.Milestones.RemoveAll(m => m.Project == Proj(c).Id && m.Id == mid) > 0 ? Ok(new { status = "ok" }) : Err(404, "no such milestone");
        });
        pj.MapGet("/previews", (HttpContext c, string? prefix) =>
        {
            lock (st)
                return Ok(new { enabled = Proj(c).Previews, previews = st.Previews.Keys.Where(k => k.Project == Proj(c).Id && Under(k.File, prefix))
                    .Select(k => new { depot_file = k.File, rev = k.Rev, state = "ready" }).ToList() });
        });
        pj.MapPut("/previews", async (HttpContext c, string file, int rev) =>
        {
            if (!Proj(c).Previews) return Err(403, "previews are off for this project");
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            if (ms.Length < 3 || ms.GetBuffer()[0] != 0xFF || ms.GetBuffer()[1] != 0xD8) return Err(415, "not a JPEG image");
            lock (st) st.Previews[(Proj(c).Id, file, rev)] = ms.ToArray();
            return Ok(new { ok = true });
        });
        pj.MapGet("/previews/image", (HttpContext c, string file, int rev) =>
        {
            lock (st) return st.Previews.TryGetValue((Proj(c).Id, file, rev), out var jpeg) ? Results.Bytes(jpeg, "image/jpeg") : Err(404, "no preview");
        });
        pj.MapGet("/notes", (HttpContext c, string file) =>
        {
            lock (st) return Ok(new { notes = st.Notes.Where(n => n.Project == Proj(c).Id && n.DepotFile == file).ToList() });
        });
        pj.MapGet("/notes/open", (HttpContext c, string? prefix) =>
        {
            lock (st)
                return Ok(new { counts = st.Notes.Where(n => n.Project == Proj(c).Id && !n.Resolved && Under(n.DepotFile, prefix))
                    .GroupBy(n => n.DepotFile).ToDictionary(g => g.Key, g => g.Count()) });
        });
        pj.MapPost("/notes", (HttpContext c, NoteIn w) =>
        {
            if (w.DepotFile?.StartsWith("//") != true || string.IsNullOrWhiteSpace(w.Body)) return Err(400, "depot_file and body are required");
            lock (st)
            {
                var n = new Note(st.NextId(), Proj(c).Id, w.DepotFile, w.Rev, Me(c).Label, Me(c).Id, w.Body, w.AtMs, w.Shape ?? "", false, "", DateTimeOffset.UtcNow);
                st.Notes.Add(n);
                return Ok(n);
            }
        });
        pj.MapPut("/notes/{nid}", (HttpContext c, string nid, ResolveIn w) =>
        {
            lock (st)
            {
                var i = st.Notes.FindIndex(n => n.Project == Proj(c).Id && n.Id == nid);
                if (i < 0) return Err(404, "no such note");
                st.Notes[i] = st.Notes[i] with { Resolved = w.Resolved, ResolvedBy = w.Resolved ? Me(c).Label : "" };
                return Ok(st.Notes[i]);
            }
        });
        pj.MapDelete("/notes/{nid}", (HttpContext c, string nid) =>
        {
            lock (st)
            {
                var n = st.Notes.FirstOrDefault(n => n.Project == Proj(c).Id && n.Id == nid);
                if (n == null) return Err(404, "no such note");
                if (n.AuthorId != Me(c).Id && !Me(c).Operator) return Err(403, "only the note's author can delete it");
                st.Notes.Remove(n);
                return Ok(new { status = "ok" });
            }
        });

        // ---- AI and the assistant: no model is served here; where an org turns them on they answer from the
        // project's seed records, its depot file names and the guide the request sends ----
        var aiOff = Err(403, "AI features are off for this studio");
        pj.MapGet("/ai/tags", (HttpContext c, string? prefix) =>
            st.AiOn(Proj(c)) ? Ok(new { tags = Proj(c).AiTags.Where(t => Under((string?)t["depot_file"] ?? "", prefix)) }) : aiOff);
        pj.MapGet("/ai/search", async (HttpContext c, string? q, int? limit) =>
        {
            var p = Proj(c);
            if (!st.AiOn(p)) return aiOff;
            var words = Words(q ?? "").Distinct().ToList();
            // Each file once: its newest record, else the depot's head revision.
            var files = p.AiTags.GroupBy(t => (string?)t["depot_file"] ?? "")
                .ToDictionary(g => g.Key, g => (JsonObject)g.MaxBy(t => (int?)t["rev"] ?? 0)!.DeepClone());
            if (P4Of(c) is { } p4)
                foreach (var f in P4.Tagged((await p4.Run(null, null, "-ztag", "fstat", "-T", "depotFile,headRev,headAction", $"//{p.Depot}/...")).Out))
                    if (!f.GetValueOrDefault("headAction", "").Contains("delete") && !files.ContainsKey(f["depotFile"]))
                        files[f["depotFile"]] = new JsonObject { ["depot_file"] = f["depotFile"], ["rev"] = int.Parse(f["headRev"]) };
            var hits = new List<JsonObject>();
            foreach (var (file, hit) in files)
            {
                var tags = new[] { hit, hit["en"] }.SelectMany(x => new[] { "objects", "places", "colors", "styles" }
                    .SelectMany(k => x?[k]?.AsArray().Select(t => (string?)t ?? "") ?? [])).SelectMany(Words).ToHashSet();
                var text = Words($"{hit["description"]} {hit["en"]?["description"]} {file[(file.LastIndexOf('/') + 1)..]}").ToHashSet();
                // A word found among the tags counts whole, one in the description or the file's name half.
                var each = words.Select(w => (W: w, S: tags.Any(t => Like(t, w)) ? 1.0 : text.Any(t => Like(t, w)) ? 0.5 : 0)).OrderByDescending(x => x.S).ToList();
                if (each.Count == 0 || each[0].S == 0) continue;
                hit["score"] = each.Sum(x => x.S) / words.Count;
                hit["match"] = each[0].W;
                hits.Add(hit);
            }
            return Ok(new { semantic = false, results = hits.OrderByDescending(h => (double)h["score"]!).Take(limit ?? 120) });
        });
        v1.MapGet("/assistant/status", (HttpContext c) =>
            st.MyProjects(Me(c)).Any(x => st.AiOn(x.P)) ? Ok(new { enabled = true, model = st.Seed.AssistantModel }) : Ok(new { enabled = false, model = "" }));
        v1.MapPost("/assistant/chat", (HttpContext c, ChatIn w) =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            if (st.ProjectOf(Me(c), w.ProjectId ?? "") is not { } p) return Err(404, "no such project");
            if (!st.AiOn(p)) return Err(503, "the assistant is off");
            var asked = Words(w.Messages?.LastOrDefault(m => m.Role == "user")?.Content ?? "").Distinct().ToList();
            // The sent guide entry that shares the most words with the question (the first of equals); the seed
            // guide's keywords of an entry with the same title count too.
            string Keys(string? title) => string.Join(' ', st.Seed.Guide?["entries"]?.AsArray().FirstOrDefault(e => (string?)e?["title"] == title)?["keywords"]?.AsArray() ?? []);
            var best = (w.Guide ?? new()).Select(g => (G: g, N: asked.Count(a => Words($"{g.Title} {g.Explanation} {g.Steps} {Keys(g.Title)}").Any(x => Like(x, a)))))
                .Where(x => x.N > 0).OrderByDescending(x => x.N).Select(x => x.G).FirstOrDefault();
            if (best == null) return Ok(new { text = "Nothing in the guide matches the question.", ms = clock.ElapsedMilliseconds });
            return Ok(new
            {
                text = $"{best.Explanation}\n{best.Steps}".Trim(), action = best.Action,
                action_label = best.Action != null ? (string?)st.Seed.Guide?["actions"]?[best.Action] : null, ms = clock.ElapsedMilliseconds,
            });
        });

        // ---- guide, tickets ----
        v1.MapGet("/guide", () => Ok(st.Seed.Guide ?? new JsonObject { ["entries"] = new JsonArray(), ["actions"] = new JsonObject() }));
        v1.MapPost("/orgs/{org}/tickets", (HttpContext c, string org, TicketIn w) =>
        {
            if (string.IsNullOrWhiteSpace(w.Subject)) return Err(400, "subject is required");
            lock (st)
            {
                if (!st.MyProjects(Me(c)).Any(x => x.P.Org == org)) return Err(404, "no such organisation");
                var t = new Ticket(st.NextId(), $"T-{st.Tickets.Count + 1:0000}", org, w.ProjectId, Me(c).Id, w.Subject, w.Body ?? "", w.Category ?? "", w.Priority ?? "");
                st.Tickets.Add(t);
                return Ok(new { id = t.Id, @ref = t.Ref });
            }
        });

        // ---- p4 work on the project's server ----
        pj.MapGet("/p4/opened", async (HttpContext c) =>
        {
            if (P4Of(c) is not { } p4) return noP4;
            var files = (await p4.Opened()).Select(r => new
            {
                depot_file = r["depotFile"], action = r.GetValueOrDefault("action", ""), user = r.GetValueOrDefault("user", ""),
                client = r.GetValueOrDefault("client", ""), exclusive = P4.Exclusive(r.GetValueOrDefault("type", "")),
            }).ToList();
            return Ok(new { files, exclusive = files.Count(f => f.exclusive) });
        });
        pj.MapPost("/changes/{change:int}/undo", async (HttpContext c, int change, UndoIn w) =>
        {
            if (P4Of(c) is not { } p4) return noP4;
            var (status, body) = await p4.Undo(change, w.DepotFile ?? "", st.Temp);
            return status == 200 ? Ok(body) : Err(status, (string)body);
        });
        return app;
    }

    /// <summary>Lower-case words without accents ("Kılıç" and "kilic" are one), two letters or more.</summary>
    static IEnumerable<string> Words(string text) =>
        Regex.Split(new string(text.ToLowerInvariant().Replace('ı', 'i').Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray()), @"[^\p{L}\p{N}]+")
            .Where(x => x.Length >= 2);

    /// <summary>The same word, or one is the other with an ending ("parola" / "parolam").</summary>
    static bool Like(string a, string b) => a == b || a.Length >= 4 && b.Length >= 4 && (a.StartsWith(b) || b.StartsWith(a));
}

public sealed record WorkspaceIn(string? ProjectId, string? Machine, string? Root);
public sealed record NudgeIn(string? User, string? File);
public sealed record IdsIn(List<string>? Ids);
public sealed record MarkIn(string? DepotFile, int Rev, string? Status, List<string>? Tags, string? Note);
public sealed record MilestoneIn(string? Name, string? Note, int Change);
public sealed record NoteIn(string? DepotFile, int Rev, string? Body, long? AtMs, string? Shape);
public sealed record ResolveIn(bool Resolved);
public sealed record TicketIn(string? Subject, string? Body, string? ProjectId, string? Category, string? Priority);
public sealed record UndoIn(string? DepotFile);
public sealed record ChatIn(string? ProjectId, List<ChatGuideIn>? Guide, List<ChatMessageIn>? Messages);
public sealed record ChatGuideIn(string? Action, string? Title, string? Explanation, string? Steps);
public sealed record ChatMessageIn(string? Role, string? Content);
