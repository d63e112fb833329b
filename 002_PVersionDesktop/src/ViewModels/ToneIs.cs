using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace PVersion.Desktop.ViewModels;

/// <summary>Converters from a tone to how it looks: a chat bubble by whose it is, the status line by its tone.</summary>
public static class ToneIs
{
    /// <summary>Own bubbles (Mine) sit on the accent tint, replies on the sidebar grey.</summary>
    public static readonly IValueConverter BubbleBrush =
        new FuncValueConverter<bool, object?>(mine => Brush(mine ? "PvAccentSoft" : "PvSidebar"));

    public static readonly IValueConverter BubbleAlign =
        new FuncValueConverter<bool, HorizontalAlignment>(mine => mine ? HorizontalAlignment.Right : HorizontalAlignment.Left);

    /// <summary>Status tone (ok, warn, bad, muted) → the text brush.</summary>
    public static readonly IValueConverter StatusBrush =
        new FuncValueConverter<string?, object?>(tone => Brush(tone switch
        {
            "ok" => "PvOk", "warn" => "PvWarn", "bad" => "PvBad", _ => "PvMuted",
        }));

    private static object? Brush(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var v) ? v : null;
}
