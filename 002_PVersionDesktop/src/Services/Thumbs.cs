using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace PVersion.Desktop.Services;

/// <summary>What kind of file a name is, and the thumbnail it shows: the picture itself, the frame of a video,
/// or the preview an Unreal package carries inside.</summary>
public static class Thumbs
{
    public enum Kind { None, Image, Video, Audio, Unreal, Project, Doc }

    private static readonly Dictionary<string, Kind> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = Kind.Image, [".jpg"] = Kind.Image, [".jpeg"] = Kind.Image, [".bmp"] = Kind.Image, [".gif"] = Kind.Image,
        [".webp"] = Kind.Image, [".tga"] = Kind.Image, [".tif"] = Kind.Image, [".tiff"] = Kind.Image, [".psd"] = Kind.Image,
        [".exr"] = Kind.Image, [".hdr"] = Kind.Image,
        [".mp4"] = Kind.Video, [".mov"] = Kind.Video, [".avi"] = Kind.Video, [".mkv"] = Kind.Video, [".webm"] = Kind.Video,
        [".m4v"] = Kind.Video, [".mxf"] = Kind.Video,
        [".wav"] = Kind.Audio, [".mp3"] = Kind.Audio, [".ogg"] = Kind.Audio, [".flac"] = Kind.Audio, [".aif"] = Kind.Audio,
        [".aiff"] = Kind.Audio, [".m4a"] = Kind.Audio,
        [".uasset"] = Kind.Unreal, [".umap"] = Kind.Unreal,
        [".uproject"] = Kind.Project, [".unity"] = Kind.Project, [".blend"] = Kind.Project, [".prproj"] = Kind.Project,
        [".aep"] = Kind.Project, [".ma"] = Kind.Project, [".mb"] = Kind.Project, [".max"] = Kind.Project, [".c4d"] = Kind.Project,
        [".pdf"] = Kind.Doc, [".doc"] = Kind.Doc, [".docx"] = Kind.Doc, [".txt"] = Kind.Doc, [".md"] = Kind.Doc,
        [".xls"] = Kind.Doc, [".xlsx"] = Kind.Doc, [".ppt"] = Kind.Doc, [".pptx"] = Kind.Doc,
    };

    public static Kind KindOf(string name) => ByExtension.GetValueOrDefault(Path.GetExtension(name), Kind.None);

    /// <summary>The short type label a tile shows where it has no picture: the extension in capitals.</summary>
    public static string Label(string name) => Path.GetExtension(name).TrimStart('.').ToUpperInvariant();

    /// <summary>Two versions of it can be set side by side as pictures.</summary>
    public static bool Previewable(string name) => KindOf(name) is Kind.Image or Kind.Unreal or Kind.Video;

    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Revisions = new();

    /// <summary>The thumbnail of a file on disk, at most <paramref name="px"/> on its long side; null when it has none.</summary>
    public static Task<Bitmap?> Get(string file, int px) => Task.Run(async () =>
    {
        try
        {
            if (!File.Exists(file)) return null;
            switch (KindOf(file))
            {
                case Kind.Image:
                    using (var bmp = SKBitmap.Decode(file)) return Fit(bmp, px);
                case Kind.Unreal:
                    using (var bmp = Embedded(await File.ReadAllBytesAsync(file))) return Fit(bmp, px);
                case Kind.Video:
                    var length = await VideoFrames.DurationMs(file);
                    return length is > 0 ? await VideoFrames.At(file, Math.Min(1000, length.Value / 2), px) : null;
                default:
                    return null;
            }
        }
        catch (Exception e)
        {
            AppLog.Write($"küçük resim yapılamadı: {Path.GetFileName(file)}: {e.Message}");
            return null;
        }
    });

    /// <summary>
    /// The thumbnail of one revision. <paramref name="source"/> is given a temporary path and answers with the file
    /// to read it from (that path once filled, a file already on disk, or null); a revision's picture is made once.
    /// </summary>
    public static Task<Bitmap?> GetRevision(string depot, int rev, int px, Func<string, Task<string?>> source) =>
        Revisions.GetOrAdd($"{depot}#{rev}@{px}", _ => Task.Run(async () =>
        {
            var dir = Path.Combine(Path.GetTempPath(), "pversion-thumbs");
            Directory.CreateDirectory(dir);
            var tmp = Path.Combine(dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(depot + "#" + rev))) + Path.GetExtension(depot));
            try
            {
                var file = await source(tmp);
                return file is null ? null : await Get(file, px);
            }
            finally { try { File.Delete(tmp); } catch { } }
        }));

    /// <summary>The preview picture an Unreal package keeps among its bytes (PNG, or JPEG in older ones).</summary>
    private static SKBitmap? Embedded(byte[] data)
    {
        var at = data.AsSpan().IndexOf(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        if (at < 0) at = data.AsSpan().IndexOf(new byte[] { 0xFF, 0xD8, 0xFF });
        return at < 0 ? null : SKBitmap.Decode(data.AsSpan(at));
    }

    /// <summary>Scaled down to fit <paramref name="px"/> (never up) and handed over as an Avalonia bitmap.</summary>
    internal static Bitmap? Fit(SKBitmap? bmp, int px)
    {
        if (bmp is null || bmp.Width == 0 || bmp.Height == 0) return null;
        var scale = Math.Min(1.0, (double)px / Math.Max(bmp.Width, bmp.Height));
        using var small = scale < 1
            ? bmp.Resize(new SKImageInfo(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale))), SKFilterQuality.High)
            : bmp.Copy();
        using var png = small.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream(png.ToArray());
        return new Bitmap(ms);
    }
}
