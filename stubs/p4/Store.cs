// Stands in for Perforce's p4 command line and its server: the server's state, kept as JSON files plus one archive
// file per stored revision in $P4STUB_ROOT/<port>/, and the client-view, revision and ignore rules.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace P4Stub;

public sealed class Rev { public string Action = "add", Type = "text", Digest = "", Blob = "", User = "", Client = ""; public int Change; public long Time, Size; }
public sealed class DepotFile { public List<Rev> Revs = []; }
public sealed class Shelved { public string Depot = "", Action = "", Type = "", Blob = "", Digest = ""; public int Rev; public long Size; }
public sealed class Change { public int No; public string Status = "pending", User = "", Client = "", Desc = ""; public long Time; public List<Shelved> Shelf = []; }
public sealed class Open { public string Action = "", Type = "", User = ""; public int Change, Base, Resolve; }
public sealed class Client
{
    public string Name = "", Owner = "", Host = "", Root = "", Description = "", Options = "noallwrite noclobber nocompress unlocked nomodtime normdir";
    public List<string> AltRoots = [], View = [];
    public long Update, Access;
    public Dictionary<string, int> Have = [];
    public Dictionary<string, Open> Opened = [];
}
public sealed class User { public string Password = ""; public string? Ticket; public long Expires; }
/// <summary>server.json, written by hand: the SSL fingerprint (absent = no trust needed), the down flag and the typemap ("binary+l //....uasset").</summary>
public sealed class Server { public string? Fingerprint; public bool Down; public List<string> Typemap = []; }
public sealed class State
{
    public int Change, Blob;
    public string? Trusted;
    public Dictionary<string, string> Set = [];
    public SortedDictionary<string, DepotFile> Files = new(StringComparer.Ordinal);
    public SortedDictionary<int, Change> Changes = [];
    public Dictionary<string, Client> Clients = [];
}

sealed class Fail(string m) : Exception(m);

