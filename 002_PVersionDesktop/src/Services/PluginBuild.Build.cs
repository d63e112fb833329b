using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

/// <summary>
/// Building the Unreal plugin on this computer for the project's engine: Unreal's own build tool (RunUAT BuildPlugin)
/// compiles the plugin source that ships beside the app; the result is kept in <see cref="CacheRoot"/>.
/// </summary>
public static partial class PluginBuild
{
    public sealed record Target(string Version, string EngineDir);

    public sealed record Plan(string Tool, string Plugin, string Package, string WorkDir, string Log);

    public sealed record Outcome(bool Ok, int ExitCode, TimeSpan Duration, string Log, bool Stopped = false,
        bool TimedOut = false, bool Retryable = false)
    {
        public bool UhtCrash { get; init; }
    }

    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(30);

    /// <summary>Where the plugin's source ships beside the app.</summary>
    public static string SourceDir => Path.Combine(UnrealPlugin.PackagesDir, "Source", UnrealPlugin.Name);

    public static string VsMissingText => L.T("Derlemek için Visual Studio gerekli. Visual Studio 2022 Community'yi kur; kurulumda 'Game development with C++' iş yükünü seç, sağda 'MSVC v143', 'Windows 11 SDK' ve '.NET Framework 4.8 SDK' işaretli olsun. Bitince yeniden dene.");

    /// <summary>The installed engine the project at <paramref name="root"/> opens with, or why there is none.</summary>
    public static (Target? Target, string? Reason) Resolve(string root, IEnumerable<UnrealTools.Install>? installs)
    {
        var uproject = UnrealTools.ProjectFile(root);
        if (uproject == null) return (null, L.T("klasörde Unreal projesi (.uproject) yok"));
        var association = UnrealTools.Association(uproject)?.Trim() ?? "";
        if (!Regex.IsMatch(association, @"^\d+\.\d+(\.\d+)?$"))
            return (null, L.T("Bu proje kaynak koddan derlenmiş bir Unreal kullanıyor; eklenti şimdilik yalnızca Epic Games Launcher'dan kurulan Unreal sürümleri için derlenir."));
        var dir = UnrealTools.EngineDirFor(association, installs ?? UnrealTools.Installs());
        if (dir == null) return (null, L.T("Unreal {0} bu bilgisayarda bulunamadı; Epic Games Launcher'dan kurulu olmalı.", association));
        return (new Target(Folder(association), dir), null);
    }

    /// <summary>A complete package for this engine version built here before, else one downloaded; null when neither.</summary>
    public static string? Cached(string version, string? cacheRoot, string? downloadRoot) =>
        new[] { cacheRoot ?? CacheRoot, downloadRoot ?? DownloadRoot }
            .Select(r => Path.Combine(r, Folder(version), UnrealPlugin.Name))
            .FirstOrDefault(Built);

    public static Plan MakePlan(string engineDir, string version, string? sourceDir, string? workRoot)
    {
        var work = Path.Combine(workRoot ?? Path.Combine(AppSettings.Dir, "plugin-work"), Folder(version));
        var tool = Path.Combine(engineDir, "Engine", "Build", "BatchFiles", OperatingSystem.IsWindows() ? "RunUAT.bat" : "RunUAT.sh");
        return new Plan(tool, Path.Combine(sourceDir ?? SourceDir, UnrealPlugin.Name + ".uplugin"),
            Path.Combine(work, "Package", UnrealPlugin.Name), work, Path.Combine(work, "build.log"));
    }

    /// <summary>Build jobs for an attempt: all cores first, then fewer each time Unreal's tool crashed.</summary>
    public static int CpusFor(int attempt) => Math.Max(1, Environment.ProcessorCount >> Math.Max(0, attempt - 1));

