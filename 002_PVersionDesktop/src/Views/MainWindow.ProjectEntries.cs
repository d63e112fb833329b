/*
 * Adds project-entry display pieces to the main window. A handler for an applied navigation
 * template moves a hover highlight under whichever tab the pointer is over and hides it when the
 * pointer leaves. Two item templates render each entry as a name over a detail line, one of them
 * with a leading icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using IconPacks.Avalonia.Lucide;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every icon-template entry shows this single glyph, so changing it changes all of them.
    /// </summary>
    private const PackIconLucideKind EntryIconKind = PackIconLucideKind.FolderGit2;

    private static void OnNavTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        // If the template lacks either named part, the handler returns before attaching anything,
        // so the highlight never moves.
        var rows = e.NameScope.Find<Panel>("NavRows");
        var hover = e.NameScope.Find<Border>("NavHover");
        if (rows == null || hover == null)
        {
            return;
        }

        // Pointer events from child elements bubble up to the row panel, so one handler covers
        // every tab.
        rows.PointerMoved += (_, args) =>
        {
            // The walk starts at the element under the pointer, including itself. Over gaps it
            // finds no tab, so the highlight stays where it last was.
            var tab = (args.Source as Visual)?.FindAncestorOfType<TabItem>(true);
            if (tab != null)
            {
                PlaceNavHover(hover, tab, rows);
            }
        };
        // Setting opacity to zero hides the highlight without removing it from layout.
        rows.PointerExited += (_, _) => hover.Opacity = 0;
    }

    private static readonly FuncDataTemplate<object> IconEntryTemplate = new((_, _) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new PackIconLucide
                {
                    Kind = EntryIconKind,
                    Classes = { "muted" },
                },
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            // Bindings resolve against the item's data context, so items need
                            // Name and Detail properties.
                            [!TextBlock.TextProperty] = new Binding("Name"),
                            FontWeight = FontWeight.Medium,
                        },
                        new TextBlock
                        {
                            Classes = { "faint" },
                            FontSize = 11,
                            [!TextBlock.TextProperty] = new Binding("Detail"),
                        },
                    },
                },
            },
        });

    /// <summary>
    /// Like the icon template but without the glyph, and the detail line uses the "muted" class at
    /// the default size.
    /// </summary>
    private static readonly FuncDataTemplate<object> EntryTemplate = new((_, _) =>
        new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontWeight = FontWeight.Medium,
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    [!TextBlock.TextProperty] = new Binding("Detail"),
                },
            },
        });
}
