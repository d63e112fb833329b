// Stand-in for the product's web console (the maker's server, which can't be had): the seed file it
// starts from and the state it keeps in memory while it runs.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ConsoleStub;

public sealed class Seed
{
    /// <summary>Id or email of the user a device sign-in approves; the first user when unset.</summary>
    public string? SignIn { get; set; }
    /// <summary>The p4 stand-in's executable (relative to the seed file); also settable with --p4.</summary>
    public string? P4Exe { get; set; }
    public List<User> Users { get; set; } = new();
    public List<Org> Orgs { get; set; } = new();
    public List<Project> Projects { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    /// <summary>{"entries":[…],"actions":{…}}, served as written.</summary>
    public JsonObject? Guide { get; set; }
    public Release? Desktop { get; set; }
    public Release? P4v { get; set; }
    /// <summary>Engine ("5.4") → plug-in package zip.</summary>
    public Dictionary<string, string> Plugins { get; set; } = new();
    /// <summary>The model the assistant status names.</summary>
    public string AssistantModel { get; set; } = "";
}

public sealed class User
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Operator { get; set; }
    public string P4User { get; set; } = "";
    public string P4Password { get; set; } = "";
    public string Label => Name.Length > 0 ? Name : Email;
}

public sealed class Org
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public Billing Billing { get; set; } = new();
    /// <summary>AI tags, AI search and the assistant for the org's projects; off when unset.</summary>
    public bool Ai { get; set; }
}

public sealed class Billing
{
    /// <summary>Unpaid unless the seed says otherwise; "active" gives no notice.</summary>
    public string State { get; set; } = "expired";
    public DateTimeOffset? PeriodEnd { get; set; }
    public string? Url { get; set; }
}

public sealed class Project
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Org { get; set; } = "";
    public string P4Port { get; set; } = "";
    public string Depot { get; set; } = "";
    public string? Fingerprint { get; set; }
    public bool CaSigned { get; set; }
    public bool Hosted { get; set; }
    public bool Previews { get; set; } = true;
    /// <summary>The AI analysis records ({depot_file, rev, objects, places, colors, styles, description, en, model}), served as written.</summary>
    public List<JsonObject> AiTags { get; set; } = new();
}

/// <summary>A user's place in a project: their workspace's base name and default root.</summary>
public sealed class Account
{
    public string User { get; set; } = "";
    public string Project { get; set; } = "";
    public string Workspace { get; set; } = "";
    public string LocalRoot { get; set; } = "";
}

public sealed class Release
{
    public string Version { get; set; } = "";
    /// <summary>OS key ("linux", "mac", "windows") → file.</summary>
    public Dictionary<string, string> Files { get; set; } = new();
    public string? FallbackUrl { get; set; }
}

/// <summary>A file as published: its hash and size are taken when it is published (at start or upload).</summary>
public sealed record Published(string Path, string Sha256, long Size, int Version = 0, string VersionName = "", string Build = "")
{
    public static Published Of(string path, int version = 0, string name = "", string build = "")
    {
        using var f = File.OpenRead(path);
        return new(path, Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant(), f.Length, version, name, build);
    }