    /// <summary>
    /// Runs the build, writing everything it prints to the plan's log. <paramref name="start"/> replaces starting the
    /// process (it gets the start info, a line sink and the token, and returns the exit code).
    /// </summary>
    public static async Task<Outcome> Run(Plan plan, IProgress<string>? progress, CancellationToken ct,
        Func<ProcessStartInfo, Action<string>, CancellationToken, Task<int>>? start, int cpus)
    {
        var began = DateTime.UtcNow;
        Directory.CreateDirectory(plan.WorkDir);
        if (!File.Exists(plan.Plugin)) throw new FileNotFoundException(L.T("Eklentinin kaynağı uygulamanın yanında yok: {0}", plan.Plugin));
        if (start == null && !File.Exists(plan.Tool)) throw new FileNotFoundException(L.T("Derleme aracı bulunamadı: {0}", plan.Tool));
        if (Directory.Exists(plan.Package)) Wipe(plan.Package);

        var psi = new ProcessStartInfo(plan.Tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "BuildPlugin", "-Plugin=" + plan.Plugin, "-Package=" + plan.Package, "-Rocket", "-MaxParallelActions=" + cpus })
            psi.ArgumentList.Add(a);

        using var log = new StreamWriter(plan.Log, false) { AutoFlush = true };
        var gate = new object();
        void Line(string l)
        {
            lock (gate) log.WriteLine(l);
            if (l.Trim().Length > 0) progress?.Report(l.Trim());
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Limit);
        int code;
        try { code = await (start ?? StartProcess)(psi, Line, limit.Token); }
        catch (OperationCanceledException)
        {
            return new Outcome(false, -1, DateTime.UtcNow - began, plan.Log, Stopped: ct.IsCancellationRequested, TimedOut: !ct.IsCancellationRequested);
        }
        log.Close();
        var text = File.ReadAllText(plan.Log);
        var uht = code != 0 && text.Contains("UnrealHeaderTool", StringComparison.OrdinalIgnoreCase)
                  && Regex.IsMatch(text, @"crash|unhandled exception|access violation", RegexOptions.IgnoreCase);
        return new Outcome(code == 0 && Built(plan.Package), code, DateTime.UtcNow - began, plan.Log, Retryable: uht) { UhtCrash = uht };
    }

    private static async Task<int> StartProcess(ProcessStartInfo psi, Action<string> line, CancellationToken ct)
    {
        using var p = Process.Start(psi)!;
        using var stop = ct.Register(() => { try { p.Kill(true); } catch { } });
        p.OutputDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await p.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        return p.ExitCode;
    }

    /// <summary>Keeps a built package as this computer's package for the engine version; returns where it now is.</summary>
    public static string Store(string package, string version, string? cacheRoot)
    {
        var target = Path.Combine(cacheRoot ?? CacheRoot, Folder(version), UnrealPlugin.Name);
        Wipe(target);
        foreach (var f in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(package, f);
            if (UnrealPlugin.Skipped(rel)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, rel))!);
            File.Copy(f, Path.Combine(target, rel), true);
        }
        return target;
    }

    /// <summary>The package as a zip with the PVersion folder at its top.</summary>
    public static string Zip(string package, string zipPath)
    {
        File.Delete(zipPath);
        ZipFile.CreateFromDirectory(package, zipPath, CompressionLevel.Optimal, includeBaseDirectory: true);
        return zipPath;
    }

    /// <summary>Why a build failed, for the settings page; where its log went.</summary>
    public static string FailureNote(Outcome built, bool sent)
    {
        var why = built.TimedOut ? L.T("30 dakikada bitmedi.")
            : built.UhtCrash ? L.T("Unreal'ın derleme aracı (UnrealHeaderTool) çöktü; bu genelde bilgisayardaki başka bir Unreal eklentisinden ya da .NET ortamından kaynaklanır.")
            : LastError(built.Log);
        return L.T("Eklenti derlenemedi (kod {0}). {1}", built.ExitCode, why).Trim() + " "
               + (sent ? L.T("Kayıt konsola gönderildi.") : L.T("Kayıt: {0}", built.Log));
    }

    private static string LastError(string log)
    {
        try { return File.ReadLines(log).LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase))?.Trim() ?? ""; }
        catch { return ""; }
    }
}
