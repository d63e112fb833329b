/*
 * A window that hides instead of closing, and clears the view model's history-open flag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PVersion.Desktop.Views;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
        // Cancelling the close keeps the window alive, so it can be shown again.
        Closing += (_, e) => { e.Cancel = true; Hide(); if (DataContext is ViewModels.MainViewModel vm) vm.HistoryOpen = false; };
    }
}