    /// <summary>A plug-in package, versioned by the .uplugin inside it; null when it has none.</summary>
    public static Published? Plugin(string zip, string build = "")
    {
        using (var z = ZipFile.OpenRead(zip))
        {
            var e = z.Entries.FirstOrDefault(x => x.FullName.EndsWith(".uplugin", StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            using var s = e.Open();
            var u = JsonNode.Parse(s, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (u?["Version"]?.GetValue<int>() is not int v) return null;
            return Of(zip, v, u["VersionName"]?.GetValue<string>() ?? v.ToString(), build);
        }
    }
}

public sealed record Device(string Code, string UserCode, DateTimeOffset Expires) { public bool Used; }
public sealed record Presence(string Project, string UserId, string Machine, DateTimeOffset At, JsonObject Body);
public sealed record Nudge(string Id, string Project, string To, string From, string File) { public bool Seen; }
public sealed record Mark([property: JsonIgnore] string Project, string DepotFile, int Rev, string Status, List<string> Tags, string Note, string UpdatedBy, DateTimeOffset UpdatedAt);
public sealed record Milestone(string Id, [property: JsonIgnore] string Project, string Name, string Note, int Change, string CreatedBy, DateTimeOffset CreatedAt);
public sealed record Note(string Id, [property: JsonIgnore] string Project, string DepotFile, int Rev, string Author, string AuthorId, string Body, long? AtMs,
    string Shape, bool Resolved, string ResolvedBy, DateTimeOffset CreatedAt);
public sealed record Ticket(string Id, string Ref, string Org, string? Project, string UserId, string Subject, string Body, string Category, string Priority);
public sealed record Upload(string Id, string UserId, long Total, string File) { public long Received; }
public sealed record PluginBuild(string Id, string UserId, JsonObject Meta, long LogBytes, string? Package);

/// <summary>Everything the console knows; callers hold the lock while they read or change it.</summary>
public sealed class State
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public readonly Seed Seed;
    public string? P4Exe;
    public readonly string Temp = Directory.CreateTempSubdirectory("console-stub-").FullName;
    public readonly Dictionary<string, Published> App = new(), P4v = new(), Plugins = new();
    public readonly Dictionary<string, string> Tokens = new();
    public readonly Dictionary<string, Device> Devices = new();
    public readonly Dictionary<string, Dictionary<string, JsonElement>> Prefs = new();
    public readonly Dictionary<(string User, string Project, string Machine), string> Roots = new();
    public readonly Dictionary<(string Project, string User, string Machine), Presence> Online = new();
    public readonly List<Nudge> Nudges = new();
    public readonly List<Mark> Marks = new();
    public readonly List<Milestone> Milestones = new();
    public readonly Dictionary<(string Project, string File, int Rev), byte[]> Previews = new();
    public readonly List<Note> Notes = new();
    public readonly List<Ticket> Tickets = new();
    public readonly Dictionary<string, Upload> Uploads = new();
    public readonly List<PluginBuild> Builds = new();
    private int _ids;

    public State(string seedFile, string? p4Exe)
    {
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), Json) ?? new Seed();
        var dir = Path.GetDirectoryName(Path.GetFullPath(seedFile))!;
        string Full(string p) => Path.GetFullPath(p, dir);
        P4Exe = p4Exe is { Length: > 0 } ? Path.GetFullPath(p4Exe) : Seed.P4Exe is { Length: > 0 } s ? Full(s) : null;
        if (P4Exe != null && !File.Exists(P4Exe))
        {
            Console.Error.WriteLine($"{P4Exe} is not there (build stubs/p4): p4 work is off");
            P4Exe = null;
        }
        foreach (var (os, f) in Seed.Desktop?.Files ?? new()) App[os] = Published.Of(Full(f));
        foreach (var (os, f) in Seed.P4v?.Files ?? new()) P4v[os] = Published.Of(Full(f));
        foreach (var (engine, f) in Seed.Plugins)
            Plugins[engine] = Published.Plugin(Full(f)) ?? throw new InvalidDataException(f + ": no .uplugin with a Version inside");
    }

    public string NextId() => (++_ids).ToString();

    public User? UserOf(string? token) =>
        token != null && Tokens.TryGetValue(token, out var id) ? Seed.Users.FirstOrDefault(u => u.Id == id) : null;

    public User SignInUser() =>
        Seed.Users.FirstOrDefault(u => Seed.SignIn != null && (u.Id == Seed.SignIn || u.Email.Equals(Seed.SignIn, StringComparison.OrdinalIgnoreCase)))
        ?? Seed.Users.FirstOrDefault() ?? throw new InvalidOperationException("the seed has no users");

    public Account? AccountOf(User u, string project) => Seed.Accounts.FirstOrDefault(a => a.User == u.Id && a.Project == project);

    /// <summary>The project when the user has an account on it.</summary>
    public Project? ProjectOf(User u, string id) =>
        AccountOf(u, id) != null ? Seed.Projects.FirstOrDefault(p => p.Id == id) : null;

    public bool AiOn(Project p) => Seed.Orgs.Any(o => o.Id == p.Org && o.Ai);

    public IEnumerable<(Account A, Project P)> MyProjects(User u) =>
        from a in Seed.Accounts where a.User == u.Id
        join p in Seed.Projects on a.Project equals p.Id
        select (a, p);

    /// <summary>The workspace name: the account's (or user_project), with "-machine" for a per-machine one.</summary>
    public static string WorkspaceName(Account a, User u, Project p, string machine)
    {
        var b = a.Workspace.Length > 0 ? a.Workspace : $"{u.P4User}_{p.Id}";
        return machine.Length > 0 ? b + "-" + machine : b;
    }

    public string RootOf(Account a, Project p, string machine) =>
        Roots.TryGetValue((a.User, a.Project, machine), out var r) ? r
        : Roots.TryGetValue((a.User, a.Project, ""), out r) ? r
        : a.LocalRoot.Length > 0 ? a.LocalRoot
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PVersion", p.Name);
}
