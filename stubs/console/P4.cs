// Stand-in for the product's web console (the maker's server, which can't be had): its Perforce work,
// done as the real console does it on its server, by running p4 (here the p4 stand-in, which keeps
// its state under $P4STUB_ROOT) as the signed-in user's p4 account.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace ConsoleStub;

public sealed class P4(string exe, Project project, User user)
{
    // The console's own tickets file, beside the p4 servers' state, as the real console keeps its logins on its own
    // server: a desktop on the same machine is not logged in by them.
    static readonly string Tickets = Path.Combine(
        Environment.GetEnvironmentVariable("P4STUB_ROOT") is { Length: > 0 } r ? r : Path.GetTempPath(), "console.p4tickets");

    public sealed record Result(int Code, string Out, string Err)
    {
        public bool Ok => Code == 0;
        public string Last => (Err.Trim().Length > 0 ? Err : Out).Trim().Split('\n')[^1].Trim();
    }

    /// <summary>Runs p4 once; logs in (or trusts the server) and runs again when p4 asks for it.</summary>
    public async Task<Result> Run(string? client, string? input, params string[] args)
    {
        Result r = await Once(client, input, args);
        if (!r.Ok && r.Err.Contains("p4 trust"))
            r = await Once(null, null, "trust", "-y") is { Ok: true } ? await Once(client, input, args) : r;
        if (!r.Ok && (r.Err.Contains("P4PASSWD") || r.Err.Contains("login")))
            r = await Once(null, user.P4Password + "\n", "login") is { Ok: true } ? await Once(client, input, args) : r;
        return r;
    }

    private async Task<Result> Once(string? client, string? input, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, UseShellExecute = false,
        };
        foreach (var v in new[] { "P4CONFIG", "P4ENVIRO", "P4PASSWD", "P4CLIENT", "P4PORT", "P4USER" }) psi.Environment.Remove(v);
        psi.Environment["P4TICKETS"] = Tickets;
        psi.ArgumentList.Add("-p"); psi.ArgumentList.Add(project.P4Port);
        psi.ArgumentList.Add("-u"); psi.ArgumentList.Add(user.P4User);
        if (client != null) { psi.ArgumentList.Add("-c"); psi.ArgumentList.Add(client); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (input != null) await p.StandardInput.WriteAsync(input);
        p.StandardInput.Close();
        await p.WaitForExitAsync();
        return new(p.ExitCode, (await o).Replace("\r", ""), (await e).Replace("\r", ""));
    }

    /// <summary>"... field value" records; a field seen again starts the next record.</summary>
    public static List<Dictionary<string, string>> Tagged(string text)
    {
        var all = new List<Dictionary<string, string>>();
        foreach (var line in text.Split('\n').Where(l => l.StartsWith("... ")))
        {
            var kv = line[4..].TrimStart('.', ' ');
            var sp = kv.IndexOf(' ');
            var k = sp < 0 ? kv : kv[..sp];
            if (all.Count == 0 || all[^1].ContainsKey(k)) all.Add(new());
            all[^1][k] = sp < 0 ? "" : kv[(sp + 1)..];
        }
        return all;
    }

    /// <summary>Whether the server answers, and whether the user's account there takes the seed's password.</summary>
    public async Task<(bool Running, bool Exists)> Reach()
    {
        var r = await Run(null, null, "login", "-s");
        return (!Regex.IsMatch(r.Err, "Connect to server failed|TCP connect to|Connection refused"), r.Ok);
    }

    /// <summary>The workspace's spec when it exists on the server, else null.</summary>
    public async Task<string?> Spec(string name)
    {
        var r = await Run(null, null, "client", "-o", name);
        return r.Ok && Regex.IsMatch(r.Out, @"^Access:", RegexOptions.Multiline) ? r.Out : null;
    }

    /// <summary>Creates the workspace (whole depot mapped) or moves an existing one's root; null when done, else p4's message.</summary>
    public async Task<string?> SaveClient(string name, string root, string options = "noallwrite noclobber nocompress unlocked nomodtime normdir")
    {
        var spec = await Spec(name) is { } old
            ? Regex.Replace(old, @"^Root:.*$", "Root:\t" + root, RegexOptions.Multiline)
            : $"Client:\t{name}\n\nOwner:\t{user.P4User}\n\nRoot:\t{root}\n\nOptions:\t{options}\n\nSubmitOptions:\tsubmitunchanged\n\n" +
              $"LineEnd:\tlocal\n\nView:\n\t//{project.Depot}/... //{name}/...\n";
        var r = await Run(null, spec, "client", "-i");
        return r.Ok ? null : r.Last;
    }

