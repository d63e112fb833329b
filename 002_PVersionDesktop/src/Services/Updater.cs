using System.Security.Cryptography;

namespace PVersion.Desktop.Services;

/// <summary>Self-updates: PVersion and its shipped P4V installer, downloaded and
/// SHA-256 checked before they are applied.</summary>
public sealed class Updater(ConsoleClient console, AppSettings settings)
{
    /// <summary>
    /// A null file means that part has nothing to apply; Apply clears the P4V half once it is
    /// installed.
    /// </summary>
    public sealed record Plan(
        string? AppFile,
        string? AppVersion,
        string? P4VFile,
        string? P4VVersion
    )
    {
        public bool Any => AppFile is not null || P4VFile is not null;

        public string Title => AppFile is null
            ? L.T("PVersion araç güncellemesi hazır")
            : L.T("PVersion {0} hazır", AppVersion);
    }

    public static Version Current =>
        typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Build prints as -1 when the assembly version has only major.minor; the fallback 0.0.0 prints
    /// as 0.0.0.
    /// </summary>
    public static string CurrentText => $"{Current.Major}.{Current.Minor}.{Current.Build}";

    private Version? InstalledP4V()
    {
        if (!File.Exists(settings.P4VExe))
        {
            return null;
        }

        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(settings.P4VExe);
        // The build number is kept, so Newer can compare a three-part offer with it.
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
    }

