/*
 * Builds, in code, the item template for a list of shelves kept on another computer. Each row
 * docks a button right and an icon left, and a wrapping text fills the rest. The text joins
 * localized labels with runs bound to the item's Machine, Files and When values. The button takes
 * its command from the enclosing list's DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>A row of the "your shelf on another computer" list.</summary>
    public static IDataTemplate PeerShelfRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildPeerShelfRow(null!));

    /// <summary>Başka bilgisayardaki raf satırı: özet ve "bu bilgisayara al" düğmesi.</summary>
    private static Control BuildPeerShelfRow(IServiceProvider services)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

        var receive = new Button();
        row.Children.Add(receive);
        // The button is added first so it claims the right edge before the icon and the text take
        // space; the last child, the text, fills what remains.
        DockPanel.SetDock(receive, Dock.Right);
        receive.Classes.Add("ghost");
        SetLocalized(receive, ContentControl.ContentProperty, "Bu bilgisayara al", services);
        // The row's DataContext is the shelf item, so the command is looked up on the nearest
        // enclosing ItemsControl's DataContext.
        receive.Bind(Button.CommandProperty, new Binding("DataContext.UnshelveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the row's own item as the command parameter.
        receive.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new PackIconLucide();
        row.Children.Add(icon);
        DockPanel.SetDock(icon, Dock.Left);
        icon.Kind = PackIconLucideKind.ArchiveRestore;
        icon.Classes.Add("muted");
        icon.Margin = new Thickness(0, 0, 8, 0);

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        row.Children.Add(text);

        var label = new Run();
        SetLocalized(label, Run.TextProperty, "Başka bilgisayardaki rafın: ", services);
        text.Inlines!.Add(label);

        var peer = new Run { FontWeight = FontWeight.Medium };
        peer.Bind(Run.TextProperty, new Binding("Machine"));
        text.Inlines.Add(peer);

        // This separator is set as literal text and is not looked up through SetLocalized.
        text.Inlines.Add(new Run { Text = " · " });

        var files = new Run();
        files.Bind(Run.TextProperty, new Binding("Files"));
        text.Inlines.Add(files);

        var filesLabel = new Run();
        SetLocalized(filesLabel, Run.TextProperty, " dosya · ", services);
        text.Inlines.Add(filesLabel);

        // The runs read in order: label, Machine, separator, Files, file label, When.
        var time = new Run();
        time.Bind(Run.TextProperty, new Binding("When"));
        text.Inlines.Add(time);

        return row;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        var value = new TExtension(key).ProvideValue(services);
        // A binding result keeps the text following its source; any other value is set once and
        // stays fixed.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
