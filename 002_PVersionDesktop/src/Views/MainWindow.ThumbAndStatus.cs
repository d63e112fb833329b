/*
 * Builds the main window's code-made controls: a file thumbnail with a change badge, an app-bar
 * status row with warning icons, and a trimmed warning text. Every binding here gives only a path
 * and no source, so it resolves against the DataContext of the item or view model hosting the
 * control. The string parameters are property names, not values. WithTip is the shared helper that
 * attaches a tooltip, whether it is a binding or a plain value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PVersion.Desktop.Services;
using IconPacks.Avalonia.Lucide;
using System.IO;
using System.Text.Json;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    // ---- Thumb + flag üreticileri ----

    private Control MakeThumb()
    {
        // The thumbnail keeps a 4-pixel right and bottom margin so the 18×18 badge overlaps its
        // corner. ClipToBounds is off so the badge's -2 margin can reach past the 46×46 panel
        // without being cut.
        return new Panel
        {
            Width = 46, Height = 46,
            Margin = new Thickness(10, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = false,
            Children =
            {
                new ThumbBox
                {
                    // The thumbnail's LocalProperty follows the item's Local property. Px is a
                    // fixed setting.
                    [!ThumbBox.LocalProperty] = new Avalonia.Data.Binding { Path = "Local" },
                    Px = 128,
                    Margin = new Thickness(0, 0, 4, 4),
                },
                MakeFlag()
            }
        };
    }

    /// <summary>
    /// All three icons sit in the same centered Panel, so whichever of IsNew, IsEdit or IsDelete is
    /// true decides the glyph shown. If several are true they draw on top of each other. If none is
    /// true, the empty circle stays visible. The background is a dynamic resource, so it updates
    /// when the PvCard resource changes.
    /// </summary>
    private Control MakeFlag()
    {
        // Rozet: daire arka plan + lucide ikon
        return new Border
        {
            Width = 18, Height = 18,
            CornerRadius = new CornerRadius(9),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("PvCard"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -2, -2),
            Child = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    WithTip(new PackIconLucide
                    {
                        Kind = PackIconLucideKind.FilePlus, Classes = { "add" },
                        Width = 11, Height = 11,
                        [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding { Path = "IsNew" },
                    }, new TExtension("yeni").ProvideValue(null!)),
                    WithTip(new PackIconLucide
                    {
                        Kind = PackIconLucideKind.FilePen, Classes = { "edit" },
                        Width = 11, Height = 11,
                        [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding { Path = "IsEdit" },
                    }, new TExtension("değişti").ProvideValue(null!)),
                    WithTip(new PackIconLucide
                    {
                        Kind = PackIconLucideKind.FileMinus, Classes = { "del" },
                        Width = 11, Height = 11,
                        [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding { Path = "IsDelete" },
                    }, new TExtension("silindi").ProvideValue(null!))
                }
            }
        };
    }

    /// <summary>Uygulama çubuğu durum satırı: metin + sunucu kesintisi ve yeni sürüm uyarı ikonları.</summary>
    private Control MakeWarnIndicator(string textProp, string visibleProp, string tipProp, string updateVisibleProp)
    {
        // The caller supplies all four property names, so one builder can serve different
        // view-model properties.
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Long status text is cut with an ellipsis instead of wrapping.
        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = textProp },
            FontWeight = Avalonia.Media.FontWeight.Medium,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        // This icon's tooltip is bound, so its text comes from the view model, unlike the fixed
        // tooltip on the next icon.
        row.Children.Add(new PackIconLucide
        {
            Kind = PackIconLucideKind.Link2Off,
            Classes = { "warn" }, Width = 13, Height = 13,
            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding { Path = visibleProp },
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding { Path = tipProp },
        });
        row.Children.Add(WithTip(new PackIconLucide
        {
            Kind = PackIconLucideKind.TriangleAlert,
            Classes = { "warn" }, Width = 13, Height = 13,
            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding { Path = updateVisibleProp },
        }, new TExtension("Sunucuda daha yeni sürüm var").ProvideValue(null!)));
        // The row is returned unattached, and the caller places it.
        return row;
    }

    /// <summary>Uyarı metin bloğu — kırpılan metnin tamamı tooltip'te görünür.</summary>
    private Control MakeTipBlock(string textProp)
    {
        // Text and tooltip bind the same path, so when the text is trimmed the full text is still
        // shown on hover.
        return new TextBlock
        {
            Classes = { "warn" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = textProp },
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding { Path = textProp },
        };
    }

    /// <summary>
    /// A tip that is an IBinding is bound and stays live. Anything else, including null, is set
    /// once as a fixed value. Returning the target lets calls nest inside collection initializers.
    /// </summary>
    private static T WithTip<T>(T target, object? tip) where T : Control
    {
        if (tip is Avalonia.Data.IBinding binding)
            target.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(target, tip);
        return target;
    }
}