    /// <summary>Compares major.minor, and the build number too when the offered version has one.</summary>
    internal static bool Newer(string offered, Version have)
    {
        if (!Version.TryParse(offered, out var parsed))
        {
            return false;
        }

        // The offered text decides the depth: "1.4" against installed 1.4.9 is not newer, "1.4.10"
        // against 1.4.9 is.
        var parts = offered.Split('.').Length;
        var offeredVersion = parts >= 3
            ? new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0))
            : new Version(parsed.Major, parsed.Minor);
        var haveVersion = parts >= 3
            ? new Version(have.Major, have.Minor, Math.Max(have.Build, 0))
            : new Version(have.Major, have.Minor);
        return offeredVersion > haveVersion;
    }

    /// <summary>Fetches anything newer into the update folder and remembers what's ready to apply.</summary>
    public async Task<bool> Check(IProgress<string>? log, CancellationToken ct = default)
    {
        var m = await console.GetDesktopVersion(ct);
        var dir = Path.Combine(AppSettings.Dir, "update");
        Directory.CreateDirectory(dir);
        string? appFile = null;
        string? p4vFile = null;

        if (m.App is { } app && Newer(app.Version, Current))
        {
            appFile = await Fetch(app, Path.Combine(dir, "PVersion-Update-" + app.Version +
                (OperatingSystem.IsWindows() ? ".exe" : ".zip")), L.T("uygulama"), log, ct);
        }

        // A missing P4V executable counts as outdated, so the installer is fetched whenever a P4V
        // entry is offered.
        if (m.P4V is { } p4v && OperatingSystem.IsWindows() &&
            (InstalledP4V() is not { } have || Newer(p4v.Version, have)))
        {
            p4vFile = await Fetch(p4v, Path.Combine(dir, "tools-" + p4v.Version + ".exe"), L.T("araçlar"), log, ct);
        }

        // Everything except the files just kept is removed, including stale downloads and a
        // leftover swap.sh; an exception from Fetch skips this sweep.
        foreach (var old in Directory.GetFiles(dir))
        {
            if (old != appFile && old != p4vFile)
            {
                try
                {
                    File.Delete(old);
                }
                catch
                {
                    // locked; the next check retries
                }
            }
        }

        // Versions are taken from the manifest even for the half that was not fetched; Title
        // names the app version only when the app file is ready.
        Ready = appFile is null && p4vFile is null
            ? null
            : new Plan(appFile, m.App?.Version, p4vFile, m.P4V?.Version);
        return Ready is not null;
    }

    private async Task<string> Fetch(ConsoleClient.DesktopFile f, string file, string what,
        IProgress<string>? log, CancellationToken ct)
    {
        // A file already in place with the right hash is reused, so repeated checks do not
        // download again.
        if (File.Exists(file) && await HashOk(file, f.Sha256, ct))
        {
            return file;
        }

        log?.Report(L.T("Güncelleme indiriliyor ({0} {1})…", what, f.Version));
        // Try the primary URL first, then the fallback.
        var sources = new[] { f.Url, f.FallbackUrl }.Where(u => u.Length > 0).Distinct().ToList();
        Exception? last = null;
        foreach (var url in sources)
        {
            try
            {
                // Downloading to .tmp and moving only after the hash matches keeps an unverified
                // file from ever carrying the final name.
                await console.DownloadToFile(url, file + ".tmp", null, ct);
                if (await HashOk(file + ".tmp", f.Sha256, ct))
                {
                    File.Move(file + ".tmp", file, true);
                    return file;
                }

                last = new Exception(L.T("indirilen güncelleme dosyası doğrulanamadı"));
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops at once instead of falling through to the next source.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
            }

            try
            {
                File.Delete(file + ".tmp");
            }
            catch
            {
                // partial; the next attempt overwrites it
            }

            // The log line is written only when another source follows; a host is logged instead
            // of the full URL when the URL parses.
            if (url != sources[^1])
            {
                AppLog.Write($"Güncelleme {(Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url)} adresinden alınamadı ({last.Message}); konsoldan deneniyor.");
            }
        }

        // An empty source list reaches here with last still null, which gives the verification
        // message.
        throw last ?? new Exception(L.T("indirilen güncelleme dosyası doğrulanamadı"));
    }

    public Plan? Ready { get; private set; }

    /// <summary>Windows: start the silent setup. Mac: hand the new .app zip to a detached
    /// shell swap and let go so the bundle isn't locked.</summary>
    public async Task<bool> Apply(IProgress<string>? log, CancellationToken ct = default)
    {
        var p = Ready ?? throw new InvalidOperationException(L.T("hazır güncelleme yok"));

        if (p.P4VFile is not null)
        {
            log?.Report(L.T("Araçlar güncelleniyor; Windows yönetici onayı sorarsa Evet de."));
            var result = await P4Service.RunElevated(p.P4VFile, "/quiet /norestart", ct);
            // 3010 is the installer's success-but-restart-required code and is accepted as
            // success.
            if (result != 0 && result != 3010)
            {
                throw new Exception(L.T("araç kurulumu {0} koduyla bitti", result));
            }

            try
            {
                File.Delete(p.P4VFile);
            }
            catch
            {
                // tomorrow's cleanup gets it
            }

            log?.Report(L.T("Araçlar güncellendi."));
            Ready = p with { P4VFile = null, P4VVersion = null };
        }

        // On Mac this returns true without clearing Ready; the swap script takes over after the
        // process exits.
        if (p.AppFile is not null && !OperatingSystem.IsWindows())
        {
            log?.Report(L.T("Uygulama güncelleniyor; birkaç saniye sonra yeniden açılır."));
            if (!StartMacSwap(p.AppFile))
            {
                throw new Exception(L.T("güncelleme başlatılamadı"));
            }

            return true;
        }

        if (p.AppFile is not null)
        {
            log?.Report(L.T("Uygulama güncelleniyor; birkaç saniye sonra yeniden açılır."));
            // UseShellExecute lets Windows show the elevation prompt the setup may need; Ready
            // stays set because the app is expected to close.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(p.AppFile, SetupArguments(L.Lang))
                { UseShellExecute = true });
            return true;
        }

        // Reached only when there was no app file, for example after a P4V-only update.
        Ready = null;
        return false;
    }

    private static bool StartMacSwap(string zip)
    {
        var bundle = MacBundle();
        if (bundle is null || !IsZip(zip))
        {
            return false;
        }

        var swap = Path.Combine(AppSettings.Dir, "update", "swap.sh");
        File.WriteAllText(swap, MacSwapScript(Environment.ProcessId, zip, bundle));
        File.SetUnixFileMode(swap, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // nohup and the trailing & detach the script so it outlives this process, which it must
        // wait for before moving the bundle.
        return Os.Start("/bin/bash", "-c", "nohup " + ShellQuote(swap) + " >/dev/null 2>&1 &");
    }

    /// <summary>The .app holding this executable (Contents/MacOS/PVersion), or null when
    /// the process isn't bundled — a dev run from bin/ must never swap anything.</summary>
    internal static string? MacBundle(string? exe = null)
    {
        exe ??= Environment.ProcessPath;
        // Three directory steps go from Contents/MacOS/PVersion up to the .app folder.
        var contents = exe is null ? null : Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe)));
        return contents is not null && contents.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? contents
            : null;
    }

    /// <summary>True when the file starts with the zip magic (PK\x03\x04).</summary>
    internal static bool IsZip(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> magic = stackalloc byte[4];
            // A file shorter than four bytes fails the length check rather than matching on
            // leftover bytes.
            return fs.Read(magic) == 4 && magic[0] == (byte)'P' && magic[1] == (byte)'K' &&
                magic[2] == 3 && magic[3] == 4;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Waits for the running app to close, swaps the bundle in (the old copy via
    /// .old), clears the quarantine flag, signs ad hoc when needed, removes the zip and
    /// reopens the app with --updated.</summary>
    internal static string MacSwapScript(int pid, string zip, string bundle) =>
        "#!/bin/bash\n# PVersion update: wait for the app to close, swap the bundle, open the new one.\n" +
        $"while kill -0 {pid} 2>/dev/null; do sleep 0.5; done\n" +
        "TMP=$(mktemp -d)\n" +
        $"/usr/bin/ditto -x -k {ShellQuote(zip)} \"$TMP\" || exit 1\n" +
        "NEW=$(find \"$TMP\" -maxdepth 1 -name \"*.app\" | head -n 1)\n[ -n \"$NEW\" ] || exit 1\n" +
        $"rm -rf {ShellQuote(bundle)}.old\n" +
        $"mv {ShellQuote(bundle)} {ShellQuote(bundle)}.old && mv \"$NEW\" {ShellQuote(bundle)} && rm -rf {ShellQuote(bundle)}.old\n" +
        $"/usr/bin/xattr -dr com.apple.quarantine {ShellQuote(bundle)} 2>/dev/null\n" +
        "# Until the app carries a Developer ID signature, a Mac starts it only signed on the spot (ad hoc).\n" +
        $"/usr/bin/codesign --verify {ShellQuote(bundle)} 2>/dev/null || /usr/bin/codesign --force --deep --sign - {ShellQuote(bundle)}\n" +
        $"rm -rf \"$TMP\" {ShellQuote(zip)}\n" +
        $"open {ShellQuote(bundle)} --args --updated";

    /// <summary>
    /// Wraps in single quotes and rewrites each embedded quote as '\'' so paths with spaces or
    /// quotes reach bash literally.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>Inno setup switches for the app's own silent update.</summary>
    internal static string SetupArguments(string lang) =>
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /update=1 /lang=" + lang;

    /// <summary>
    /// The expected hash is compared as hex with case ignored, so upper- and lower-case manifest
    /// values both match.
    /// </summary>
    private static async Task<bool> HashOk(string file, string expected, CancellationToken ct)
    {
        await using var fs = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
