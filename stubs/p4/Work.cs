// Stands in for Perforce's p4 command line and its server: the commands that move files between the workspace and
// the depot (sync, edit/add/delete, revert, reopen, reconcile, resolve, shelve/unshelve, submit).
using System.Text.RegularExpressions;

namespace P4Stub;

sealed partial class P4
{
    IEnumerable<(Client C, Open O)> Others(string f) =>
        S.Clients.Values.Where(x => x.Name != ClientName && x.Opened.ContainsKey(f)).Select(x => (x, x.Opened[f]));

    void Also(string f)
    {
        foreach (var (oc, o) in Others(f)) Warn($"{f} - also opened by {o.User}@{oc.Name}");
    }

    /// <summary>An exclusive (+l) file somebody else has open can't be opened here.</summary>
    bool Blocked(string f, string act, string type)
    {
        var others = Others(f).ToList();
        if (others.Count == 0 || (!Excl(type) && !others.Any(x => Excl(x.O.Type)))) return false;
        Error($"{f} - can't {act} exclusive file already opened");
        Also(f);
        return true;
    }

    bool Open(Client c, string f, string act, int change, string type)
    {
        if (Blocked(f, act, type)) return false;
        var have = c.Have.GetValueOrDefault(f);
        c.Opened[f] = new Open { Action = act, Change = change, Type = type, User = UserName, Base = act == "add" ? Head(f) : have };
        Dirty = true;
        Info($"{f}#{(act == "add" ? Head(f) + 1 : have)} - opened for {act}");
        Also(f);
        return true;
    }

