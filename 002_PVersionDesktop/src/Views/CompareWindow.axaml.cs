using Avalonia.Controls;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

/// <summary>
/// Yerel vs sunucudaki sürüm karşılaştırma penceresi. Kapatınca gizlenir (yeniden açılabilsin diye).
/// </summary>
public partial class CompareWindow : Window
{
    public CompareWindow()
    {
        InitializeComponent();
        // Cancelling the close keeps this window instance alive so it can be shown again; it only
        // hides.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            Hide();
            // Keeps the main view's open flag in step with the hidden window.
            if (DataContext is MainViewModel vm) vm.CompareOpen = false;
        };
    }
}
