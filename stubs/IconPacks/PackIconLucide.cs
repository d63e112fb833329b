// Stand-in for the IconPacks.Avalonia.Lucide package (the Lucide icon control), which no registry serves. Only what
// the app uses: the PackIconLucide control with its Kind property, and the kinds the app names. The icon keeps its
// size (16 by 16 unless Width/Height say otherwise) and draws a plain placeholder in it: an outlined square with the
// kind's first letter, in the control's foreground.
using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace IconPacks.Avalonia.Lucide;

public class PackIconLucide : TemplatedControl
{
    public static readonly StyledProperty<PackIconLucideKind> KindProperty =
        AvaloniaProperty.Register<PackIconLucide, PackIconLucideKind>(nameof(Kind));

    public PackIconLucideKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    // 16 by 16 unless Width/Height say otherwise, also where the parent would stretch it (a grid cell, a row).
    static PackIconLucide()
    {
        AffectsRender<PackIconLucide>(KindProperty, ForegroundProperty);
        WidthProperty.OverrideDefaultValue<PackIconLucide>(16);
        HeightProperty.OverrideDefaultValue<PackIconLucide>(16);
    }

    public override void Render(DrawingContext context)
    {
        var brush = Foreground ?? Brushes.Gray;
        var r = new Rect(Bounds.Size).Deflate(1);
        if (r.Width <= 0 || r.Height <= 0) return;
        context.DrawRectangle(null, new Pen(brush), r);
        var letter = new FormattedText(Kind.ToString()[..1], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, r.Height * 0.7, brush);
        context.DrawText(letter, new Point(r.X + (r.Width - letter.Width) / 2, r.Y + (r.Height - letter.Height) / 2));
    }
}

/// <summary>The kinds the app names; the last four keep the numbers the app first gave them.</summary>
public enum PackIconLucideKind
{
    None,
    ArchiveRestore, Bell, Check, ChevronLeft, ChevronRight, CircleArrowUp, Columns2, FileClock, FileMinus, FilePen,
    FilePlus, Flag, FolderOpen, GitCompare, History, Info, Layers, Link2Off, Lock, MessageSquare, MessageSquarePlus,
    MoveUpRight, PanelLeftClose, PanelLeftOpen, Pencil, RefreshCw, RotateCcw, Square, TriangleAlert, Undo2, Upload,
    FileX = 625,
    Folder = 651,
    FolderGit2 = 661,
    FolderSearch = 675,
}
