/*
 * Builds in code the Avalonia controls for the main window's tag chips and issue list rows. Each
 * chip is a button bound to its tag, which calls the window's project search command on click.
 * Each issue row pairs a small dot with text lines bound to an item's Number, Title, Summary and
 * Detail.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>An AI tag of the picked file; a click searches the project for it.</summary>
    public static IDataTemplate TagChipTemplate { get; } = new FuncDataTemplate<object>((_, _) => CreateTagChip());

    // ── Etiket paneli ──────────────────────────────
    private static Control CreateTagPanel() => new WrapPanel();

    // ── Etiket çipi — tıklayınca tüm projede arar ─────────────
    private static Control CreateTagChip()
    {
        // The empty Binding() points at the chip's own DataContext, the tag, which is both its
        // label and its command parameter. The command is found by walking up to the enclosing
        // Window and reading SearchProjectCommand from its DataContext.
        var chip = new Button
        {
            Classes = { "chip" },
            Margin  = new Thickness(0, 0, 6, 6),
            [!ContentControl.ContentProperty] = new Binding(),
            [!Button.CommandProperty] = new Binding("DataContext.SearchProjectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
        };

        // ProvideValue gets no service provider, and its result may be a binding or a plain value,
        // so each case is attached to the tooltip differently.
        var tip = new TExtension("Bu etiketle tüm projede ara").ProvideValue(null!);
        if (tip is IBinding tipBinding) chip.Bind(ToolTip.TipProperty, tipBinding);
        else                            ToolTip.SetTip(chip, tip);

        return chip;
    }

    // ── Liste satırı: nokta + başlık + iki soluk satır ─────────
    private static Control CreateIssueRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Binding Fill to the PvFaint resource observable lets the dot take a new colour when that
        // resource changes.
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("PvFaint"));
        row.Children.Add(dot);

        var lines = new StackPanel { Spacing = 1 };
        // Column 1 takes all width left over after the fixed 16-pixel dot column.
        Grid.SetColumn(lines, 1);
        row.Children.Add(lines);

        var heading = new TextBlock { FontWeight = FontWeight.Medium, FontSize = 12.5 };
        // The format turns a Number of 42 into "#42", and the two runs after it give "#42 ·
        // Title".
        heading.Inlines!.Add(new Run { [!Run.TextProperty] = new Binding("Number") { StringFormat = "#{0}" } });
        heading.Inlines.Add(new Run(" · "));
        heading.Inlines.Add(new Run { [!Run.TextProperty] = new Binding("Title") });
        lines.Children.Add(heading);

        lines.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Summary"),
        });

        lines.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Detail"),
        });

        return row;
    }
}
