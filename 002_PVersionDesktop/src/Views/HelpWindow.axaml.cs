/*
 * Help window that cancels every close request and hides instead, keeping one reusable instance.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        // Kapatılınca yok etme — gizle (tekrar açmak için).
        Closing += (_, e) =>
        {
            e.Cancel = true;
            Hide();
            // Sets HelpOpen to false on the hide, but only when DataContext is a MainViewModel.
            if (DataContext is MainViewModel vm) vm.HelpOpen = false;
        };
    }
}