sealed partial class P4
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true, PropertyNameCaseInsensitive = true };
    string Dir = "";
    State S = new();
    Server Srv = new();
    Dictionary<string, User> Users = [];
    bool Dirty, UsersDirty;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    T? Load<T>(string name) where T : class
    {
        var f = Path.Combine(Dir, name);
        return File.Exists(f) ? JsonSerializer.Deserialize<T>(File.ReadAllText(f), Json) : null;
    }

    void Save(string name, object o)
    {
        var f = Path.Combine(Dir, name);
        File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(o, Json));
        File.Move(f + ".tmp", f, true);
    }

    /// <summary>One lock file serialises every p4 process working on the same server folder (or tickets file).</summary>
    FileStream Lock(string file)
    {
        var until = DateTime.UtcNow.AddMinutes(10);
        while (true)
            try { return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(15); }
    }

    /// <summary>The ticket this client holds for the user on this server, from its tickets file (P4TICKETS, else
    /// .p4tickets in the caller's home; "port=user:ticket" a line); with <paramref name="set"/>, keeps that one there.</summary>
    string? Tickets(string? set = null)
    {
        // Without P4TICKETS the file is always .p4tickets in the home folder. Real p4 uses that
        // name only on Unix-like systems; on Windows its default is p4tickets.txt in the user's
        // profile folder.
        var file = Environment.GetEnvironmentVariable("P4TICKETS") is { Length: > 0 } t ? t
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".p4tickets");
        using var s = Lock(file);
        var key = $"{Port}={UserName}:";
        var lines = new StreamReader(s, leaveOpen: true).ReadToEnd().Split('\n').Where(l => l.Length > 0).ToList();
        if (set == null) return lines.FirstOrDefault(l => l.StartsWith(key))?[key.Length..];
        s.SetLength(0);
        using var w = new StreamWriter(s);
        foreach (var l in lines.Where(l => !l.StartsWith(key)).Append(key + set)) w.Write(l + "\n");
        return set;
    }

    /// <summary>Whether this client holds the user's ticket and it has not expired.</summary>
    bool Held(User u) => u.Ticket != null && u.Expires > Now && Tickets() == u.Ticket;

    Client? C => S.Clients.GetValueOrDefault(ClientName);
    Client Cl() => C ?? throw new Fail($"Client '{ClientName}' unknown - use 'client' command to create it.");

    // ---- views: //Depot/... lines mapped to //client/... lines; a '-' line excludes; the last matching line wins
    static IEnumerable<(string L, string R, bool Ex)> Lines(Client c) => c.View.Select(v =>
    {
        var t = Regex.Matches(v.TrimStart('-', '+'), "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
        return (t[0], t.Length > 1 ? t[1] : "", v.StartsWith('-'));
    });

    /// <summary>
    /// Only an exact path or a line ending in "..." is mapped here, and "..." elsewhere, "*" and
    /// %%n are compared as literal text. Real p4 views accept all of these wildcards at any
    /// position.
    /// </summary>
    static string? Map(string path, string from, string to)
    {
        if (!from.EndsWith("...")) return path == from ? to : null;
        var pre = from[..^3];
        return to.EndsWith("...") && path.StartsWith(pre, StringComparison.Ordinal) ? to[..^3] + path[pre.Length..] : null;
    }

    static string? ToClient(Client c, string depot)
    {
        string? r = null;
        foreach (var (l, rr, ex) in Lines(c)) if (Map(depot, l, rr) is { } m) r = ex ? null : m;
        return r;
    }

    static string? ToDepot(Client c, string cpath)
    {
        string? r = null;
        foreach (var (l, rr, ex) in Lines(c)) if (Map(cpath, rr, l) is { } m) r = ex ? null : m;
        return r;
    }

    static string LocalOf(Client c, string cpath) =>
        Path.Combine(c.Root, cpath[(c.Name.Length + 3)..].Replace('/', Path.DirectorySeparatorChar));

    static string? Local(Client c, string depot) => ToClient(c, depot) is { } cp ? LocalOf(c, cp) : null;

    static string? FromLocal(Client c, string local)
    {
        var full = Path.GetFullPath(local);
        foreach (var root in c.AltRoots.Prepend(c.Root).Where(r => r.Length > 0))
        {
            var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (!full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            return ToDepot(c, $"//{c.Name}/" + full[(r.Length + 1)..].Replace(Path.DirectorySeparatorChar, '/'));
        }
        return null;
    }

    // ---- file specs: a depot, client or local path, maybe with wildcards, then #rev / @change
    static (string Pat, string Rev) Split(string a)
    {
        var k = a.IndexOfAny(['#', '@'], a.StartsWith("//") ? 2 : 0);
        return k < 0 ? (a, "") : (a[..k], a[k..]);
    }

    string? DepotPat(string pat)
    {
        if (pat.StartsWith("//"))
            return C is { } c && pat[2..].Split('/')[0] == c.Name ? ToDepot(c, pat) : pat;
        return C is { } cl ? FromLocal(cl, pat) : null;
    }

    static Regex Rx(string pat) =>
        new("^" + Regex.Escape(pat).Replace(@"\.\.\.", ".*").Replace(@"\*", "[^/]*") + "$");

    static bool Wild(string pat) => pat.Contains("...") || pat.Contains('*');

    IEnumerable<string> Pool() =>
        S.Files.Keys.Concat(C?.Opened.Keys ?? Enumerable.Empty<string>()).Concat(C?.Have.Keys ?? Enumerable.Empty<string>()).Distinct().Order(StringComparer.Ordinal);

    List<string> Matches(string dpat)
    {
        if (!Wild(dpat))
            return S.Files.ContainsKey(dpat) || C is { } c && (c.Opened.ContainsKey(dpat) || c.Have.ContainsKey(dpat)) ? [dpat] : [];
        var rx = Rx(dpat);
        return Pool().Where(f => rx.IsMatch(f)).ToList();
    }

    int Head(string f) => S.Files.TryGetValue(f, out var d) ? d.Revs.Count : 0;
    Rev? RevOf(string f, int n) => n > 0 && S.Files.TryGetValue(f, out var d) && n <= d.Revs.Count ? d.Revs[n - 1] : null;
    static bool Live(Rev? r) => r != null && !r.Action.Contains("delete") && r.Action is not ("purge" or "archive");

    /// <summary>The revision a spec names: head, #have, #none, #N, or the last one at or before @N (the top of @a,@b).</summary>
    int At(string f, string rev)
    {
        var d = S.Files.GetValueOrDefault(f);
        var head = d?.Revs.Count ?? 0;
        if (rev is "" or "#head") return head;
        if (rev == "#have") return C?.Have.GetValueOrDefault(f) ?? 0;
        if (rev == "#none") return 0;
        if (rev[0] == '#') return Math.Min(int.Parse(rev[1..]), head);
        var n = int.Parse(rev.Split(',').Last().TrimStart('@'));
        return d == null ? 0 : d.Revs.FindLastIndex(r => r.Change <= n) + 1;
    }

    // ---- types, digests, archive files
    static bool IsText(string type) => type.StartsWith("text") || type.StartsWith("unicode") || type.StartsWith("utf");
    static bool Excl(string type) => type.IndexOf('+') is var k && k >= 0 && type[(k + 1)..].Contains('l');
    static byte[] Lf(byte[] b) => Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(b).Replace("\r\n", "\n"));

    string TypeFor(string depot, string local)
    {
        foreach (var t in Srv.Typemap.Select(t => t.Trim().Split(' ', 2)))
            if (t.Length == 2 && Rx(t[1].Trim()).IsMatch(depot)) return t[0];
        var head = File.ReadAllBytes(local);
        return head.AsSpan(0, Math.Min(head.Length, 8000)).Contains((byte)0) ? "binary" : "text";
    }

    static string Digest(string local, string type)
    {
        var b = File.ReadAllBytes(local);
        return Convert.ToHexString(MD5.HashData(IsText(type) ? Lf(b) : b));
    }

    (string Blob, string Digest, long Size) Store(string local, string type)
    {
        var b = File.ReadAllBytes(local);
        if (IsText(type)) b = Lf(b);
        var name = (++S.Blob).ToString();
        File.WriteAllBytes(Path.Combine(Dir, "archive", name), b);
        return (name, Convert.ToHexString(MD5.HashData(b)), b.Length);
    }

    byte[] Content(string blob, string type)
    {
        var b = File.ReadAllBytes(Path.Combine(Dir, "archive", blob));
        return IsText(type) && OperatingSystem.IsWindows() ? Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(b).Replace("\n", "\r\n")) : b;
    }

    void Put(string local, string blob, string type, bool writable)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        if (File.Exists(local)) SetRO(local, false);
        File.WriteAllBytes(local, Content(blob, type));
        if (!writable) SetRO(local, true);
    }

    static void Remove(string local)
    {
        if (!File.Exists(local)) return;
        SetRO(local, false);
        File.Delete(local);
    }

    static bool Writable(string f) => File.Exists(f) && !File.GetAttributes(f).HasFlag(FileAttributes.ReadOnly);

    static void SetRO(string f, bool ro)
    {
        var a = File.GetAttributes(f);
        File.SetAttributes(f, ro ? a | FileAttributes.ReadOnly : a & ~FileAttributes.ReadOnly);
    }

    static bool AllWrite(Client c) => Regex.IsMatch(c.Options, @"(?<!no)allwrite");

    /// <summary>Whether the local file differs from the revision this client has.</summary>
    bool Differs(Client c, string f, string local) =>
        RevOf(f, c.Have.GetValueOrDefault(f)) is not { } r || Digest(local, r.Type) != r.Digest;

    // ---- P4IGNORE: ';'-separated file names (looked up in every folder from the root down) or paths
    bool Ignored(Client c, string local)
    {
        var full = Path.GetFullPath(local);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(c.Root));
        var dirs = new List<string> { root };
        foreach (var part in Path.GetRelativePath(root, Path.GetDirectoryName(full)!).Split(Path.DirectorySeparatorChar))
            if (part is not ("." or "")) dirs.Add(Path.Combine(dirs[^1], part));
        var ig = false;
        foreach (var n in (Environment.GetEnvironmentVariable("P4IGNORE") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (Path.IsPathRooted(n)) ig = Apply(n, root, full, ig);
            else foreach (var d in dirs) ig = Apply(Path.Combine(d, n), d, full, ig);
        return ig;
    }

    static bool Apply(string file, string baseDir, string full, bool ig)
    {
        if (!File.Exists(file)) return ig;
        var parts = Path.GetRelativePath(baseDir, full).Replace('\\', '/').Split('/');
        foreach (var raw in File.ReadAllLines(file))
        {
            var r = raw.Trim();
            if (r.Length == 0 || r[0] == '#') continue;
            var neg = r[0] == '!';
            if (neg) r = r[1..];
            var dir = r.EndsWith('/');
            var anchored = r.TrimEnd('/').Contains('/');
            r = r.Trim('/');
            var rx = new Regex("^" + Regex.Escape(r).Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]")
                .Replace(@"\.\.\.", ".*") + "$", RegexOptions.IgnoreCase);
            var hit = false;
            for (var i = 0; i < parts.Length - (dir ? 1 : 0) && !hit; i++)
                hit = rx.IsMatch(anchored ? string.Join('/', parts[..(i + 1)]) : parts[i]);
            if (hit) ig = !neg;
        }
        return ig;
    }
}