    void Sync(bool preview, bool force, bool keep)
    {
        var c = Cl();
        var allw = AllWrite(c);
        var clobber = Regex.IsMatch(c.Options, @"(?<!no)clobber");
        foreach (var spec in Files.DefaultIfEmpty($"//{c.Name}/..."))
        {
            var (pat, rev) = Split(spec);
            var dp = DepotPat(pat);
            var all = dp == null ? [] : Matches(dp);
            var files = all.Where(f => ToClient(c, f) != null).ToList();
            if (files.Count == 0) { Warn(all.Count > 0 || dp == null ? $"{spec} - file(s) not in client view." : $"{spec} - no such file(s)."); continue; }
            var did = 0;
            foreach (var f in files)
            {
                var have = c.Have.GetValueOrDefault(f);
                var want = At(f, rev);
                if (!Live(RevOf(f, want))) want = 0;
                if (c.Opened.TryGetValue(f, out var o))
                {
                    if (want == have || want == 0) continue;
                    did++;
                    if (o.Action == "add") { Warn($"{f} - is opened for add and can't be replaced"); continue; }
                    Info($"{f}#{want} - is opened and not being changed");
                    Info($"{f} - must resolve #{want} before submitting");
                    if (!preview) { c.Have[f] = want; o.Resolve = want; Dirty = true; }
                    continue;
                }
                if (want == have && !(force && want > 0)) continue;
                var local = Local(c, f)!;
                if (want > 0 && !preview && !force && !keep && !clobber && Writable(local) && (!allw || have == 0 || Differs(c, f, local)))
                {
                    Error($"Can't clobber writable file {local}");
                    continue;
                }
                did++;
                var act = want == 0 ? "deleted" : have == 0 ? "added" : want == have ? "refreshed" : "updated";
                if (Tag) Rec(new() { { "depotFile", f }, { "clientFile", local }, { "rev", want > 0 ? want : have }, { "action", act }, { "fileSize", RevOf(f, want)?.Size } });
                else Info(act switch
                {
                    "added" => $"{f}#{want} - added as {local}",
                    "deleted" => $"{f}#{have} - deleted as {local}",
                    "refreshed" => $"{f}#{want} - refreshing {local}",
                    _ => $"{f}#{want} - updated {local}",
                });
                if (preview) continue;
                if (!keep)
                {
                    if (want == 0) Remove(local);
                    else try { Put(local, RevOf(f, want)!.Blob, RevOf(f, want)!.Type, allw); }
                        // A file where a folder must go (or the reverse): this file fails, the others go on.
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            Error($"open for write: {local}: {(Directory.Exists(local) ? "Is a directory" : "Not a directory")}");
                            continue;
                        }
                }
                if (want == 0) c.Have.Remove(f);
                else c.Have[f] = want;
                Dirty = true;
            }
            if (did == 0 && Code == 0) Warn($"{spec} - file(s) up-to-date.");
        }
    }

    /// <summary>edit and delete: files this client has, not opened yet.</summary>
    void OpenCmd(string act)
    {
        var c = Cl();
        var change = Val.TryGetValue("-c", out var v) ? ChangeArg(v) : 0;
        foreach (var spec in Files)
        {
            var dp = DepotPat(Split(spec).Pat);
            var all = dp == null ? [] : Matches(dp);
            var files = all.Where(f => c.Have.ContainsKey(f) || c.Opened.ContainsKey(f)).ToList();
            if (files.Count == 0) { Warn(all.Any(S.Files.ContainsKey) ? $"{spec} - file(s) not on client." : $"{spec} - no such file(s)."); continue; }
            foreach (var f in files)
            {
                if (c.Opened.TryGetValue(f, out var o))
                {
                    if (o.Action == act) Info($"{f} - currently opened for {act}");
                    else Warn($"{f} - can't {act} (already opened for {o.Action})");
                    continue;
                }
                // The open type is always the have revision's type, or "text" when that revision
                // has none. Any -t option is never read, so 'p4 edit -t' cannot change the
                // filetype here as it can in the real p4.
                if (!Open(c, f, act, change, RevOf(f, c.Have[f])?.Type ?? "text")) continue;
                var local = Local(c, f)!;
                if (act == "edit" && File.Exists(local)) SetRO(local, false);
                if (act == "delete" && !Fl.Contains("-k")) Remove(local);
            }
        }
    }

    void Add()
    {
        var c = Cl();
        var change = Val.TryGetValue("-c", out var v) ? ChangeArg(v) : 0;
        foreach (var spec in Files)
        {
            var local = spec.StartsWith("//") ? DepotPat(spec) is { } d ? Local(c, d) : null : Path.GetFullPath(spec);
            var f = local == null ? null : FromLocal(c, local);
            if (f == null) { Warn($"{spec} - file(s) not in client view."); continue; }
            if (!File.Exists(local)) { Warn($"{spec} - no such file(s)."); continue; }
            if (!Fl.Contains("-I") && Ignored(c, local!)) { Warn($"{local} - ignored file can't be added."); continue; }
            if (c.Opened.TryGetValue(f, out var o)) { Warn($"{f} - currently opened for {o.Action}"); continue; }
            if (Live(RevOf(f, Head(f)))) { Warn($"{f} - can't add existing file"); continue; }
            Open(c, f, "add", change, Val.GetValueOrDefault("-t") ?? TypeFor(f, local!));
        }
    }

    /// <summary>Opened files of this client matching the specs (all of them when there are none).</summary>
    List<string> OpenedMatching(Client c, string spec)
    {
        var dp = DepotPat(Split(spec).Pat);
        if (dp == null) return [];
        var rx = Rx(dp);
        return c.Opened.Keys.Where(f => rx.IsMatch(f)).Order(StringComparer.Ordinal).ToList();
    }

    void Revert()
    {
        var c = Cl();
        int? change = Val.TryGetValue("-c", out var v) ? v == "default" ? 0 : int.Parse(v) : null;
        var keep = Fl.Contains("-k");
        foreach (var spec in Files.DefaultIfEmpty("//..."))
        {
            var files = OpenedMatching(c, spec).Where(f => change == null || c.Opened[f].Change == change).ToList();
            if (Fl.Contains("-a"))
                files = files.Where(f => c.Opened[f].Action == "edit" && Local(c, f) is { } l && File.Exists(l) && !Differs(c, f, l)).ToList();
            if (files.Count == 0) { Warn($"{spec} - file(s) not opened on this client."); continue; }
            foreach (var f in files)
            {
                var o = c.Opened[f];
                c.Opened.Remove(f);
                Dirty = true;
                if (o.Action == "add") { Info($"{f}#none - was add, abandoned"); continue; }
                var have = c.Have.GetValueOrDefault(f);
                if (!keep && Local(c, f) is { } local && RevOf(f, have) is { } r && Live(r)) Put(local, r.Blob, r.Type, AllWrite(c));
                Info($"{f}#{have} - was {o.Action}, reverted");
            }
        }
    }

    void Reopen()
    {
        var c = Cl();
        // Only -c is read, and without it the files go back to the default change. The real 'p4
        // reopen' also takes -t to change an opened file's type; this stub never looks at -t, so
        // reopen here never changes a type.
        var change = ChangeArg(Val.GetValueOrDefault("-c") ?? "default");
        foreach (var spec in Files)
        {
            var files = OpenedMatching(c, spec);
            if (files.Count == 0) Warn($"{spec} - file(s) not opened on this client.");
            foreach (var f in files)
            {
                c.Opened[f].Change = change;
                Dirty = true;
                Info($"{f}#{c.Opened[f].Base} - reopened; {(change == 0 ? "default change" : "change " + change)}");
            }
        }
    }

    /// <summary>Finds new, changed and missing local files; -n only reports them, otherwise they are opened.</summary>
    void Reconcile()
    {
        var c = Cl();
        bool a = Fl.Contains("-a"), e = Fl.Contains("-e"), d = Fl.Contains("-d");
        if (!a && !e && !d) a = e = d = true;
        var change = Val.TryGetValue("-c", out var v) ? ChangeArg(v) : 0;
        var found = new SortedDictionary<string, (string Local, string Act, string Type)>(StringComparer.Ordinal);
        foreach (var spec in Files.DefaultIfEmpty($"//{c.Name}/..."))
        {
            var dp = DepotPat(Split(spec).Pat);
            if (dp == null || ToClient(c, dp) is not { } cp) { Warn($"{spec} - file(s) not in client view."); continue; }
            foreach (var f in Matches(dp).Where(f => c.Have.ContainsKey(f) && !c.Opened.ContainsKey(f)))
            {
                if (Local(c, f) is not { } local) continue;
                var type = RevOf(f, c.Have[f])?.Type ?? "text";
                if (!File.Exists(local)) { if (d) found[f] = (local, "delete", type); }
                else if (e && Differs(c, f, local)) found[f] = (local, "edit", type);
            }
            if (!a) continue;
            IEnumerable<string> locals;
            if (!Wild(cp)) locals = [LocalOf(c, cp)];
            else
            {
                var w = new[] { cp.IndexOf("..."), cp.IndexOf('*') }.Where(x => x >= 0).Min();
                var dir = LocalOf(c, cp[..(cp.LastIndexOf('/', w) + 1)]);
                locals = Directory.Exists(dir)
                    ? Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = true })
                    : [];
            }
            var rx = Rx(dp);
            foreach (var local in locals.Where(File.Exists))
                if (FromLocal(c, local) is { } f && rx.IsMatch(f) && !c.Have.ContainsKey(f) && !c.Opened.ContainsKey(f) && !Ignored(c, local))
                    found[f] = (local, "add", TypeFor(f, local));
        }
        if (found.Count == 0) Warn($"{Files.FirstOrDefault() ?? "//..."} - no file(s) to reconcile.");
        foreach (var (f, (local, act, type)) in found)
        {
            if (Fl.Contains("-n"))
            {
                if (Blocked(f, act, type)) continue;
                if (Tag) Rec(new() { { "depotFile", f }, { "clientFile", local }, { "workRev", act == "add" ? Head(f) + 1 : c.Have[f] }, { "action", act }, { "type", type } });
                else Info($"{f}#{(act == "add" ? Head(f) + 1 : c.Have[f])} - opened for {act}");
                Also(f);
            }
            else if (act == "add" && Live(RevOf(f, Head(f)))) Warn($"{f} - can't add existing file");
            else Open(c, f, act, change, type);
        }
    }

    void Resolve()
    {
        var c = Cl();
        // Only 'resolve -ay' is answered: any other option throws here and nothing is merged. The
        // real p4 resolve also offers automatic merge (-am), accept theirs (-at), forced merge
        // (-af) and an interactive mode. Here, accepting yours moves the file's base up to the
        // scheduled revision and clears the pending resolve.
        if (!Fl.Contains("-ay")) throw new Fail("Only 'resolve -ay' (accept yours) is answered here.");
        foreach (var spec in Files.DefaultIfEmpty("//..."))
        {
            var files = OpenedMatching(c, spec).Where(f => c.Opened[f].Resolve > 0).ToList();
            if (files.Count == 0) Warn($"{spec} - no file(s) to resolve.");
            foreach (var f in files)
            {
                var o = c.Opened[f];
                Info($"{Local(c, f)} - vs {f}#{o.Resolve}");
                Info($"{Local(c, f)} - ignored {f}");
                o.Base = o.Resolve;
                o.Resolve = 0;
                Dirty = true;
            }
        }
    }

    void Shelve()
    {
        var c = Cl();
        var ch = Pending(Val.GetValueOrDefault("-c") ?? "default");
        bool Picked(string f) => Files.Count == 0 || Files.Any(s => DepotPat(Split(s).Pat) is { } dp && Rx(dp).IsMatch(f));
        if (Fl.Contains("-d"))
        {
            var gone = ch.Shelf.Where(s => Picked(s.Depot)).ToList();
            if (gone.Count == 0) throw new Fail(Files.Count == 0 ? $"Change {ch.No} has no shelved files." : $"{Files[0]} - no such file(s).");
            foreach (var s in gone)
            {
                ch.Shelf.Remove(s);
                if (s.Blob.Length > 0) File.Delete(Path.Combine(Dir, "archive", s.Blob));
                if (Files.Count > 0) Info($"{s.Depot} - shelved file deleted");
            }
            if (Files.Count == 0) Info($"Shelved change {ch.No} deleted.");
            Dirty = true;
            return;
        }
        var files = c.Opened.Where(o => o.Value.Change == ch.No && Picked(o.Key)).OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
        if (files.Count == 0) throw new Fail("No files to shelve.");
        Info($"Shelving files for change {ch.No}.");
        foreach (var (f, o) in files)
        {
            ch.Shelf.RemoveAll(s => s.Depot == f);
            var s = new Shelved { Depot = f, Action = o.Action, Type = o.Type, Rev = o.Base };
            if (o.Action != "delete") (s.Blob, s.Digest, s.Size) = Store(Local(c, f)!, o.Type);
            ch.Shelf.Add(s);
            Info($"{o.Action} {f}#{o.Base}");
        }
        Dirty = true;
        Info($"Change {ch.No} files shelved.");
    }

    void Unshelve()
    {
        var c = Cl();
        var from = Val.GetValueOrDefault("-s") ?? "";
        if (!int.TryParse(from, out var n) || !S.Changes.TryGetValue(n, out var src)) throw new Fail($"Change {from} unknown.");
        var change = ChangeArg(Val.GetValueOrDefault("-c") ?? "default");
        var shelf = src.Shelf.Where(s => Files.Count == 0 || Files.Any(x => DepotPat(Split(x).Pat) is { } dp && Rx(dp).IsMatch(s.Depot))).ToList();
        if (shelf.Count == 0) throw new Fail($"Change {from} - no such file(s).");
        foreach (var s in shelf)
        {
            if (c.Opened.TryGetValue(s.Depot, out var o)) { Error($"{s.Depot} - can't unshelve (already opened for {o.Action})"); continue; }
            if (Local(c, s.Depot) is not { } local) { Warn($"{s.Depot} - file(s) not in client view."); continue; }
            if (Blocked(s.Depot, s.Action, s.Type)) continue;
            if (s.Action != "add") c.Have[s.Depot] = s.Rev;
            c.Opened[s.Depot] = new Open { Action = s.Action, Change = change, Type = s.Type, User = UserName, Base = s.Rev };
            if (s.Action == "delete") Remove(local);
            else Put(local, s.Blob, s.Type, true);
            Dirty = true;
            Info($"{s.Depot}#{s.Rev} - unshelved, opened for {s.Action}");
            Also(s.Depot);
        }
    }

    void Submit()
    {
        var c = Cl();
        Change ch;
        if (Val.TryGetValue("-d", out var desc))
        {
            if (!c.Opened.Values.Any(o => o.Change == 0)) throw new Fail("No files to submit from the default changelist.");
            ch = new Change { No = ++S.Change, User = UserName, Client = c.Name, Desc = desc, Time = Now };
            S.Changes[ch.No] = ch;
            foreach (var o in c.Opened.Values.Where(o => o.Change == 0)) o.Change = ch.No;
        }
        else ch = Pending(Val.GetValueOrDefault("-c") ?? "default");
        var files = c.Opened.Where(o => o.Value.Change == ch.No).OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
        if (files.Count == 0) throw new Fail("No files to submit.");
        var bad = new List<string>();
        foreach (var (f, o) in files)
        {
            if (o.Action != "add" && o.Resolve == 0 && o.Base < Head(f)) { o.Resolve = Head(f); c.Have[f] = Head(f); Dirty = true; }
            if (o.Resolve > 0) bad.Add($"{f} - must resolve #{o.Resolve} before submitting");
            else if (o.Action == "add" && Live(RevOf(f, Head(f)))) bad.Add($"{f} - can't add existing file");
            else if (o.Action != "delete" && !File.Exists(Local(c, f))) bad.Add($"open for read: {Local(c, f)}: No such file or directory");
        }
        if (bad.Count > 0)
        {
            bad.ForEach(Error);
            throw new Fail($"Out of date or missing files; submit aborted -- fix problems then use 'p4 submit -c {ch.No}'.");
        }
        Info($"Submitting change {ch.No}.");
        Info($"Locking {files.Count} files ...");
        var no = ch.No;
        if (S.Change > no)
        {
            S.Changes.Remove(no);
            ch.No = ++S.Change;
            S.Changes[ch.No] = ch;
        }
        ch.Status = "submitted";
        ch.Time = Now;
        foreach (var (i, (f, o)) in files.Index())
        {
            var local = Local(c, f)!;
            if (Progress) Info($"Sending file {i + 1} of {files.Count}: {f}");
            if (!S.Files.TryGetValue(f, out var d)) S.Files[f] = d = new DepotFile();
            var r = new Rev { Action = o.Action, Type = o.Type, Change = ch.No, Time = ch.Time, User = UserName, Client = c.Name };
            if (o.Action != "delete") (r.Blob, r.Digest, r.Size) = Store(local, o.Type);
            d.Revs.Add(r);
            c.Opened.Remove(f);
            if (o.Action == "delete") c.Have.Remove(f);
            else
            {
                c.Have[f] = d.Revs.Count;
                if (!AllWrite(c)) SetRO(local, true);
            }
            Info($"{o.Action} {f}#{d.Revs.Count}");
            Out.Flush();
        }
        Dirty = true;
        Info(no != ch.No ? $"Change {no} renamed change {ch.No} and submitted." : $"Change {no} submitted.");
    }
}
