/*
 * Builds in code the tile shown for each folder item in the Files grid, exposed as a static data
 * template whose factory calls BuildFolderTile for every item. Each tile is a vertical stack: a
 * square bordered box holding a centered folder icon with an overlaid badge, then the folder's
 * name and note. Sizes come from ThumbSize on the enclosing ListBox's DataContext, while text and
 * badge visibility bind to the item itself.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The folder tile of the Files grid.</summary>
    public static IDataTemplate FolderTileTemplate { get; } =
        new FuncDataTemplate<MainViewModel.FolderTile>((_, _) => BuildFolderTile());

    /// <summary>
    /// The tile's DataContext is the list item, so ThumbSize is read from the enclosing ListBox's
    /// DataContext.
    /// </summary>
    private static Binding ListBoxTileSize() => new Binding($"DataContext.{nameof(MainViewModel.ThumbSize)}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
    };

    private static Control BuildFolderTile()
    {
        var root = new StackPanel { Spacing = 3 };
        // Fixing the stack's width to ThumbSize makes the name and note below trim at the tile's
        // edge instead of widening it.
        root.Bind(Layoutable.WidthProperty, ListBoxTileSize());

        var tile = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        // Height and the root's width share ThumbSize, so the tile stays square.
        tile.Bind(Layoutable.HeightProperty, ListBoxTileSize());
        // Resource observables keep both brushes following resource changes, such as a theme
        // switch, rather than a one-time lookup.
        tile.Bind(Border.BackgroundProperty, tile.GetResourceObservable("PvSidebar"));
        tile.Bind(Border.BorderBrushProperty, tile.GetResourceObservable("PvHairline"));
        root.Children.Add(tile);

        // A Panel puts its children in the same cell, so the badge draws over the icon.
        var tileContent = new Panel();
        tile.Child = tileContent;

        var icon = new PackIconLucide
        {
            Kind = PackIconLucideKind.Folder,
            Width = 40,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Classes.Add("muted");
        tileContent.Children.Add(icon);

        var badge = new Border { Margin = new Thickness(6) };
        badge.Classes.Add("badge");
        // The badge appears only for items whose LocalOnly is true.
        badge.Bind(Visual.IsVisibleProperty, new Binding("LocalOnly"));
        tileContent.Children.Add(badge);

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        // The extension is called directly with no service provider; a binding result is attached,
        // any other value becomes plain text, and null leaves the text empty.
        var localized = new TExtension("Yalnızca burada").ProvideValue(null!);
        if (localized is IBinding localizedBinding)
            badgeText.Bind(TextBlock.TextProperty, localizedBinding);
        else
            badgeText.Text = localized?.ToString();

        var name = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip repeats the full name, since the visible text may be cut with an ellipsis.
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        root.Children.Add(name);

        var version = new TextBlock { FontSize = 11 };
        version.Classes.Add("faint");
        version.Bind(TextBlock.TextProperty, new Binding("Note"));
        root.Children.Add(version);

        return root;
    }
}
