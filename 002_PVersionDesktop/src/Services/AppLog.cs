namespace PVersion.Desktop.Services;

/// <summary>The app's own log: one text file in <see cref="Dir"/>, a timestamped line per entry.</summary>
public static class AppLog
{
    public static string Dir => AppSettings.Dir;

    private static string FilePath => Path.Combine(Dir, "pversion.log");

    private static readonly object Gate = new();

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n");
            }
        }
        catch { }
    }

    /// <summary>The last <paramref name="lines"/> lines of the log, or "" when there is none.</summary>
    public static string Tail(int lines)
    {
        try
        {
            lock (Gate)
                return File.Exists(FilePath) ? string.Join("\n", File.ReadLines(FilePath).TakeLast(lines)) : "";
        }
        catch { return ""; }
    }
}
