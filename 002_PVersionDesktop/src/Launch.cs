namespace PVersion.Desktop;

internal sealed record Launch(bool RunsHere, bool ShowWindow, bool Splash, bool Updated)
{
    public const string Tray = "--tray";

    /// Güncellemenin ardından açılan örneğe verilen imza.
    public const string AfterUpdate = "--updated";

    /// <summary>
    /// A second instance never runs anything here; it only wakes the running one.
    /// </summary>
    public static Launch From(IReadOnlyCollection<string> args, bool alreadyRunning)
    {
        if (alreadyRunning) return new(RunsHere: false, ShowWindow: false, Splash: false, Updated: false);
        var updated = args.Contains(AfterUpdate);
        // After an update, the window is shown even when "--tray" was also passed.
        var show = updated || !args.Contains(Tray);
        // Pencere kimse görmeyecek halde gitmesin diye açılış ekranı da gösterilmesin.
        return new(RunsHere: true, ShowWindow: show, Splash: show, Updated: updated);
    }
}
