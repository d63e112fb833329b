// Stands in for Perforce's p4 command line and its server: `p4 [-p port] [-u user] [-c client] [-ztag] [-x file|-] cmd args`,
// every answer computed from the state kept in $P4STUB_ROOT/<port>/ (see Store.cs).
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace P4Stub;

sealed partial class P4
{
    static int Main(string[] argv) => new P4().Run(argv);

    /// <summary>
    /// The user and client defaults come only from the OS user name and machine name. Real p4 also
    /// reads P4USER, P4CLIENT and P4PORT from the environment, P4CONFIG files and p4 set values,
    /// and none of those are consulted here.
    /// </summary>
    string Port = "perforce:1666", UserName = Environment.UserName, ClientName = Environment.MachineName, Cmd = "", Stdin = "";
    bool Tag, Progress;
    int Code;
    List<string> Args = [], Files = [];
    readonly HashSet<string> Fl = [];
    readonly Dictionary<string, string> Val = [];
    readonly Stream RawOut = Console.OpenStandardOutput();
    readonly StreamWriter Out, Err = new(Console.OpenStandardError(), new UTF8Encoding(false));

    P4() => Out = new(RawOut, new UTF8Encoding(false));

    void Info(string s) => Out.WriteLine(s);
    void Warn(string s) => Err.WriteLine(s);
    void Error(string s) { Err.WriteLine(s); Code = 1; }

    /// <summary>One -ztag record: "... field value" lines and a blank line; with -T only the fields asked for.</summary>
    void Rec(Tags t, HashSet<string>? only = null)
    {
        var any = false;
        foreach (var (k, v) in t)
            if (only == null || only.Contains(k)) { Out.WriteLine($"... {k} {v}"); any = true; }
        if (any) Out.WriteLine();
    }

