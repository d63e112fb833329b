/*
 * Builds in code the visual row for each item of a conflict list: a six-column grid with a warning
 * icon, the item's name, folder and advice text, and two action buttons. The template property
 * wraps the builder, so each item gets its own fresh row. Text columns bind to the row item's
 * properties. Both buttons instead take their commands from the nearest ItemsControl's DataContext
 * and pass the row item as the parameter, so the command knows which conflict was picked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>A row of the "also on the server" list.</summary>
    public static IDataTemplate ConflictRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildConflictRow(null!));

    /// <summary>
    /// Builds one conflict row. Its bindings expect the item to expose Name, DepotPath,
    /// Folder and Advice.
    /// </summary>
    private static Control BuildConflictRow(IServiceProvider serviceProvider)
    {
        // Column 0 is a fixed 22 px for the icon. Name, folder and advice split the star space
        // 2:2:3, so with 700 px left they get 200, 200 and 300. The two Auto columns size to the
        // buttons, so the buttons keep their full width while the text trims.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,2*,2*,3*,Auto,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var icon = new PackIconLucide
        {
            Kind = PackIconLucideKind.CircleArrowUp,
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Classes.Add("warn");
        // The icon gets no Grid.SetColumn call, so it stays in the default column 0.
        grid.Children.Add(icon);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(nameText);
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name may be cut off with an ellipsis, so the tooltip carries the full depot path.
        nameText.Bind(ToolTip.TipProperty, new Binding("DepotPath"));

        var detailText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        grid.Children.Add(detailText);
        Grid.SetColumn(detailText, 2);
        detailText.Classes.Add("faint");
        detailText.Bind(TextBlock.TextProperty, new Binding("Folder"));

        var reasonText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        grid.Children.Add(reasonText);
        Grid.SetColumn(reasonText, 3);
        reasonText.Classes.Add("warn");
        reasonText.Bind(TextBlock.TextProperty, new Binding("Advice"));
        // Advice is bound to the tooltip as well, so the full text can still be read when the
        // column trims it.
        reasonText.Bind(ToolTip.TipProperty, new Binding("Advice"));

        var takeServerButton = new Button
        {
            Margin = new Thickness(8, 0, 0, 0)
        };
        grid.Children.Add(takeServerButton);
        Grid.SetColumn(takeServerButton, 4);
        takeServerButton.Classes.Add("row");
        takeServerButton.Content = new TExtension("Sunucudakini al").ProvideValue(serviceProvider);
        // The row's own DataContext is the conflict item, so the command path has to climb to the
        // ItemsControl's DataContext.
        takeServerButton.Bind(Button.CommandProperty, new Binding("DataContext.TakeServerCopyCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A Binding with no path binds to the DataContext itself, so the parameter is the whole
        // row item.
        takeServerButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(takeServerButton, new TExtension("Senin kopyan PVersion yedek klasörüne alınır, yerine sunucudaki gelir").ProvideValue(serviceProvider));

        var sendMineButton = new Button
        {
            Margin = new Thickness(4, 0, 0, 0)
        };
        grid.Children.Add(sendMineButton);
        Grid.SetColumn(sendMineButton, 5);
        sendMineButton.Classes.Add("row");
        sendMineButton.Content = new TExtension("Benimkini gönder").ProvideValue(serviceProvider);
        // This uses the same ancestor lookup and parameter pattern as the take-server button, but
        // for the keep-local command.
        sendMineButton.Bind(Button.CommandProperty, new Binding("DataContext.KeepLocalCopyCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        sendMineButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(sendMineButton, new TExtension("Senin kopyan değişikliklerine alınır; gönderince sunucudakinin üstüne yazılır, eskisi geçmişte kalır").ProvideValue(serviceProvider));

        return grid;
    }
}
