using System.Diagnostics;

namespace PVersion.Desktop.Services;

/// <summary>What differs between the operating systems the app runs on.</summary>
public static class Os
{
    public static bool Mac => OperatingSystem.IsMacOS();

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The key of this system in the console's download lists.</summary>
    public static string DownloadName =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";

    /// <summary>
    /// Set (PVERSION_MACHINE) when one user works on several computers, so each gets its own workspace;
    /// empty otherwise.
    /// </summary>
    public static string MachineTag { get; } = Environment.GetEnvironmentVariable("PVERSION_MACHINE")?.Trim() ?? "";

    /// <summary>A path written the Windows way: a drive letter or a UNC share.</summary>
    public static bool LooksWindows(string path) =>
        path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' || path.StartsWith(@"\\", StringComparison.Ordinal);

    public static bool Start(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            return p != null;
        }
        catch (Exception e)
        {
            AppLog.Write($"{file} başlatılamadı: {e.Message}");
            return false;
        }
    }
}
