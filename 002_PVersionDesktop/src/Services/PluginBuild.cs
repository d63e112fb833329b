using System.Diagnostics;
using System.IO.Compression;

namespace PVersion.Desktop.Services;

/// <summary>
/// The Unreal plugin's packages on this computer: downloaded ones (<see cref="DownloadRoot"/>) and ones built here
/// (<see cref="CacheRoot"/>), each in a folder per engine version holding PVersion/.
/// </summary>
public static partial class PluginBuild
{
    public static string DownloadRoot => Path.Combine(AppSettings.Dir, "plugin-packages");

    public static string CacheRoot => Path.Combine(AppSettings.Dir, "plugin-builds");

    /// <summary>The folder a package for this engine version lives in: "5.4" for 5.4 and 5.4.1 alike.</summary>
    public static string Folder(string engine) => UnrealVersion.Parse(engine)?.Short ?? engine;

    /// <summary>The package is complete: its .uplugin and at least one compiled Win64 library.</summary>
    public static bool Built(string pkgDir)
    {
        var bin = Path.Combine(pkgDir, "Binaries", "Win64");
        return File.Exists(Path.Combine(pkgDir, UnrealPlugin.Name + ".uplugin"))
               && Directory.Exists(bin) && Directory.EnumerateFiles(bin, "*.dll").Any();
    }

    /// <summary>
    /// Unpacks a package zip to &lt;root&gt;/&lt;Folder(engine)&gt;/PVersion, replacing what was there; the zip may hold
    /// the PVersion folder or its contents. False when it holds no complete package.
    /// </summary>
    public static bool Unpack(string zip, string engine, string? downloadRoot)
    {
        var intake = Path.Combine(downloadRoot ?? DownloadRoot, Folder(engine));
        var pkg = Path.Combine(intake, UnrealPlugin.Name);
        var tmp = Path.Combine(intake, ".unpack-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(zip, tmp);
            var inner = Path.Combine(tmp, UnrealPlugin.Name);
            var from = File.Exists(Path.Combine(tmp, UnrealPlugin.Name + ".uplugin")) ? tmp : inner;
            if (!Built(from)) { AppLog.Write("eklenti paketi eksik: " + Path.GetFileName(zip)); return false; }
            if (Directory.Exists(pkg)) Wipe(pkg);
            Directory.Move(from, pkg);
            return true;
        }
        catch (Exception e)
        {
            AppLog.Write("eklenti paketi açılamadı: " + e.Message);
            return false;
        }
        finally { try { if (Directory.Exists(tmp)) Wipe(tmp); } catch { } }
    }

    /// <summary>Deletes a folder and everything in it, read-only files too. Throws when it can't.</summary>
    public static void Wipe(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(dir, true);
    }

    /// <summary>The Visual Studio (or Build Tools) install with the C++ tools a plugin build needs; null when none.</summary>
    public static string? VisualStudio()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var vswhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio", "Installer", "vswhere.exe");
        if (!File.Exists(vswhere)) return null;
        try
        {
            var psi = new ProcessStartInfo(vswhere) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in new[] { "-latest", "-products", "*", "-requires", "Microsoft.VisualStudio.Component.VC.Tools.x86.x64", "-property", "installationPath" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var path = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return path.Length > 0 && Directory.Exists(path) ? path : null;
        }
        catch { return null; }
    }
}
