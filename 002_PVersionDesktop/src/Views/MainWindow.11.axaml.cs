using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // In the designer the constructor returns here, so InitializeComponent never runs and the
        // XAML is not loaded.
        if (Design.IsDesignMode) return;
        InitializeComponent();
    }
}
