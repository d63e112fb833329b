using System;
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel
{
    internal static TimeSpan BridgeFreshness { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Who has the selected project's content file open, per the bridge.</summary>
    public sealed record OpenedBy(string File, string User, string Path, string Name, bool Locked, string Action);

    /// <summary>What the bridge said about a project: up to date or not, how many changes behind it is,
    /// whether it is connected and busy, who else has files open, and what it said the last time it pulled.</summary>
    public sealed record BridgeStatus(string Project, bool Selected, bool Connected, bool UpToDate, int Behind,
        int Pending, int NameBlocked, IReadOnlyList<string> BlockedFiles,
        IReadOnlyList<OpenedBy> OpenedByOthers, string LastPull,
        string EngineVersion, string AppVersion, bool Busy, string Message, string Tone, string Progress,
        string Phase = "", double Fraction = -1, int Done = 0, int Total = 0, string PhaseText = "");

    internal static TimeSpan PluginRetryAfter { get; set; } = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan UpdateEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan UpdateNotBefore = TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan TeamEnginesEvery = TimeSpan.FromMinutes(15);

    private static readonly TimeSpan ProjectsEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ProjectsNotBefore = TimeSpan.FromMinutes(2);

    public static readonly string[] SettingsSections = { "general", "account", "projects", "unreal", "unity", "blender", "notifications", "updates", "advanced", "about" };


    internal static bool IsUnderRoot(string file, string root)
    {
        // A blank root contains nothing.
        if (string.IsNullOrWhiteSpace(root)) return false;
        // A malformed root makes GetFullPath throw, and that counts as not under it.
        try
        {
            // The root is trimmed of trailing slashes and given exactly one separator, so a root
            // of C:\Proj matches C:\Proj\a.uasset but not C:\Project2\a.uasset, and the root
            // folder itself is never under itself. Case is ignored. The file is compared as given,
            // so it must already be a full path.
            return file.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
