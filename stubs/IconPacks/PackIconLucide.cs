// Stand-in for the IconPacks.Avalonia.Lucide package (the Lucide icon control), which no registry serves. Only what
// the app uses: the PackIconLucide control with its Kind property, and the kinds the app names. The icon keeps its
// size (16 by 16 unless Width/Height say otherwise) and draws nothing.
using Avalonia;
using Avalonia.Controls.Primitives;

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

    protected override Size MeasureOverride(Size availableSize) => new(16, 16);
}

/// <summary>The kinds the app names; the four it casts from numbers keep those numbers.</summary>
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
