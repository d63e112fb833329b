using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TestSetup))]
// One Application and one Dispatcher for the whole run, as the program has: a view model shared by several tests
// keeps its background work (folder watcher checks, refreshes) on the UI thread, and under the default per-test
// isolation what is still queued when a test ends is dropped, leaving it half done.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

/// <summary>
/// Points the app's settings folder (XDG_CONFIG_HOME) and home (the trash lives there) at a temporary folder
/// before any test touches them, and runs the app's own App (its themes and styles) on a headless platform that
/// draws with Skia.
/// </summary>
public static class TestSetup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pversion-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<PVersion.Desktop.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A new empty folder of the test's own.</summary>
    public static string Folder()
    {
        var d = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
