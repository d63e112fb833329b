using Avalonia.Controls;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
}
