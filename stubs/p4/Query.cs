// Stands in for Perforce's p4 command line and its server: the commands that only report (fstat, opened, changes,
// describe, filelog, where, print, dirs, have, diff).
namespace P4Stub;

sealed partial class P4
{
    void Fstat()
    {
        var c = C;
        var only = Val.TryGetValue("-T", out var t) ? t.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).ToHashSet() : null;
        int? e = Val.TryGetValue("-e", out var ev) ? int.Parse(ev) : null;
        bool ro = Fl.Contains("-Ro"), rh = Fl.Contains("-Rh"), ol = Fl.Contains("-Ol");
        foreach (var spec in Files)
        {
            var (pat, rev) = Split(spec);
            var dp = DepotPat(pat);
            if (dp == null) { Warn($"{spec} - file(s) not in client view."); continue; }
            var open = c?.Opened ?? [];
            var files = Matches(dp).Where(f => (!ro || open.ContainsKey(f)) && (!rh || c!.Have.ContainsKey(f))
                && (e == null || open.TryGetValue(f, out var o) && o.Change == e) && (At(f, rev) > 0 || open.ContainsKey(f))).ToList();
            if (files.Count == 0)
                Warn($"{spec} - {(ro || e != null ? "file(s) not opened on this client." : rh ? "file(s) not on client." : "no such file(s).")}");
            foreach (var f in files)
            {
                var n = At(f, rev);
                var r = RevOf(f, n);
                var tags = new Tags { { "depotFile", f }, { "clientFile", c == null ? null : Local(c, f) } };
                if (r != null)
                    tags.AddRange([("headAction", r.Action), ("headType", r.Type), ("headTime", r.Time.ToString()), ("headRev", n.ToString()),
                        ("headChange", r.Change.ToString())]);
                if (c != null && c.Have.TryGetValue(f, out var have)) tags.Add("haveRev", have);
                if (open.TryGetValue(f, out var mine))
                {
                    tags.AddRange([("action", mine.Action), ("change", mine.Change == 0 ? "default" : mine.Change.ToString()), ("type", mine.Type),
                        ("actionOwner", mine.User)]);
                    if (mine.Resolve > 0) tags.Add("unresolved", "");
                }
                var others = Others(f).ToList();
                for (var i = 0; i < others.Count; i++) tags.AddRange([($"otherOpen{i}", $"{others[i].O.User}@{others[i].C.Name}"), ($"otherAction{i}", others[i].O.Action)]);
                if (others.Count > 0) tags.Add("otherOpen", others.Count);
                if (others.Any(x => Excl(x.O.Type))) tags.Add("otherLock", "");
                if (ol && Live(r)) tags.AddRange([("digest", r!.Digest), ("fileSize", r.Size.ToString())]);
                Rec(tags, only);
            }
        }
    }

    void Opened()
    {
        var clients = Fl.Contains("-a") ? S.Clients.Values.ToList() : C is { } mine ? [mine] : [];
        int? change = Val.TryGetValue("-c", out var v) ? v == "default" ? 0 : int.Parse(v) : null;
        var specs = Files.Select(s => DepotPat(Split(s).Pat)).OfType<string>().Select(Rx).ToList();
        var any = false;
        foreach (var c in clients)
            foreach (var (f, o) in c.Opened.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                if ((Files.Count > 0 && !specs.Any(x => x.IsMatch(f))) || (change != null && o.Change != change)) continue;
                any = true;
                var t = new Tags { { "depotFile", f }, { "clientFile", ToClient(c, f) }, { "rev", o.Base }, { "haveRev", c.Have.GetValueOrDefault(f) },
                    { "action", o.Action }, { "change", o.Change == 0 ? "default" : o.Change }, { "type", o.Type }, { "user", o.User }, { "client", c.Name } };
                if (Excl(o.Type)) t.Add(c.Name == ClientName ? "ourLock" : "otherLock", "");
                Rec(t);
            }
        if (!any) Warn($"{(Files.Count > 0 ? Files[0] + " - file(s)" : "File(s)")} not opened {(Fl.Contains("-a") ? "anywhere" : "on this client")}.");
    }

    /// <summary>Whether a change touches a file spec (with #have, #N, @N or @a,@b limits for submitted ones).</summary>
    bool Touches(Change ch, string spec)
    {
        var (pat, rev) = Split(spec);
        if (DepotPat(pat) is not { } dp) return false;
        var rx = Rx(dp);
        if (ch.Status == "pending")
            return ch.Shelf.Any(s => rx.IsMatch(s.Depot)) || S.Clients.Values.Any(c => c.Opened.Any(o => o.Value.Change == ch.No && rx.IsMatch(o.Key)));
        var range = rev.StartsWith('@') ? rev.Split(',').Select(x => int.Parse(x.TrimStart('@'))).ToArray() : null;
        if (range != null && (ch.No > range[^1] || (range.Length > 1 && ch.No < range[0]))) return false;
        foreach (var (f, d) in S.Files)
        {
            if (!rx.IsMatch(f)) continue;
            var upto = rev.StartsWith('#') ? At(f, rev) : d.Revs.Count;
            for (var i = 0; i < upto; i++) if (d.Revs[i].Change == ch.No) return true;
        }
        return false;
    }

    static string Short(string desc, bool full) =>
        full ? desc : desc.Split('\n')[0] is var l && l.Length > 31 ? l[..31] + "..." : desc.Split('\n')[0];

    void Changes()
    {
        var st = Val.GetValueOrDefault("-s");
        var max = Val.TryGetValue("-m", out var m) ? int.Parse(m) : int.MaxValue;
        var q = S.Changes.Values.Reverse().Where(ch => st == null || (st == "shelved" ? ch.Status == "pending" && ch.Shelf.Count > 0 : ch.Status == st))
            .Where(ch => (!Val.TryGetValue("-u", out var u) || ch.User == u) && (!Val.TryGetValue("-c", out var cl) || ch.Client == cl))
            .Where(ch => Files.Count == 0 || Files.Any(f => Touches(ch, f))).Take(max);
        // The changeType is always public here, while a real Perforce server also reports
        // restricted changes.
        foreach (var ch in q)
            Rec(new() { { "change", ch.No }, { "time", ch.Time }, { "user", ch.User }, { "client", ch.Client }, { "status", ch.Status },
                { "changeType", "public" }, { "desc", Short(ch.Desc, Fl.Contains("-l")) }, { "shelved", ch.Shelf.Count > 0 ? "" : null } });
    }

    void Describe()
    {
        foreach (var v in Files)
        {
            if (!int.TryParse(v, out var n) || !S.Changes.TryGetValue(n, out var ch)) { Error($"Change {v} unknown."); continue; }
            var t = new Tags { { "change", ch.No }, { "user", ch.User }, { "client", ch.Client }, { "time", ch.Time }, { "desc", ch.Desc },
                { "status", ch.Status }, { "changeType", "public" }, { "shelved", ch.Shelf.Count > 0 ? "" : null } };
            var files = Fl.Contains("-S") ? ch.Shelf.Select(s => (s.Depot, s.Action, s.Type, s.Rev))
                : ch.Status == "submitted"
                    ? S.Files.SelectMany(kv => kv.Value.Revs.Select((r, i) => (kv.Key, r, i + 1)).Where(x => x.r.Change == n).Select(x => (x.Key, x.r.Action, x.r.Type, x.Item3)))
                    : S.Clients.Values.SelectMany(c => c.Opened.Where(o => o.Value.Change == n).Select(o => (o.Key, o.Value.Action, o.Value.Type, o.Value.Base)));
            var i = 0;
            foreach (var (f, act, type, rev) in files.OrderBy(x => x.Item1, StringComparer.Ordinal))
            {
                t.AddRange([($"depotFile{i}", f), ($"action{i}", act), ($"type{i}", type), ($"rev{i}", rev.ToString())]);
                i++;
            }
            Rec(t);
        }
    }

    void Filelog()
    {
        var max = Val.TryGetValue("-m", out var m) ? int.Parse(m) : int.MaxValue;
        foreach (var spec in Files)
        {
            var (pat, rev) = Split(spec);
            var files = DepotPat(pat) is { } dp ? Matches(dp).Where(S.Files.ContainsKey).ToList() : [];
            if (files.Count == 0) Warn($"{spec} - no such file(s).");
            foreach (var f in files)
            {
                var t = new Tags { { "depotFile", f } };
                var k = 0;
                // No integration records are listed for a revision, unlike real p4 filelog, which
                // shows them.
                for (var n = At(f, rev); n > 0 && k < max; n--, k++)
                {
                    var r = RevOf(f, n)!;
                    t.AddRange([($"rev{k}", n.ToString()), ($"change{k}", r.Change.ToString()), ($"action{k}", r.Action), ($"type{k}", r.Type),
                        ($"time{k}", r.Time.ToString()), ($"user{k}", r.User), ($"client{k}", r.Client), ($"fileSize{k}", r.Size.ToString()),
                        ($"digest{k}", r.Digest), ($"desc{k}", Short(S.Changes.GetValueOrDefault(r.Change)?.Desc ?? "", Fl.Contains("-l")))]);
                }
                Rec(t);
            }
        }
    }

    void Where()
    {
        var c = Cl();
        foreach (var spec in Files)
        {
            var dp = DepotPat(Split(spec).Pat);
            if (dp == null || ToClient(c, dp) is not { } cp) { Warn($"{spec} - file(s) not in client view."); continue; }
            Rec(new() { { "depotFile", dp }, { "clientFile", cp }, { "path", LocalOf(c, cp) } });
        }
    }

    void Print()
    {
        foreach (var spec in Files)
        {
            var (pat, rev) = Split(spec);
            var files = DepotPat(pat) is { } dp ? Matches(dp).Where(f => Live(RevOf(f, At(f, rev)))).ToList() : [];
            if (files.Count == 0) Warn($"{spec} - no such file(s).");
            foreach (var f in files)
            {
                var n = At(f, rev);
                var r = RevOf(f, n)!;
                if (!Fl.Contains("-q")) Info($"{f}#{n} - {r.Action} change {r.Change} ({r.Type})");
                var bytes = Content(r.Blob, r.Type);
                if (Val.TryGetValue("-o", out var to))
                {
                    if (File.Exists(to)) SetRO(to, false);
                    File.WriteAllBytes(to, bytes);
                }
                else
                {
                    Out.Flush();
                    RawOut.Write(bytes);
                }
            }
        }
    }

    void Dirs()
    {
        foreach (var spec in Files)
        {
            var dp = DepotPat(Split(spec).Pat) ?? "";
            var pre = dp.EndsWith("/*") ? dp[..^1] : dp + "/";
            var dirs = S.Files.Where(kv => kv.Key.StartsWith(pre, StringComparison.Ordinal) && Live(kv.Value.Revs[^1]))
                .Select(kv => kv.Key[pre.Length..]).Where(rest => rest.Contains('/')).Select(rest => pre + rest[..rest.IndexOf('/')])
                .Distinct().ToList();
            if (dirs.Count == 0) Warn($"{spec} - no such file(s).");
            dirs.ForEach(Info);
        }
    }

    void Have()
    {
        var c = Cl();
        foreach (var spec in Files.DefaultIfEmpty("//..."))
        {
            var files = DepotPat(Split(spec).Pat) is { } dp ? Matches(dp).Where(c.Have.ContainsKey).ToList() : [];
            if (files.Count == 0) Warn($"{spec} - file(s) not on client.");
            foreach (var f in files)
                Rec(new() { { "depotFile", f }, { "clientFile", ToClient(c, f) }, { "path", Local(c, f) }, { "haveRev", c.Have[f] } });
        }
    }

    /// <summary>diff -sl: every unopened file with status same/diff/missing; diff -se: the local paths of those that differ.</summary>
    void Diff()
    {
        var c = Cl();
        foreach (var spec in Files.DefaultIfEmpty("//..."))
        {
            var files = DepotPat(Split(spec).Pat) is { } dp ? Matches(dp).Where(f => c.Have.ContainsKey(f) && !c.Opened.ContainsKey(f)).ToList() : [];
            if (files.Count == 0) Warn($"{spec} - file(s) not on client.");
            foreach (var f in files)
            {
                if (Local(c, f) is not { } local) continue;
                var status = !File.Exists(local) ? "missing" : Differs(c, f, local) ? "diff" : "same";
                // Only -sl is read here. Any other call prints the local paths of differing files
                // as -se does, whereas real p4 diff without a -s flag prints the differences
                // themselves.
                if (Fl.Contains("-sl"))
                    Rec(new() { { "depotFile", f }, { "clientFile", local }, { "rev", c.Have[f] }, { "type", RevOf(f, c.Have[f])?.Type }, { "status", status } });
                else if (status == "diff") Info(local);
            }
        }
    }
}