    int Run(string[] argv)
    {
        var i = 0;
        string? list = null;
        // Any option not listed below is skipped without consuming a value. In p4, options such as
        // -P and -H take the next argument, but here that argument would end the loop and be taken
        // as the command.
        for (; i < argv.Length && argv[i].StartsWith('-'); i++)
            switch (argv[i])
            {
                case "-p": Port = argv[++i]; break;
                case "-u": UserName = argv[++i]; break;
                case "-c": ClientName = argv[++i]; break;
                case "-x": list = argv[++i]; break;
                case "-z": i++; Tag = true; break;
                case "-ztag": Tag = true; break;
                // -I only sets a flag, and no progress indicator is ever drawn, unlike p4.
                case "-I": Progress = true; break;
            }
        if (i >= argv.Length) { Error("Usage: p4 [-p port -u user -c client -ztag -x file -I] command [args]"); return Finish(); }
        Cmd = argv[i];
        Args = argv[(i + 1)..].ToList();
        if (list == "-" || (Cmd is "login" && !Args.Contains("-s")) || (Cmd is "change" or "client" && Args.Contains("-i")))
            Stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)).ReadToEnd();
        if (list != null)
            Args.AddRange((list == "-" ? Stdin : File.ReadAllText(list)).Replace("\r", "").Split('\n').Where(l => l.Length > 0));

        var root = Environment.GetEnvironmentVariable("P4STUB_ROOT") is { Length: > 0 } r ? r
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "p4stub");
        Dir = Path.Combine(root, Regex.Replace(Port, "[^A-Za-z0-9._-]", "_"));
        Directory.CreateDirectory(Path.Combine(Dir, "archive"));
        using (Lock(Path.Combine(Dir, "lock")))
        {
            Srv = Load<Server>("server.json") ?? new();
            Users = Load<Dictionary<string, User>>("users.json") ?? [];
            S = Load<State>("state.json") ?? new();
            try { Dispatch(); Persist(); }
            catch (Fail f) { Error(f.Message); Persist(); }
            catch (Exception e) { Error(e.Message); }
        }
        return Finish();
    }

    void Persist()
    {
        if (Dirty)
        {
            if (C is { } c) c.Access = Now;
            Save("state.json", S);
        }
        if (UsersDirty) Save("users.json", Users);
    }

    int Finish()
    {
        Out.Flush();
        Err.Flush();
        return Code;
    }

    /// <summary>Splits the command's own flags from its file arguments; the flags named here take a value.</summary>
    void Opts(params string[] valued)
    {
        for (var i = 0; i < Args.Count; i++)
        {
            var a = Args[i];
            if (a.Length < 2 || a[0] != '-') Files.Add(a);
            else if (valued.Contains(a) && i + 1 < Args.Count) Val[a] = Args[++i];
            else Fl.Add(a);
        }
    }

    void Dispatch()
    {
        if (Cmd != "set")
        {
            if (Srv.Down)
                throw new Fail($"Perforce client error:\n\tConnect to server failed; check $P4PORT.\n\tTCP connect to {Port} failed.");
            if (!string.IsNullOrEmpty(Srv.Fingerprint) && Cmd != "trust" && !SameKey(S.Trusted, Srv.Fingerprint))
                throw new Fail(S.Trusted == null
                    ? $"The authenticity of '{Port}' can't be established; its key's fingerprint is\n{Srv.Fingerprint}\nTo allow connection use the 'p4 trust' command."
                    : $"WARNING P4PORT IDENTIFICATION HAS CHANGED! The key's fingerprint is now\n{Srv.Fingerprint}\nTo allow connection use the 'p4 trust' command.");
            if (Cmd is not ("login" or "trust") && !(Users.TryGetValue(UserName, out var u) && (u.Password == "" || Held(u))))
                throw new Fail("Perforce password (P4PASSWD) invalid or unset.");
        }
        switch (Cmd)
        {
            // Here p4 set stores name=value pairs in the per-port state.json, prints nothing, and
            // with no arguments lists nothing. Real p4 set keeps values per user on the machine,
            // not per server, and lists them when given no arguments.
            case "set": Opts(); foreach (var kv in Files.Select(f => f.Split('=', 2)).Where(k => k.Length == 2)) S.Set[kv[0]] = kv[1]; Dirty = true; break;
            case "login": Login(); break;
            case "trust": Trust(); break;
            case "client": Opts(); ClientCmd(); break;
            case "change": Opts(); ChangeCmd(); break;
            case "submit": Opts("-c", "-d"); Submit(); break;
            case "sync": Opts(); Sync(Fl.Contains("-n"), Fl.Contains("-f"), Fl.Contains("-k")); break;
            case "flush": Opts(); Sync(Fl.Contains("-n"), false, true); break;
            case "edit": Opts("-c"); OpenCmd("edit"); break;
            case "delete": Opts("-c"); OpenCmd("delete"); break;
            case "add": Opts("-c", "-t"); Add(); break;
            case "revert": Opts("-c"); Revert(); break;
            case "reopen": Opts("-c"); Reopen(); break;
            case "reconcile": Opts("-c"); Reconcile(); break;
            case "resolve": Opts(); Resolve(); break;
            case "shelve": Opts("-c"); Shelve(); break;
            case "unshelve": Opts("-s", "-c"); Unshelve(); break;
            case "fstat": Opts("-T", "-e"); Fstat(); break;
            case "opened": Opts("-c"); Opened(); break;
            case "changes": Opts("-s", "-m", "-u", "-c"); Changes(); break;
            case "describe": Opts(); Describe(); break;
            case "filelog": Opts("-m"); Filelog(); break;
            case "where": Opts(); Where(); break;
            case "print": Opts("-o"); Print(); break;
            case "dirs": Opts(); Dirs(); break;
            case "have": Opts(); Have(); break;
            case "diff": Opts(); Diff(); break;
            default: throw new Fail($"Unknown command.  Try 'p4 help' for info.");
        }
    }

    static bool SameKey(string? a, string? b) =>
        a != null && b != null && a.Replace(":", "").Equals(b.Replace(":", ""), StringComparison.OrdinalIgnoreCase);

    void Login()
    {
        var known = Users.TryGetValue(UserName, out var u);
        if (known && u!.Password == "") { Info("'login' not necessary, no password set for this user."); return; }
        if (Args.Contains("-s"))
        {
            if (!known || !Held(u!)) throw new Fail("Perforce password (P4PASSWD) invalid or unset.");
            var left = TimeSpan.FromSeconds(u.Expires - Now);
            Info($"User {UserName} ticket expires in {(int)left.TotalHours} hours {left.Minutes} minutes.");
            return;
        }
        if (!known || u!.Password != Stdin.Split('\n')[0].TrimEnd('\r')) throw new Fail("Password invalid.");
        // A ticket still valid on the server is handed out again (and extended), so another client's login keeps it.
        if (u.Ticket == null || u.Expires <= Now) u.Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Every ticket here lasts a fixed 12 hours from the latest login. In real p4 the lifetime
        // comes from the Timeout of the user's groups, and 12 hours is only the default.
        u.Expires = Now + 12 * 3600;
        UsersDirty = true;
        Tickets(u.Ticket);
        Info($"User {UserName} logged in.");
    }

    void Trust()
    {
        Opts("-i");
        if (string.IsNullOrEmpty(Srv.Fingerprint)) throw new Fail($"The server at {Port} does not use a key to trust.");
        var key = Val.GetValueOrDefault("-i") ?? Srv.Fingerprint;
        if (S.Trusted != null && !SameKey(S.Trusted, key) && !Fl.Contains("-f")) throw new Fail("A different key is trusted already; use -f to replace it.");
        if (!SameKey(key, Srv.Fingerprint)) throw new Fail($"The fingerprint {key} does not match the key of {Port}.");
        S.Trusted = key;
        Dirty = true;
        Info($"Added trust for P4PORT '{Port}' ({key})");
    }

    // ---- specs: "Field:\tvalue" or "Field:" followed by tab-indented lines
    static Dictionary<string, List<string>> ParseSpec(string text)
    {
        var d = new Dictionary<string, List<string>>();
        List<string>? cur = null;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            if (raw.StartsWith('#')) continue;
            if (raw.Length > 0 && raw[0] is '\t' or ' ') { if (cur != null && raw.Trim().Length > 0) cur.Add(raw.Trim()); continue; }
            var m = Regex.Match(raw, @"^(\w+):\s*(.*)$");
            if (!m.Success) continue;
            d[m.Groups[1].Value] = cur = [];
            if (m.Groups[2].Value.Trim() is { Length: > 0 } v) cur.Add(v);
        }
        return d;
    }

    static string When(long t) => DateTimeOffset.FromUnixTimeSeconds(t).ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

    void ClientCmd()
    {
        if (Fl.Contains("-i"))
        {
            var sp = ParseSpec(Stdin);
            string One(string k, string dflt) => sp.GetValueOrDefault(k) is [var v, ..] ? v : dflt;
            var name = One("Client", ClientName);
            var c = S.Clients.GetValueOrDefault(name) ?? new Client { Name = name };
            c.Owner = One("Owner", UserName);
            c.Host = One("Host", "");
            c.Root = One("Root", Environment.CurrentDirectory);
            c.Options = One("Options", c.Options);
            c.Description = string.Join("\n", sp.GetValueOrDefault("Description") ?? []);
            c.AltRoots = sp.GetValueOrDefault("AltRoots") ?? [];
            c.View = sp.GetValueOrDefault("View") ?? [];
            c.Update = c.Access = Now;
            S.Clients[name] = c;
            Dirty = true;
            Info($"Client {name} saved.");
            return;
        }
        var ws = Files.FirstOrDefault() ?? ClientName;
        var cl = S.Clients.GetValueOrDefault(ws);
        var x = cl ?? new Client { Name = ws, Owner = UserName, Root = Environment.CurrentDirectory };
        var f = new List<(string K, List<string> V, bool Multi)> { ("Client", [ws], false) };
        if (cl != null) f.AddRange([("Update", [When(x.Update)], false), ("Access", [When(x.Access)], false)]);
        f.AddRange([("Owner", [x.Owner], false), ("Host", [x.Host], false), ("Description", [.. x.Description.Split('\n')], true),
            ("Root", [x.Root], false)]);
        if (x.AltRoots.Count > 0) f.Add(("AltRoots", x.AltRoots, true));
        // SubmitOptions and LineEnd are always printed as these fixed values, and the -i branch
        // above never stores them. Real p4 keeps whatever the spec set and prints that back.
        f.AddRange([("Options", [x.Options], false), ("SubmitOptions", ["submitunchanged"], false), ("LineEnd", ["local"], false),
            ("View", x.View, true)]);
        foreach (var (k, v, multi) in f)
            if (Tag)
                for (var i = 0; i < v.Count; i++) Info($"... {k}{(multi && k != "Description" ? i : "")} {v[i]}");
            else Info(multi ? $"{k}:\n" + string.Concat(v.Select(l => $"\t{l}\n")) : $"{k}:\t{v[0]}\n");
    }

    /// <summary>A numbered pending change of this client, or 0 for "default".</summary>
    int ChangeArg(string v)
    {
        if (v == "default") return 0;
        var ch = Pending(v);
        return ch.No;
    }

    Change Pending(string v)
    {
        if (!int.TryParse(v, out var n) || !S.Changes.TryGetValue(n, out var ch)) throw new Fail($"Change {v} unknown.");
        if (ch.Status != "pending") throw new Fail($"Change {v} is already submitted.");
        if (ch.Client != ClientName) throw new Fail($"Change {v} belongs to client {ch.Client}.");
        return ch;
    }

    void ChangeCmd()
    {
        if (Fl.Contains("-d"))
        {
            foreach (var v in Files)
            {
                var ch = Pending(v);
                var open = S.Clients.Values.Sum(c => c.Opened.Values.Count(o => o.Change == ch.No));
                if (open > 0) Error($"Change {v} has {open} open file(s) associated with it and can't be deleted.");
                else if (ch.Shelf.Count > 0) Error($"Change {v} has shelved files associated with it and can't be deleted.");
                else { S.Changes.Remove(ch.No); Dirty = true; Info($"Change {v} deleted."); }
            }
            return;
        }
        if (!Fl.Contains("-i")) throw new Fail("Only 'change -i' and 'change -d' are answered here.");
        var sp = ParseSpec(Stdin);
        if (sp.GetValueOrDefault("Change") is not ["new", ..]) throw new Fail("Change spec must be for a new change.");
        var no = ++S.Change;
        S.Changes[no] = new Change
        {
            No = no, Time = Now, Desc = string.Join("\n", sp.GetValueOrDefault("Description") ?? []),
            User = sp.GetValueOrDefault("User") is [var u, ..] ? u : UserName,
            Client = sp.GetValueOrDefault("Client") is [var c, ..] ? c : ClientName,
        };
        Dirty = true;
        Info($"Change {no} created.");
    }
}

sealed class Tags : List<(string, string)>
{
    public void Add(string k, object? v) { if (v != null) Add((k, v.ToString()!)); }
}
