using Microsoft.Win32;

namespace PVersion.Desktop.Services;

/// <summary>
/// Starting the app in the tray when the user logs in: the Run key on Windows, a LaunchAgent on macOS and an XDG
/// autostart entry elsewhere.
/// </summary>
public static class Autostart
{
    private const string Name = "PVersion";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Run as `dotnet PVersion.Desktop.dll` the process is the dotnet host, which can't start the app by itself: the
    // app host built beside the assembly can.
    private static string Exe => Environment.ProcessPath is { } p && Path.GetFileNameWithoutExtension(p) != "dotnet"
        ? p : Path.Combine(AppContext.BaseDirectory, "PVersion.Desktop" + (OperatingSystem.IsWindows() ? ".exe" : ""));

    private static string Entry => OperatingSystem.IsMacOS()
        ? Path.Combine(Os.Home, "Library", "LaunchAgents", "com.pversion.desktop.plist")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "autostart", "pversion.desktop");

    public static bool IsOn()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name) is string;
            return File.Exists(Entry);
        }
        catch { return false; }
    }

    public static void Set(bool on)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (on) key.SetValue(Name, $"\"{Exe}\" {Launch.Tray}");
                else key.DeleteValue(Name, false);
                return;
            }
            if (!on) { File.Delete(Entry); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(Entry)!);
            File.WriteAllText(Entry, OperatingSystem.IsMacOS()
                ? $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>Label</key><string>com.pversion.desktop</string>" +
                  $"<key>ProgramArguments</key><array><string>{System.Security.SecurityElement.Escape(Exe)}</string><string>{Launch.Tray}</string></array>" +
                  "<key>RunAtLoad</key><true/></dict></plist>\n"
                : $"[Desktop Entry]\nType=Application\nName={Name}\nExec=\"{Exe}\" {Launch.Tray}\nX-GNOME-Autostart-enabled=true\n");
        }
        catch (Exception e) { AppLog.Write("açılışta başlatma ayarlanamadı: " + e.Message); }
    }
}
