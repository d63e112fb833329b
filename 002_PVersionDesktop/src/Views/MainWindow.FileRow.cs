/*
 * Builds the row template for the Files list in code. Each file tile becomes a seven-column grid
 * whose thumbnail, name, status pill and text cells bind by path to the tile's properties. A
 * context menu offers open, history, reveal-in-folder and delete. Each menu item's visibility
 * binds to the tile, while its command comes from the DataContext of the enclosing ListBox, so
 * rows only get working commands when they are hosted in a ListBox.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using Avalonia;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The file row of the Files list.</summary>
    public static IDataTemplate FileRowTemplate { get; } =
        new FuncDataTemplate<MainViewModel.FileTile>((_, _) => BuildFileRow(null!));

    private static Control BuildFileRow(IServiceProvider serviceProvider)
    {
        // Columns are thumbnail, gap, name, revision, size, locked-by and location. Width left
        // after the fixed 136 px is split 2.4:1:1.4:1.4. For example, 620 px left over gives 240,
        // 100, 140 and 140.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,12,2.4*,*,80,1.4*,1.4*")
        };
        row.Bind(Visual.OpacityProperty, new Binding("Dim"));
        // A transparent brush, rather than no background, makes the whole row hit-testable, so a
        // right-click in the empty space between cells still opens the menu.
        row.Background = new ImmutableSolidColorBrush(0x00FFFFFF);

        var menu = new ContextMenu();
        row.ContextMenu = menu;
        // An empty Binding passes the tile itself as the command parameter. History passes
        // DepotPath and reveal passes Local.
        menu.Items.Add(CreateRowMenuItem(new TExtension("Aç").ProvideValue(serviceProvider), "CanOpen", "OpenFileCommand", new Binding()));
        menu.Items.Add(CreateRowMenuItem(new TExtension("Geçmiş").ProvideValue(serviceProvider), "CanHistory", "ShowHistoryCommand", new Binding("DepotPath")));
        menu.Items.Add(CreateRowMenuItem(new TExtension("Klasörde göster").ProvideValue(serviceProvider), "Here", "RevealInExplorerCommand", new Binding("Local")));
        // The delete item's header and the commands come from the ListBox's DataContext, while visibility
        // and parameters bind to the row item itself.
        menu.Items.Add(CreateRowMenuItem(FromListBox("DeleteMenuText"), "CanDelete", "AskDeleteCommand", new Binding()));

        // No column is set, so the thumbnail sits in column 0.
        var thumb = new ThumbBox
        {
            Width = 36,
            Height = 36
        };
        thumb.Bind(ThumbBox.LocalProperty, new Binding("Local"));
        thumb.Px = 128;
        row.Children.Add(thumb);

        var nameDock = new DockPanel();
        Grid.SetColumn(nameDock, 2);

        // The pill is docked right and added before the name, so the name fills the remaining
        // space and is the part that gets ellipsized.
        var pill = new Border();
        DockPanel.SetDock(pill, Dock.Right);
        pill.Classes.Add("pill");
        // Each class is present only while its flag is true, and styles keyed on these classes
        // decide the pill's look.
        pill.BindClass("draft", new Binding("IsDraft"), null);
        pill.BindClass("review", new Binding("IsReview"), null);
        pill.BindClass("approved", new Binding("IsApproved"), null);
        pill.BindClass("changes", new Binding("IsChanges"), null);
        pill.Margin = new Thickness(6, 0, 6, 0);
        pill.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        pill.Bind(ToolTip.TipProperty, new Binding("StatusText"));
        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        pill.Child = statusText;
        nameDock.Children.Add(pill);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.FontWeight = FontWeight.Medium;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        nameDock.Children.Add(nameText);

        row.Children.Add(nameDock);

        // RevText, SizeText and Where are muted, and LockedBy and Where are trimmed with an
        // ellipsis.
        row.Children.Add(CreateRowCell(3, "RevText", true, false));
        row.Children.Add(CreateRowCell(4, "SizeText", true, false));
        row.Children.Add(CreateRowCell(5, "LockedBy", false, true));
        row.Children.Add(CreateRowCell(6, "Where", true, true));

        return row;
    }

    private static MenuItem CreateRowMenuItem(object header, string visibleProperty, string commandProperty, IBinding parameter)
    {
        var item = new MenuItem();
        // TExtension yields a plain value, which is set directly. The delete header is a binding,
        // so it must be bound instead of assigned.
        if (header is IBinding headerBinding)
            item.Bind(MenuItem.HeaderProperty, headerBinding);
        else
            item.Header = header;
        item.Bind(Visual.IsVisibleProperty, new Binding(visibleProperty));
        item.Bind(MenuItem.CommandProperty, FromListBox(commandProperty));
        item.Bind(MenuItem.CommandParameterProperty, parameter);
        return item;
    }

    /// <summary>
    /// Menu items bind relative to the ListBox ancestor; this depends on the row being hosted
    /// inside a ListBox, and the binding yields no value otherwise. The ancestor is looked up in
    /// the logical tree, since the context menu lives in a popup outside the visual tree.
    /// </summary>
    private static Binding FromListBox(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical }
    };

    /// <summary>
    /// Creates a centered text cell bound to the tile property path in the given grid column. The
    /// muted flag adds the "muted" style class, and the trim flag turns on ellipsis trimming.
    /// </summary>
    private static TextBlock CreateRowCell(int column, string path, bool muted, bool trim)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, column);
        if (muted)
            cell.Classes.Add("muted");
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        cell.VerticalAlignment = VerticalAlignment.Center;
        if (trim)
            cell.TextTrimming = TextTrimming.CharacterEllipsis;
        return cell;
    }
}
