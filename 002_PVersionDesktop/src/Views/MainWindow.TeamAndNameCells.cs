/*
 * Builds the DataGrid cell templates in code: a notify button, a warning icon, a pair of row
 * action buttons and a wrapping monospace text. Each static template creates a fresh control for
 * every cell it is asked to build, and the control gets its data only through bindings. Those
 * bindings resolve against the cell's DataContext (the row item) or, through GridCommand, against
 * the commands on the enclosing DataGrid's DataContext. Visible strings go through
 * ApplyTranslated, which looks up a translation key with TExtension.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{

    /// <summary>
    /// The template ignores both the data and the namescope arguments, so the controls built here
    /// read the row only through the bindings set up in their builders.
    /// </summary>
    public static IDataTemplate NotifyCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildNotifyButton());

    public static IDataTemplate WarningCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildWarningIcon());

    public static IDataTemplate RowActionsCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildRowActions());

    public static IDataTemplate MonoTextCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildMonoText());

    /// <summary>
    /// The path starts with "DataContext." because the binding source is the ancestor DataGrid
    /// control itself, not its data. For example, GridCommand("NudgeCommand") resolves to
    /// DataGrid.DataContext.NudgeCommand, so a row button calls the grid-level command instead of a
    /// member of the row item.
    /// </summary>
    private static Binding GridCommand(string commandName) =>
        new Binding($"{nameof(DataContext)}.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(DataGrid)
            }
        };

    private static void ApplyTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue gets a null service provider here. If it returns a binding, the binding is
        // attached so the property follows its source; any other result is written once as a fixed
        // value.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static Control BuildNotifyButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 8, 0)
        };
        button.Classes.Add("row");
        button.Bind(Button.CommandProperty, GridCommand(nameof(MainViewModel.NudgeCommand)));
        // An empty Binding passes the whole row item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ApplyTranslated(button, ToolTip.TipProperty, "Kişinin uygulamasına 'bu dosyayı bekliyorum' bildirimi gider");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        content.Children.Add(new PackIconLucide
        {
            Kind = PackIconLucideKind.Bell,
            Width = 13,
            Height = 13
        });
        var label = new TextBlock();
        ApplyTranslated(label, TextBlock.TextProperty, "Haber ver");
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    private static Control BuildWarningIcon()
    {
        var icon = new PackIconLucide
        {
            Kind = PackIconLucideKind.TriangleAlert,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // No size is set, unlike the 13-pixel icons in the buttons, so the icon's look comes only
        // from the "warn" class and its defaults.
        icon.Classes.Add("warn");
        return icon;
    }

    private static Control BuildRowActions()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var reveal = new Button { Name = "RevealIssue" };
        reveal.Classes.Add("row");
        reveal.Bind(Button.CommandProperty, GridCommand(nameof(MainViewModel.RevealInExplorerCommand)));
        // Unlike the notify and rename buttons, this one sends only the row's FullPath to the
        // command.
        reveal.Bind(Button.CommandParameterProperty, new Binding("FullPath"));

        var revealContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        revealContent.Children.Add(new PackIconLucide
        {
            Kind = PackIconLucideKind.FolderOpen,
            Width = 13,
            Height = 13
        });
        var revealLabel = new TextBlock();
        ApplyTranslated(revealLabel, TextBlock.TextProperty, "Klasörde göster");
        revealContent.Children.Add(revealLabel);
        reveal.Content = revealContent;
        panel.Children.Add(reveal);

        var rename = new Button();
        rename.Classes.Add("row");
        // The content is a translated string rather than an icon-and-label panel, so this button
        // shows text only.
        ApplyTranslated(rename, ContentControl.ContentProperty, "Yeniden adlandır");
        // Rows whose CanRenameHere is false hide the button instead of disabling it, so the remaining
        // buttons stay packed to the right.
        rename.Bind(Visual.IsVisibleProperty, new Binding("CanRenameHere"));
        rename.Bind(Button.CommandProperty, GridCommand(nameof(MainViewModel.RenameIssueCommand)));
        // Like the notify button, rename receives the whole row item.
        rename.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(rename);

        return panel;
    }

    private static Control BuildMonoText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        text.Classes.Add("mono");
        // Text is bound to the cell's whole DataContext, so the cell shows the item value itself.
        // Wrap lets long values break onto more lines instead of widening the column.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
