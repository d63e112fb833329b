using Avalonia.Controls;

namespace PVersion.Desktop.Views;

/// <summary>Açılış ekranı: uygulama yüklenirken görünür, hazır olunca solar.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow() => InitializeComponent();

    /// <summary>
    /// Waits for <paramref name="ready"/>, at most 8 seconds, then fades out. A faulted
    /// <paramref name="ready"/> is thrown to the caller, which logs it.
    /// </summary>
    public async Task WaitAndFadeAsync(Task ready)
    {
        try { await ready.WaitAsync(TimeSpan.FromSeconds(8)); }
        catch (TimeoutException) { }
        finally
        {
            Opacity = 0;
            await Task.Delay(250);
        }
    }
}
