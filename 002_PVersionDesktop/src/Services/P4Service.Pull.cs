/*
 * Pulls a project's depot files to disk with progress reports and cleans up what a failed or
 * stopped pull leaves behind. SyncWithProgress previews the sync to plan file and byte totals,
 * leaves out files another program holds open by passing a temporary list of the other depot
 * paths, and runs the pull while a background task reports snapshots. After a failure,
 * TakeOverUnfinished sorts the files ClobberedFiles names into ones to force, ones to keep, ones
 * to make read-only again and edited ones, and hands never-synced files to SettleServerCopies. The
 * project's PullStoppedSince marker, saved through _settings, links a cancelled run to the next
 * one, and TakeServerCopy backs a file up through KeepCopy before forcing the server copy over it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    /// <summary>
    /// Returns the final result and how many files were updated: total on success, total minus held
    /// files when the pull itself succeeded but held files turned the code to 1, otherwise 0. For
    /// example, 120 planned files with 3 held open and a clean pull give Code 1 and Updated 117.
    /// </summary>
    public async Task<(Result Result, int Updated)> SyncWithProgress(
        ProjectSetting p, IProgress<SyncState> progress, CancellationToken ct)
    {
        // The -n preview transfers nothing; its tagged output is the plan for counts, byte totals
        // and, when files are held, the list of paths to pull.
        var counted = await Run(p, null, ct, ["-ztag", "sync", "-n", $"//{p.Depot}/..."]);
        if (!counted.Ok)
        {
            return (counted, 0);
        }

        // Only records with depotFile count; an unparseable fileSize counts as 0, and deleted
        // entries are counted in total but left out of totalBytes.
        var plan = Tagged(counted.Out)
            .Where(t => t.ContainsKey("depotFile"))
            .Select(t => (
                Local: t.GetValueOrDefault("clientFile", ""),
                Size: long.TryParse(t.GetValueOrDefault("fileSize"), out var s) ? s : 0L,
                Deleted: t.GetValueOrDefault("action") == "deleted"))
            .ToList();

        var total = plan.Count;
        var totalBytes = plan.Where(x => !x.Deleted).Sum(x => x.Size);
        // The first report carries zero progress so the totals are known before anything moves.
        progress.Report(new SyncState(0, total, 0, totalBytes, 0, ""));
        // With nothing to pull, a leftover stop marker no longer describes anything, so it is
        // cleared and the preview result is returned with 0 updated.
        if (total == 0)
        {
            ForgetStoppedPull(p);
            return (counted, 0);
        }

        AppLog.Write($"güncelleme başladı: {total:N0} dosya, {SizeText(totalBytes)}");

        // If someone else keeps these open, the result is not a failure: the others move on and
        // that person is told at the end.
        var held = HeldOpen(plan.Select(x => x.Local)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each held file gets one line with its path followed by ': ', so FailureFile can cut the
        // path out; these lines are appended to Err after the pull.
        var heldLines = string.Join("\n", held.Select(f => $"open for write: {f}: " + L.T("başka bir programda açık")));
        string? list = null;
        if (held.Count > 0)
        {
            AppLog.Write("başka programda açık, atlandı: " + string.Join(", ", held.Select(Path.GetFileName)));
            // The preview is parsed again to keep the depot paths whose clientFile is not held,
            // compared case-insensitively.
            var paths = Tagged(counted.Out)
                .Where(t => t.ContainsKey("depotFile") && !held.Contains(t.GetValueOrDefault("clientFile", "")))
                .Select(t => t["depotFile"])
                .ToList();
            // When every planned file is held, no pull runs: the result is code 1 with only the
            // held lines, and the stop marker is left as it was.
            if (paths.Count == 0)
            {
                return (new Result(1, "", heldLines), 0);
            }

            // A unique temporary list file per run, removed in the finally block whether the pull
            // succeeds, fails or is cancelled.
            list = Path.Combine(Path.GetTempPath(), "pversion-pull-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(list, paths);
        }

        // began serves as the start for speed figures and, minus two seconds, as the cutoff for
        // the stop marker and temp cleanup.
        var began = DateTime.UtcNow;
        // current is written by the pull's per-file callback and read by the watcher task, so both
        // see the same latest file name.
        string? current = null;
        var earlier = 0L;
        var samples = new Queue<(DateTime At, long Bytes)>();

        // A linked source lets finally end the watcher without cancelling the caller's token,
        // while a cancelled caller token also ends it.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var watch = Task.Run(async () =>
        {
            while (await WaitOrSilence(stop.Token, this, p))
            {
                progress.Report(ProgressSnapshot(p, total, totalBytes, began, earlier, SizeSamples(local: true), samples, current));
            }
        });

        Result r;
        try
        {
            // Parallel transfer is asked for only when the plan has 50 or more files; an error
            // mentioning "parallel" gets one retry without it.
            r = await RunWithPull(p, total >= 50, list, ct, progress, n => current = n);
            if (!r.Ok && total >= 50 && r.Err.Contains("parallel", StringComparison.OrdinalIgnoreCase))
            {
                r = await RunWithPull(p, false, list, ct, progress, n => current = n);
            }

            if (!r.Ok)
            {
                // After a failure, files that TakeOverUnfinished settled or recorded make one more
                // serial pull worthwhile.
                var (taken, work, both) = await TakeOverUnfinished(p, r, ct);
                if (taken > 0)
                {
                    AppLog.Write($"yazılabilir bırakılmış {taken:N0} dosya yeniden alındı");
                    r = await RunWithPull(p, false, list, ct, progress, n => current = n);
                }

                // Files that differ from their synced record are local work; OpenLocalWork gets
                // the result to handle them only while the pull is still failing.
                if (!r.Ok && work.Count > 0)
                {
                    r = await OpenLocalWork(p, r, work, ct);
                }

                // Never-synced files that differ from the server are moved out of the clobber
                // errors into ServerToo, but only those the result still reports as clobbered, and
                // LocalWork is carried across the with-expression.
                if (both.Count > 0)
                {
                    var still = ClobberedFiles(r);
                    var settled = both.Where(b => still.Contains(b.Local, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (settled.Count > 0)
                    {
                        r = WithoutClobber(r, settled.Select(b => b.Local)) with { LocalWork = r.LocalWork, ServerToo = settled };
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Remember where this stopped, so that the next run can tell what it left behind.
            if (p.PullStoppedSince is null)
            {
                // Set only when no marker exists, so an earlier stop's older point is kept; two
                // seconds before began covers files written at the very start, and
                // TakeOverUnfinished forces files written since this point.
                p.PullStoppedSince = began.AddSeconds(-2);
                _settings.Save();
            }

            // Temporary files the interrupted transfer left among the planned paths since the
            // cutoff are removed before the snapshot is logged.
            RemoveHalfWrittenTemps(plan.Select(x => x.Local), began.AddSeconds(-2));
            var stopped = ProgressSnapshot(p, total, totalBytes, began, earlier, SizeSamples(local: true), samples, current);
            AppLog.Write($"güncelleme durduruldu: {SizeText(stopped.DoneBytes)} / {SizeText(totalBytes)}, {(DateTime.UtcNow - began).TotalSeconds:N0} sn");
            // Rethrown so the caller sees the cancellation; finally still stops the watcher and
            // deletes the list.
            throw;
        }
        finally
        {
            // Cancelling the linked token is what lets the watcher's loop end; awaiting it keeps
            // its reports from landing after the final report below.
            stop.Cancel();
            await watch;
            if (list is not null)
            {
                try
                {
                    // A list that cannot be deleted is left in the temp folder rather than failing
                    // the pull.
                    File.Delete(list);
                }
                catch
                {
                }
            }
        }

        // Records whether the sync itself succeeded before held files turn a success into code 1,
        // for the updated count returned below.
        var pulled = r.Ok;
        if (held.Count > 0)
        {
            // Example: a successful pull with held files gets Code 1 and an Err made of the held
            // lines alone, trimmed of surrounding blank lines.
            r = r with
            {
                Code = r.Ok ? 1 : r.Code,
                Err = (r.Err.TrimEnd() + "\n" + heldLines).Trim(),
            };
        }

        if (r.Ok)
        {
            ForgetStoppedPull(p);
        }

        // On failure the file count reads 0 and only the bytes from a last snapshot are shown as
        // done.
        var done = r.Ok
            ? new SyncState(total, total, totalBytes, totalBytes, 0, "")
            : new SyncState(0, total, ProgressSnapshot(p, total, totalBytes, began, earlier, SizeSamples(local: true), samples, current).DoneBytes, totalBytes, 0, "");
        progress.Report(done);

        // At least one second, so a very short run neither divides by zero nor reports an inflated
        // speed.
        var seconds = Math.Max(1, (DateTime.UtcNow - began).TotalSeconds);
        AppLog.Write(
            $"güncelleme bitti: {(r.Ok ? total.ToString("N0") + " dosya" : "yarım")}, {SizeText(done.DoneBytes)}, {seconds:N0} sn, ortalama {SpeedText((long)(done.DoneBytes / seconds))}{(r.Ok ? "" : ", hata: " + LastLineOf(r.Err))}");

        return (r, r.Ok ? total : pulled ? total - held.Count : 0);
    }

    /// <summary>
    /// Which of these files a running program has open. Each one is tried with a write-capable
    /// open, and one that refuses only because somebody else has the file open is reported.
    /// Every other refusal is ignored.
    /// </summary>
    internal static List<string> HeldOpen(IEnumerable<string> files)
    {
        var held = new List<string>();
        // Off Windows no file is checked and the list is always empty.
        if (!OperatingSystem.IsWindows())
        {
            return held;
        }

        foreach (var local in files)
        {
            try
            {
                // Empty paths and files that do not exist yet cannot be held, so they are skipped.
                if (local.Length == 0 || !File.Exists(local))
                {
                    continue;
                }

                // A read-only file is opened for read only, so the read-only flag alone does not
                // cause a refusal.
                var access = File.GetAttributes(local).HasFlag(FileAttributes.ReadOnly)
                    ? FileAccess.Read
                    : FileAccess.ReadWrite;
                // Sharing read, write and delete means the open can only be refused for sharing if
                // another handle denies that sharing.
                using (new FileStream(local, FileMode.Open, access, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                }
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                // The low 16 bits 32 and 33 are the Win32 sharing-violation and lock-violation
                // codes.
                held.Add(local);
            }
            catch
            {
            }
        }

        return held;
    }

    /// <summary>
    /// The lines of a failed sync that were real errors, one per file.
    /// </summary>
    public static List<string> SyncFailures(Result r)
    {
        // Lines are kept one per file, judged by FailureFile case-insensitively; the first line
        // seen for a file wins, and Err is read before Out.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        foreach (var line in (r.Err + "\n" + r.Out).Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0 || !FailureLine.IsMatch(t))
            {
                continue;
            }

            if (seen.Add(FailureFile(t)))
            {
                files.Add(t);
            }
        }

        return files;
    }

    public static string FailureFile(string line)
    {
        // Matches a drive path such as C:\ or a single-slash path not preceded by a word
        // character, slash or dot, so //depot paths do not match, ending lazily before " after N
        // attempts", ": " or the line end. "C:\w\a.txt: can't clobber" yields "C:\w\a.txt"; a line
        // with no match is returned whole.
        var m = Regex.Match(line, @"(?:[A-Za-z]:\\|(?<![\w/.])/(?!/)).+?(?= after \d+ attempts|: |$)");
        return m.Success ? m.Value.Trim() : line;
    }

    /// <summary>
    /// The marker is forgotten once a pull ends without being stopped.
    /// </summary>
    private void ForgetStoppedPull(ProjectSetting p)
    {
        // Settings are saved only when the marker actually changes.
        if (p.PullStoppedSince is null)
        {
            return;
        }

        p.PullStoppedSince = null;
        _settings.Save();
    }

    /// <summary>
    /// Returns how many clobbered or never-synced files were settled, the writable synced files
    /// that differ from their record, and never-synced files that differ from the server copy.
    /// </summary>
    private async Task<(int Taken, List<string> Work, List<ServerCopy> Both)> TakeOverUnfinished(
        ProjectSetting p, Result r, CancellationToken ct)
    {
        var names = ClobberedFiles(r);
        if (names.Count == 0)
        {
            return (0, new List<string>(), new List<ServerCopy>());
        }

        var since = p.PullStoppedSince;
        // With a stop marker, clobbered files written at or after it are taken as leftovers of the
        // stopped pull and forced with -f below.
        var again = since is null ? new List<string>() : names.Where(f => File.GetLastWriteTimeUtc(f) >= since.Value).ToList();
        var kept = new List<string>();
        var taken = new List<string>();
        var never = new List<string>();
        // The rest are queried 50 at a time so the argument list stays bounded.
        foreach (var batch in names.Except(again, StringComparer.OrdinalIgnoreCase).Chunk(50))
        {
            var args = new List<string> { "-ztag", "fstat", "-Ol", "-T", "clientFile,headType,digest,haveRev,action" };
            args.AddRange(batch);
            foreach (var t in Tagged((await Run(p, null, ct, args.ToArray())).Out))
            {
                if (!t.TryGetValue("clientFile", out var local) || !File.Exists(local))
                {
                    continue;
                }

                // No have revision and no open action means this workspace never synced the file,
                // so it goes to SettleServerCopies.
                if (!t.ContainsKey("haveRev") && !t.ContainsKey("action"))
                {
                    never.Add(local);
                    continue;
                }

                // A synced file not opened for any action is a writable copy that was taken over;
                // it may also match its digest and land in kept.
                if (t.ContainsKey("haveRev") && !t.ContainsKey("action"))
                {
                    taken.Add(local);
                }

                if (!t.TryGetValue("digest", out var digest))
                {
                    continue;
                }
                // Any file whose local digest equals the recorded one goes into kept, whether or
                // not it is also in taken.
                if (string.Equals(await LocalDigest(local, t.GetValueOrDefault("headType", ""), ct), digest, StringComparison.OrdinalIgnoreCase))
                {
                    kept.Add(local);
                }
            }
        }

        var (copied, both) = await SettleServerCopies(p, never, ct);

        // The again set is forced with -f, overwriting local content; the kept set uses -k, which
        // records the revision without rewriting the file.
        foreach (var (flag, set) in new[] { ("-f", again), ("-k", kept) })
        {
            foreach (var batch in set.Chunk(50))
            {
                var args = new List<string> { "sync", flag };
                args.AddRange(batch);
                await Run(p, null, ct, args.ToArray());
            }
        }

        // What is left over is the writable files that differ from their record: work, not wreckage.
        var check = taken.Except(kept, StringComparer.OrdinalIgnoreCase).ToList();
        var differs = await DifferFromHave(p, check, ct);

        // Writable files that match their record are made read-only again.
        var untaken = check.Where(f => !differs.Contains(f)).ToList();
        foreach (var f in untaken)
        {
            try
            {
                File.SetAttributes(f, File.GetAttributes(f) | FileAttributes.ReadOnly);
            }
            catch
            {
            }
        }
        if (untaken.Count > 0)
        {
            AppLog.Write(
                $"düzenlenmeden yazılabilir yapılmış {untaken.Count} dosya salt okunur yapıldı: {string.Join(", ", untaken.Take(5).Select(Path.GetFileName))}");
        }

        // Taken counts every file settled by any of the routes above, including never-synced files
        // recorded as synced.
        return (again.Count + kept.Count + untaken.Count + copied,
            check.Where(differs.Contains).ToList(),
            both);
    }

    /// <summary>
    /// The MD5 of a local file as a depot records it: the plain digest for binary files, and
    /// for text the digest of the latin-1 content with CRLF line breaks folded to LF.
    /// </summary>
    internal static async Task<string> LocalDigest(string local, string type, CancellationToken ct)
    {
        string hex;
        // Type prefixes decide the text form, so "text+x" or "utf16" are hashed as text; a lone CR
        // is left as it is.
        if (type.StartsWith("text") || type.StartsWith("unicode") || type.StartsWith("utf"))
        {
            // Latin-1 maps each byte to one char and back unchanged, so only the CRLF folding
            // alters the bytes hashed.
            var text = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(local, ct))
                .Replace("\r\n", "\n");
            hex = Convert.ToHexString(MD5.HashData(Encoding.Latin1.GetBytes(text)));
        }
        else
        {
            await using var stream = File.OpenRead(local);
            // Uppercase hex; callers compare digests case-insensitively.
            hex = Convert.ToHexString(await MD5.HashDataAsync(stream, ct));
        }

        return hex;
    }

    internal static bool IsPluginBinaryPath(string depotPath)
    {
        var d = depotPath.Replace('\\', '/');
        var plugins = d.IndexOf("/Plugins/", StringComparison.OrdinalIgnoreCase);
        // True only when "/Binaries/" comes after "/Plugins/": "//d/Plugins/X/Binaries/a.dll" is
        // true, "//d/Binaries/Plugins/a.dll" is false.
        return plugins >= 0 && d.IndexOf("/Binaries/", plugins, StringComparison.OrdinalIgnoreCase) > plugins;
    }

    /// <summary>
    /// Settles local files this account has never synced against their server copies: a local
    /// file identical to the server's is recorded as synced without being transferred again,
    /// while one that differs is returned for a choice.
    /// </summary>
    public async Task<(int Copied, List<ServerCopy> Differ)> SettleServerCopies(
        ProjectSetting p, IEnumerable<string> paths, CancellationToken ct)
    {
        // Duplicates are removed case-insensitively; an empty input runs no command.
        var candidates = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (candidates.Count == 0)
        {
            return (0, new List<ServerCopy>());
        }

        var r = await RunOnFiles(p, ct, candidates,
            ["-ztag", "fstat", "-Ol", "-T", "depotFile,clientFile,headType,headRev,headAction,digest,fileSize,haveRev,action"]);

        // One with no head revision has no submitted copy to settle against, and a deleted
        // head is not something a sync should revive.
        var found = new List<(string DepotPath, string Local, int Rev, string Type, string Digest, long Size, bool Added)>();
        foreach (var t in Tagged(r.Out))
        {
            if (!t.TryGetValue("depotFile", out var depotPath) || !t.TryGetValue("clientFile", out var local))
            {
                continue;
            }

            // A file already synced here, or with no positive head revision, is not a candidate.
            if (t.ContainsKey("haveRev")
                || !int.TryParse(t.GetValueOrDefault("headRev"), out var rev)
                || rev <= 0)
            {
                continue;
            }

            var action = t.GetValueOrDefault("headAction", "");
            if (action is "delete" or "move/delete" or "purge" or "archive")
            {
                continue;
            }

            var status = t.GetValueOrDefault("action", "");
            // Only files not opened, or opened for add, are considered; any other open action is
            // left alone.
            if (status is not ("" or "add"))
            {
                continue;
            }

            if (!File.Exists(local))
            {
                continue;
            }

            // An unparseable size stays 0, which later means the size check is skipped and the
            // file is hashed.
            long.TryParse(t.GetValueOrDefault("fileSize"), out var size);
            found.Add((depotPath, local, rev, t.GetValueOrDefault("headType", ""), t.GetValueOrDefault("digest", ""), size, status == "add"));
        }

        if (found.Count == 0)
        {
            return (0, new List<ServerCopy>());
        }

        // Files opened for add that already exist on the server are reverted, keeping the local content.
        var added = found.Where(x => x.Added).Select(x => x.DepotPath).ToList();
        if (added.Count > 0)
        {
            var undo = await RunOnFiles(p, ct, added, ["revert", "-k"]);
            AppLog.Write(
                $"sunucuda zaten olan {added.Count} dosya yeni olarak açılmıştı; listeden çıkarıldı (revert -k)" +
                $"{(undo.Ok ? "" : " — " + LastLineOf(undo.Text))}: {string.Join(", ", added.Take(5))}");
        }

        var same = new List<(string DepotPath, string Local, int Rev)>();
        var differ = new List<ServerCopy>();
        foreach (var (depotPath, local, rev, type, digest, size, _) in found)
        {
            // Only the text forms are line-folded by the depot, so for other types a length
            // that differs from the record's cannot match and is not worth hashing.
            var textual = type.StartsWith("text") || type.StartsWith("unicode") || type.StartsWith("utf");
            bool identical;
            try
            {
                // A missing digest never matches. For non-text types a size unlike the record's
                // skips hashing: a 1200-byte local file against a 1000-byte record differs at
                // once.
                identical = digest.Length > 0 && (textual || size <= 0 || new FileInfo(local).Length == size)
                    && string.Equals(await LocalDigest(local, type, ct), digest, StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                identical = false;
            }
            catch (UnauthorizedAccessException)
            {
                identical = false;
            }

            if (identical)
            {
                same.Add((depotPath, local, rev));
            }
            else
            {
                differ.Add(new ServerCopy(depotPath, local, rev));
            }
        }

        if (same.Count > 0)
        {
            // Pinning each path to its head revision records exactly the revision whose digest was
            // compared.
            await RunOnFiles(p, ct, same.Select(s => $"{s.DepotPath}#{s.Rev}"), ["sync", "-k"]);
            var all = await AllWrite(p, ct);
            foreach (var s in same)
            {
                // When AllWrite reports true the loop exits on its first pass and every file stays
                // writable.
                if (all)
                {
                    break;
                }

                try
                {
                    File.SetAttributes(s.Local, File.GetAttributes(s.Local) | FileAttributes.ReadOnly);
                }
                catch
                {
                }
            }

            AppLog.Write(
                $"sunucudakiyle aynı {same.Count} yerel dosya alınmış sayıldı (sync -k): {string.Join(", ", same.Take(5).Select(s => Path.GetFileName(s.Local)))}{(same.Count > 5 ? " …" : "")}");
        }

        if (differ.Count > 0)
        {
            AppLog.Write(
                $"sunucuda da olan {differ.Count} yerel dosya ondan farklı; seçim bekliyor: {string.Join(", ", differ.Take(5).Select(d => d.DepotPath))}{(differ.Count > 5 ? " …" : "")}");
        }

        // The count is of files recorded as synced without transfer; the list holds those awaiting
        // a choice.
        return (same.Count, differ);
    }

    /// <summary>
    /// Of these depot paths, the ones whose submitted head is an actual revision rather than
    /// nothing or a deletion.
    /// </summary>
    internal async Task<HashSet<string>> AtHead(ProjectSetting p, IReadOnlyCollection<string> depotPaths, CancellationToken ct)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (depotPaths.Count == 0)
        {
            return found;
        }

        var r = await RunOnFiles(p, ct, depotPaths, ["-ztag", "fstat", "-T", "depotFile,headRev,headAction"]);
        foreach (var t in Tagged(r.Out))
        {
            // Entries with no depot path or no positive head revision are excluded, as in
            // SettleServerCopies.
            if (!t.TryGetValue("depotFile", out var depotPath)
                || !int.TryParse(t.GetValueOrDefault("headRev"), out var rev)
                || rev <= 0)
            {
                continue;
            }

            var action = t.GetValueOrDefault("headAction", "");
            if (action is "delete" or "move/delete" or "purge" or "archive")
            {
                continue;
            }

            found.Add(depotPath);
        }

        return found;
    }

    /// <summary>Where the kept copies end up, in folders by date.</summary>
    public static string BackupRoot => Path.Combine(AppSettings.Dir, "backup");

    public async Task<(Result Result, string BackupDir)> TakeServerCopy(
        ProjectSetting p, ServerCopy f, CancellationToken ct = default, string? backupRoot = null)
    {
        // The backup comes first; if it fails, nothing is forced and the failure is returned with
        // no backup path.
        var (backup, failed) = KeepCopy(p, f.Local, backupRoot);
        if (failed is not null)
        {
            return (failed, "");
        }

        // -f overwrites the local file; a file that did not exist has no backup and is still
        // synced.
        var r = await Run(p, null, ct, ["sync", "-f", f.DepotPath]);
        AppLog.Write($"sunucudaki alındı: {f.DepotPath}{(backup.Length > 0 ? ", yedek: " + backup : "")} → {(r.Ok ? "tamam" : LastLineOf(r.Text))}");
        return (r, backup);
    }

    /// <summary>
    /// Copies a local file into the dated backup folder, under its project-relative path.
    /// Returns the backup path, or a failure that leaves the file untouched.
    /// </summary>
    internal static (string Backup, Result? Failure) KeepCopy(ProjectSetting p, string local, string? backupRoot = null)
    {
        if (string.IsNullOrEmpty(local) || !File.Exists(local))
        {
            return ("", null);
        }

        // A file outside LocalRoot is stored under its bare file name instead of a path climbing
        // out of the folder.
        var relative = Path.GetRelativePath(p.LocalRoot, local);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            relative = Path.GetFileName(local);
        }

        var backup = Path.Combine(backupRoot ?? BackupRoot, DateTime.Now.ToString("yyyy-MM-dd"), relative);
        // A same-day name clash gets a time suffix, so a.txt becomes a.143005.txt; copying with
        // overwrite covers a clash within the same second.
        if (File.Exists(backup))
        {
            backup = Path.Combine(
                Path.GetDirectoryName(backup)!,
                $"{Path.GetFileNameWithoutExtension(backup)}.{DateTime.Now:HHmmss}{Path.GetExtension(backup)}");
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(local, backup, true);
            // The read-only flag copied from a synced file is cleared so the backup can later be
            // replaced or deleted.
            File.SetAttributes(backup, File.GetAttributes(backup) & ~FileAttributes.ReadOnly);
            return (backup, null);
        }
        catch (Exception ex)
        {
            // Any exception while creating the folder or copying becomes a code 1 result, and the
            // local file is not touched.
            return ("", new Result(1, "", L.T("Yedek alınamadı, dosyaya dokunulmadı: {0}", ex.Message)));
        }
    }
}
