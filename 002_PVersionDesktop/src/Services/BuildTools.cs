/*
 * Fetches the Visual Studio Build Tools bootstrapper over HTTPS, checks its Authenticode signature
 * and Microsoft signer, runs it elevated with a fixed component list, then turns the exit code and
 * a detection probe into an Outcome. Install is the entry point: it downloads through
 * Steps.Download and passes the file to InstallFrom, which verifies, runs and interprets the
 * result. Steps bundles the URL, the target path and four delegates, so each stage can be swapped;
 * by default they point at this class's own Download, Verify and RunProcess and at
 * PluginBuild.VisualStudio. Failures come back as an Outcome. Cancellation through the token is
 * rethrown instead.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace PVersion.Desktop.Services;

/// Visual Studio Build Tools, installed with the VCTools workload.
public static class BuildTools
{
    public const string BootstrapperUrl = "https://aka.ms/vs/17/release/vs_buildtools.exe";

    /// Where the bootstrapper is downloaded to.
    public static string BootstrapperPath => Path.Combine(AppSettings.Dir, "tools", "vs_buildtools.exe");

    /// The workload plus the toolset, the Windows SDK and the .NET Framework 4.8 SDK.
    public static readonly string[] Components = {
        "Microsoft.VisualStudio.Workload.VCTools",
        "Microsoft.VisualStudio.Component.VC.Tools.x86.x64",
        "Microsoft.VisualStudio.Component.Windows11SDK.22621",
        "Microsoft.Net.Component.4.8.SDK",
    };

    /// <summary>
    /// With the four Components this builds 13 items: four fixed flags, then --add and the
    /// component id for each of the four, then --includeRecommended. --wait keeps the bootstrapper
    /// running until the install ends, so the exit code awaited by RunProcess belongs to the
    /// install.
    /// </summary>
    public static IReadOnlyList<string> Arguments()
    {
        var args = new List<string> { "--passive", "--wait", "--norestart", "--nocache" };
        foreach (var c in Components) { args.Add("--add"); args.Add(c); }
        args.Add("--includeRecommended");
        return args;
    }

    /// <summary>
    /// The same text is passed to the process by StartInfo and written to the log by InstallFrom,
    /// so both always match.
    /// </summary>
    public static string ArgumentText => string.Join(' ', Arguments());

    /// Runs the file elevated, from its own directory.
    public static ProcessStartInfo StartInfo(string file) => new(file, ArgumentText)
    {
        UseShellExecute = true,
        Verb = "runas",
        WorkingDirectory = Path.GetDirectoryName(file) ?? "",
    };

    /// Where the bootstrapper writes its logs: %TEMP%\dd_setup_<time>_<sessionId>.log.
    public static string LogHint => Path.Combine(Path.GetTempPath(), "dd_*.log");

    /// <summary>
    /// Same shape as RunProcess, so Steps.Run can be replaced without starting a real process.
    /// </summary>
    public delegate Task<int> Runner(ProcessStartInfo psi, CancellationToken ct);

    public static async Task<int> RunProcess(ProcessStartInfo psi, CancellationToken ct)
    {
        // A null from Process.Start means no process handle came back; the exception becomes a
        // Failed outcome in InstallFrom.
        using var p = Process.Start(psi)
            ?? throw new InvalidOperationException(L.T("kurulum başlatılamadı"));
        // Cancelling stops only this wait and throws; nothing here ends the started process.
        await p.WaitForExitAsync(ct);
        return p.ExitCode;
    }

    /// The steps an install goes through; each one can be replaced.
    public sealed class Steps
    {
        public string Url { get; init; } = BootstrapperUrl;
        public string File { get; init; } = BootstrapperPath;

        /// <summary>
        /// Receives url, file, progress and token in that order, matching the parameters of the
        /// static Download.
        /// </summary>
        public Func<string, string, IProgress<int>, CancellationToken, Task> Download { get; init; } = BuildTools.Download;

        /// <summary>
        /// Goes through a lambda so the default revocation checking of the static Verify applies.
        /// Null means trusted; any string is the reason for refusal.
        /// </summary>
        public Func<string, string?> Verify { get; init; } = f => BuildTools.Verify(f);

        public Runner Run { get; init; } = RunProcess;

        /// <summary>
        /// A null result means no usable toolset was found; InstallFrom turns that into NotFound
        /// even after a successful exit code.
        /// </summary>
        public Func<string?> Detect { get; init; } = () => PluginBuild.VisualStudio();
    }

    /// <summary>
    /// DownloadFailed comes from Install; NotTrusted, Declined, NotFound and Installed come from
    /// InstallFrom. Failed covers both a launch exception and any exit code other than 0 or 3010.
    /// </summary>
    public enum Result
    {
        Installed,
        DownloadFailed,
        NotTrusted,
        Declined,
        Failed,
        NotFound,
    }

    public sealed record Outcome(
        Result Result,
        int ExitCode,
        bool RestartNeeded,
        string? VisualStudio,
        string Message)
    {
        /// <summary>
        /// InstallFrom only builds Installed together with a non-null VisualStudio path, so on that
        /// path Ok equals Result == Installed.
        /// </summary>
        public bool Ok => Result == Result.Installed && VisualStudio is not null;
    }

    public static async Task<Outcome> Install(
        IProgress<int> download, Action installing, CancellationToken ct, Steps? steps = null)
    {
        var s = steps ?? new Steps();

        try
        {
            // If s.File has no directory part, GetDirectoryName gives null and CreateDirectory
            // throws; the catch below reports that as DownloadFailed.
            Directory.CreateDirectory(Path.GetDirectoryName(s.File)!);
            // A cancellation exception not caused by ct, such as a timeout, does not match the
            // rethrow filter and ends up as DownloadFailed.
            await s.Download(s.Url, s.File, download, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            AppLog.Write("derleme araçları indirilemedi: " + ex.Message);
            TryDelete(s.File);
            // Removes the partial file that Download writes before moving it into place.
            TryDelete(s.File + ".tmp");
            return new Outcome(Result.DownloadFailed, -1, false, null,
                L.T("Derleme araçlarının kurulum dosyası indirilemedi: {0}", ex.Message));
        }
        return await InstallFrom(s.File, s, installing, ct);
    }

    internal static async Task<Outcome> InstallFrom(string file, Steps s, Action? installing, CancellationToken ct)
    {
        // A file that does not verify is deleted, not run.
        var reason = s.Verify(file);
        // Verification runs before anything is executed, so a refused file never reaches s.Run.
        if (reason is not null)
        {
            AppLog.Write($"derleme araçları: imza doğrulanamadı ({reason}), dosya silindi: {file}");
            TryDelete(file);
            return new Outcome(Result.NotTrusted, -1, false, null,
                L.T("İndirilen kurulum dosyasının Microsoft imzası doğrulanamadı; dosya silindi, kurulum yapılmadı. ({0})", reason));
        }

        // Runs only after verification passed and before the elevation prompt can appear.
        installing?.Invoke();
        int code;
        try
        {
            AppLog.Write($"derleme araçları kuruluyor: {file} {ArgumentText}");
            // StartInfo uses the file argument, not s.File. Install passes s.File, so the two
            // agree on that path.
            code = await s.Run(StartInfo(file), ct);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The elevation prompt was cancelled.
            AppLog.Write("derleme araçları: yönetici izni verilmedi");
            return new Outcome(Result.Declined, 1223, false, null, L.T("Yönetici izni verilmedi; derleme araçları kurulmadı. Yeniden denemek için Kur'a bas."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Write("derleme araçları başlatılamadı: " + ex.Message);
            return new Outcome(Result.Failed, -1, false, null,
                L.T("Derleme araçlarının kurulumu başlatılamadı: {0}", ex.Message));
        }

        AppLog.Write($"derleme araçları kurulumu: çıkış kodu {code}");
        // 0: done. 3010: done, but Windows wants a restart; the toolset may still be usable.
        switch (code)
        {
            case 0 or 3010:
                // 3010 is not a failure: it still gives Installed or NotFound, only with
                // RestartNeeded set.
                bool restart = code == 3010;
                // The bootstrapper is deleted only after exit code 0 or 3010. After any other exit
                // code it stays on disk.
                TryDelete(file);
                // Detection runs after the install, so a toolset that needs a restart before it
                // can be found yields NotFound with the restart message.
                var vs = s.Detect();
                if (vs is null)
                {
                    // Installed but still nothing found: do not offer to build.
                    return new Outcome(Result.NotFound, code, restart, null,
                        restart
                            ? L.T("Derleme araçları kuruldu ama Windows yeniden başlatılmak istiyor; yeniden başlatıp tekrar dene.")
                            : L.T("Kurulum bitti ama C++ derleme araçları bulunamadı. Kurulum kayıtları: {0}", LogHint));
                }
                return new Outcome(Result.Installed, code, restart, vs,
                    restart
                        ? L.T("Derleme araçları kuruldu. Windows yeniden başlatma isteyebilir; derleme şimdi deneniyor.")
                        : L.T("Derleme araçları kuruldu."));

            default:
                // Two exit codes get an extra explanatory sentence; every other code gets only the
                // code number and the log location.
                string known = code switch
                {
                    1602 => " " + L.T("Kurulum Microsoft'un penceresinden iptal edildi."),
                    1618 => " " + L.T("Bilgisayarda başka bir kurulum sürüyor; o bitince yeniden dene."),
                    _ => "",
                };
                return new Outcome(Result.Failed, code, false, null,
                    L.T("Derleme araçlarının kurulumu {0} koduyla bitti.", code) + known + " " + L.T("Kurulum kayıtları: {0}", LogHint));
        }
    }

    private static void TryDelete(string file)
    {
        // Any failure to delete is ignored, so cleanup never replaces the outcome being returned.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    [System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
    /// <summary>
    /// The WTD_* values are passed unchanged into WINTRUST_DATA by WinTrust; the revocation flags
    /// depend on its revocation argument.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0x00000000;
    private const uint WTD_REVOKE_WHOLECHAIN = 0x00000001;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 0x00000001;
    private const uint WTD_STATEACTION_CLOSE = 0x00000002;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;

    /// <summary>
    /// The action id passed by reference to both WinVerifyTrust calls in WinTrust.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// Downloads to a temporary file with percent progress, then moves it into place.
    public static async Task Download(
        string url, string file, IProgress<int> progress, CancellationToken ct)
    {
        // HTTPS only, also after redirects.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("HTTPS only: " + url);

        using var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 10 };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // After redirects, RequestMessage holds the final request, so this refuses a chain that
        // ended on a non-HTTPS address, even when the first URL passed the check above.
        if (resp.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("redirected away from HTTPS: " + resp.RequestMessage?.RequestUri);
        resp.EnsureSuccessStatusCode();

        // A missing Content-Length becomes -1. With a total of 0 or less, no progress is reported
        // and no division by zero happens.
        long total = resp.Content.Headers.ContentLength ?? -1;
        var tmp = file + ".tmp";
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(tmp))
        {
            var buf = new byte[65536];
            long done = 0;
            int last = -1;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Reports only when the whole percent changes: with a total of 1,000,000 bytes,
                // the first 65,536-byte chunk gives 6 and the second gives 13. done*100 is
                // computed in long, so large files do not overflow.
                if (total > 0 && (int)(done * 100 / total) != last)
                {
                    last = (int)(done * 100 / total);
                    progress?.Report(last);
                }
            }
        }
        // The final path only receives a complete download; an exception before this line leaves
        // just the .tmp file, which Install deletes.
        File.Move(tmp, file, overwrite: true);
    }

    /// WinVerifyTrust over the file, with revocation by default. Returns null when the
    /// file is trusted and signed by Microsoft, otherwise the reason.
    public static string? Verify(string file, bool revocation = true)
    {
        try
        {
            // The checks run in order: the file exists, WinVerifyTrust returns 0, then the signer
            // is Microsoft. The first failure is returned as the reason.
            if (!File.Exists(file)) return "file not found";

            int hr = WinTrust(file, revocation);
            // X8 prints negative HRESULTs as their 32-bit pattern, for example -1 becomes
            // 0xFFFFFFFF.
            if (hr != 0) return $"WinVerifyTrust 0x{hr:X8}";

            // Reads the signer certificate embedded in the file's signature, and wraps it so that
            // SubjectName can be read.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return IsMicrosoft(cert) ? null : "signer: " + cert.Subject;
        }
        catch (Exception ex)
        {
            // Any exception becomes the reason string, so the default Verify reports errors by its
            // return value.
            return ex.Message;
        }
    }

    public static bool IsMicrosoft(X509Certificate2 cert)
    {
        foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // Multi-valued RDNs have no single element to compare, so they are skipped.
            if (rdn.HasMultipleElements) continue;
            if (rdn.GetSingleElementType().Value == "2.5.4.10" &&
                rdn.GetSingleElementValue() == "Microsoft Corporation")
                return true;
        }
        return false;
    }

    private static int WinTrust(string file, bool revocation)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = file,
        };
        // WINTRUST_DATA.pFile must point at unmanaged memory, so the file info is copied into an
        // HGlobal block.
        IntPtr infoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
            System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // This also marshals the path as an unmanaged wide string, which DestroyStructure
            // frees later.
            System.Runtime.InteropServices.Marshal.StructureToPtr(info, infoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = revocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = infoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = revocation ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT : 0,
            };

            var action = GenericVerifyV2;
            // data is passed by reference, so the state handle filled in by the verify call is
            // still present for the close call.
            int hr = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // The close call releases that state; its return value is ignored, and hr from the
            // verify call is the result.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            return hr;
        }
        finally
        {
            // Frees the marshalled path string first; freeing the block before it would lose the
            // pointer to that string.
            System.Runtime.InteropServices.Marshal.DestroyStructure<WINTRUST_FILE_INFO>(infoPtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(infoPtr);
        }
    }

}