    public async Task<List<Dictionary<string, string>>> Opened(string? path = null) =>
        Tagged((await Run(null, null, "-ztag", "opened", "-a", path ?? $"//{project.Depot}/...")).Out).Where(r => r.ContainsKey("depotFile")).ToList();

    public static bool Exclusive(string type) => type.Contains('+') && type[(type.IndexOf('+') + 1)..].Contains('l');

    /// <summary>Submits a change that puts the files of <paramref name="change"/> (or only <paramref name="only"/>)
    /// back as they were before it; files someone has open are left out. (status, body or error message)</summary>
    public async Task<(int Status, object Body)> Undo(int change, string only, string temp)
    {
        var d = Tagged((await Run(null, null, "-ztag", "describe", "-s", change.ToString())).Out).FirstOrDefault(r => r.ContainsKey("change"));
        if (d == null) return (404, "no such change: " + change);
        if (d.GetValueOrDefault("status") != "submitted") return (409, $"change {change} is not submitted");
        if (d.GetValueOrDefault("user") != user.P4User && !user.Operator) return (403, $"change {change} is not yours");
        var files = new List<(string Depot, int Rev, string Action)>();
        for (var i = 0; d.TryGetValue("depotFile" + i, out var f); i++)
            if (only.Length == 0 || f == only) files.Add((f, int.Parse(d["rev" + i]), d["action" + i]));
        if (files.Count == 0) return (404, $"{only} is not in change {change}");

        var blocked = new List<object>();
        var todo = new List<(string Depot, int Rev, string Action)>();
        foreach (var f in files)
        {
            if ((await Opened(f.Depot)).FirstOrDefault() is { } o) blocked.Add(new { depot_file = f.Depot, user = o.GetValueOrDefault("user", "") });
            else todo.Add(f);
        }
        if (todo.Count == 0) return (200, new { change, new_change = 0, files = Array.Empty<string>(), blocked });

        var ws = $"pversion-undo-{user.P4User}-{project.Id}";
        var root = Path.Combine(temp, "undo", ws);
        Directory.CreateDirectory(root);
        if (await SaveClient(ws, root, "allwrite clobber nocompress unlocked nomodtime normdir") is { } bad) return (502, bad);
        var c = await Run(ws, $"Change:\tnew\n\nClient:\t{ws}\n\nUser:\t{user.P4User}\n\nStatus:\tnew\n\nDescription:\n\tUndo change {change}\n", "change", "-i");
        var no = Regex.Match(c.Out, @"Change (\d+) created").Groups[1].Value;
        if (no.Length == 0) return (502, c.Last);
        foreach (var f in todo)
        {
            var local = Path.Combine(root, f.Depot[(project.Depot.Length + 3)..].Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            var before = $"{f.Depot}#{f.Rev - 1}";
            var steps = f.Action is "add" or "branch" or "move/add" or "import" ? new[] { new[] { "sync", "-f", f.Depot }, new[] { "delete", "-c", no, f.Depot } }
                : f.Action is "delete" or "move/delete" or "purge" or "archive" ? new[] { new[] { "print", "-q", "-o", local, before }, new[] { "add", "-c", no, local } }
                : new[] { new[] { "sync", "-f", f.Depot }, new[] { "edit", "-c", no, f.Depot }, new[] { "print", "-q", "-o", local, before } };
            foreach (var s in steps)
                if (await Run(ws, null, s) is { Ok: false } r) return (502, await Drop(ws, no, r.Last));
        }
        var sub = await Run(ws, null, "submit", "-c", no);
        var m = Regex.Match(sub.Out, @"Change (\d+) (?:renamed change (\d+) and )?submitted");
        if (!m.Success) return (502, await Drop(ws, no, sub.Last));
        var made = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;
        return (200, new { change, new_change = int.Parse(made), files = todo.Select(f => f.Depot), blocked });
    }

    private async Task<string> Drop(string ws, string no, string why)
    {
        await Run(ws, null, "revert", "-c", no, $"//{project.Depot}/...");
        await Run(ws, null, "change", "-d", no);
        return "undo failed: " + why;
    }
}
