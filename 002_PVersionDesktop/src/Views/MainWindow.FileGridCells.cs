/*
 * Builds, in code, the cells of file-row data grids: each static template on MainWindow calls one
 * builder in the nested FileGridCells class, which returns a new control tree for that cell.
 * Display bindings in those trees have no source, so they resolve against the row's data context
 * (DepotPath, Rev, IsAdd, Name, Folder, Locked and so on). The action buttons instead take their
 * commands from the enclosing DataGrid's data context through GridCommand and pass the row itself
 * as the command parameter. Button text and tooltips go through SetLocalized, which either binds
 * or sets the value it is given.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using Avalonia.Input;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>Cells of the grids of P4Service.FileRow (a server change's files, the team's files).</summary>
    public static IDataTemplate FileThumbCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => FileGridCells.BuildThumbCell(null!));

    /// <summary>
    /// Builds a two-line cell with the row's Name above its Folder.
    /// </summary>
    public static IDataTemplate FileNameCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => FileGridCells.BuildNameCell(null!));

    /// <summary>
    /// Builds the right-aligned history and revert buttons for a row.
    /// </summary>
    public static IDataTemplate FileActionsCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => FileGridCells.BuildActionsCell(null!));

    /// <summary>The lock of a team file (FileRow.Locked).</summary>
    public static IDataTemplate FileLockCellTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => FileGridCells.BuildLockCell(null!));

    /// <summary>
    /// Each builder call creates fresh controls, so no cell shares a control with another.
    /// </summary>
    private static class FileGridCells
    {
        /// <summary>
        /// Lays out a 46x46 panel holding the thumbnail, with a small round change badge
        /// overlapping its bottom-right corner.
        /// </summary>
        public static Control BuildThumbCell(IServiceProvider services)
        {
            // ClipToBounds is off so the badge, pushed out by negative margins, is not cut off at
            // the panel edge.
            var root = new Panel
            {
                Width = 46,
                Height = 46,
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                ClipToBounds = false
            };

            // The right and bottom margins of 4 shrink the thumbnail so the badge corner covers
            // less of it.
            var thumb = new ThumbBox
            {
                Px = 128,
                Margin = new Thickness(0, 0, 4, 4)
            };
            thumb.Bind(ThumbBox.DepotProperty, new Binding("DepotPath"));
            thumb.Bind(ThumbBox.RevProperty, new Binding("Rev"));
            root.Children.Add(thumb);

            // An 18x18 border with corner radius 9 draws a circle; the -2 margins move it 2 pixels
            // outside the panel's corner.
            var badge = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -2)
            };
            // A dynamic resource lets the badge background follow later changes to the PvCard
            // resource.
            badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PvCard"));
            root.Children.Add(badge);

            var icons = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // All three icons sit in the same centered panel and show or hide by their own flags;
            // if none is true the badge stays an empty circle.
            icons.Children.Add(BadgeIcon(PackIconLucideKind.FilePlus, "add", "IsAdd"));
            icons.Children.Add(BadgeIcon(PackIconLucideKind.FilePen, "edit", "IsEdit"));
            icons.Children.Add(BadgeIcon(PackIconLucideKind.FileMinus, "del", "IsDelete"));
            badge.Child = icons;

            return root;
        }

        /// <summary>
        /// The class string is for styles to target, and visibility follows the boolean row
        /// property named by visibleWhen.
        /// </summary>
        private static PackIconLucide BadgeIcon(PackIconLucideKind kind, string cssClass, string visibleWhen)
        {
            var icon = new PackIconLucide { Kind = kind, Width = 11, Height = 11 };
            icon.Classes.Add(cssClass);
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            return icon;
        }

        public static Control BuildNameCell(IServiceProvider services)
        {
            var root = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };

            var name = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            root.Children.Add(name);

            // The detail line is smaller and carries the faint style class.
            var detail = new TextBlock { FontSize = 11 };
            detail.Classes.Add("faint");
            detail.Bind(TextBlock.TextProperty, new Binding("Folder"));
            root.Children.Add(detail);

            return root;
        }

        public static Control BuildActionsCell(IServiceProvider services)
        {
            var root = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var history = new Button();
            history.Classes.Add("row");
            history.Bind(Button.CommandProperty, GridCommand("ShowHistoryCommand"));
            // A binding with no path passes the whole row data context as the parameter, so the
            // command receives the row it was clicked on.
            history.Bind(Button.CommandParameterProperty, new Binding());
            SetLocalized(history, ToolTip.TipProperty, "Bu dosyanın tüm sürümleri", services);
            history.Content = new PackIconLucide { Kind = PackIconLucideKind.History, Width = 14, Height = 14 };
            root.Children.Add(history);

            var revert = new Button();
            revert.Classes.Add("row");
            // Unlike the history button, this button shows localized text as its content instead
            // of an icon.
            SetLocalized(revert, ContentControl.ContentProperty, "Bu dosyayı geri al", services);
            revert.Bind(Button.CommandProperty, GridCommand("AskUndoCommand"));
            revert.Bind(Button.CommandParameterProperty, new Binding());
            root.Children.Add(revert);

            return root;
        }

        public static Control BuildLockCell(IServiceProvider services)
        {
            // Hidden unless the row's Locked value is true.
            var icon = new PackIconLucide
            {
                Kind = PackIconLucideKind.Lock,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icon.Classes.Add("warn");
            icon.Bind(Visual.IsVisibleProperty, new Binding("Locked"));
            return icon;
        }

        /// <summary>
        /// The cell's data context is the row, so commands are read from the nearest DataGrid
        /// ancestor's data context; "AskUndoCommand" becomes the path DataContext.AskUndoCommand on
        /// that grid.
        /// </summary>
        private static Binding GridCommand(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(DataGrid)
                }
            };
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            // If the provided value is a binding it is attached, so the property can update later;
            // any other value is set once as is.
            var value = new TExtension(key).ProvideValue(services);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
