using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace PVersion.Desktop.Services;

/// <summary>The thumbnail a version shows across the console, as a JPEG.</summary>
public static class Previews {
    /// <summary>
    /// MaxBytes is 1 MiB.
    /// </summary>
    public const int Px = 768, MaxBytes = 1 << 20;

    /// <summary>Whether a file is something a preview is worth looking for at all.</summary>
    public static bool Wanted(string name) =>
        Thumbs.KindOf(name) != Thumbs.Kind.None
        || name.EndsWith(".blend", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>The preview as a JPEG of at most 768 px, or null when the file is missing or
    /// has nothing to show.</summary>
    public static async Task<byte[]?> Jpeg(string file) {
        // Checked first so a removed file yields null instead of a thumbnail lookup.
        if (!File.Exists(file)) return null;
        var bmp = await Thumbs.Get(file, Px);
        return bmp == null ? null : ToJpeg(bmp);
    }

    /// <summary>Re-encodes as JPEG, scaled down to the preview cap with high-quality filtering.</summary>
    public static byte[]? ToJpeg(Bitmap bmp, int quality = 82) {
        using var ms = new MemoryStream();
        // The Avalonia bitmap is round-tripped through its encoded form so SkiaSharp can decode
        // it; the stream must be rewound first.
        bmp.Save(ms); ms.Position = 0;
        using var raw = SKBitmap.Decode(ms);
        if (raw == null) return null;
        // Capped at 1 so small images are never enlarged; e.g. 1536×1024 gives scale 0.5 and
        // 768×512.
        double scale = Math.Min(1, (double)Px / Math.Max(raw.Width, raw.Height));
        // Each side is at least 1 px, so a very thin image still yields a valid surface.
        int w = Math.Max(1, (int)Math.Round(raw.Width * scale)), h = Math.Max(1, (int)Math.Round(raw.Height * scale));
        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.White); // transparency has no JPEG form of its own
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        // Drawing into a rect the size of the surface does the scaling.
        surface.Canvas.DrawBitmap(raw, new SKRect(0, 0, w, h), paint);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data?.ToArray();
    }
}
