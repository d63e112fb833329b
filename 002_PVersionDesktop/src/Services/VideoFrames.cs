using System.Diagnostics;
using System.Globalization;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace PVersion.Desktop.Services;

/// <summary>
/// A video's length and single frames of it, read with the machine's ffprobe/ffmpeg; null where they are missing
/// or can't read the file.
/// </summary>
public static class VideoFrames
{
    private static readonly HashSet<Process> Running = new();

    public static async Task<long?> DurationMs(string file)
    {
        var (code, output) = await Tool("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file]);
        return code == 0 && double.TryParse(System.Text.Encoding.ASCII.GetString(output).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            ? (long)(s * 1000) : null;
    }

    /// <summary>The frame at <paramref name="ms"/>, at most <paramref name="px"/> on its long side.</summary>
    public static async Task<Bitmap?> At(string file, long ms, int px)
    {
        var (code, png) = await Tool("ffmpeg", ["-v", "error", "-ss", (ms / 1000.0).ToString("0.000", CultureInfo.InvariantCulture),
            "-i", file, "-frames:v", "1", "-f", "image2pipe", "-vcodec", "png", "-"]);
        if (code != 0 || png.Length == 0) return null;
        using var bmp = SKBitmap.Decode(png);
        return Thumbs.Fit(bmp, px);
    }

    /// <summary>Stops the frames still being read: the viewer that wanted them is gone.</summary>
    public static void Release()
    {
        lock (Running)
            foreach (var p in Running) { try { p.Kill(); } catch { } }
    }

    private static async Task<(int Code, byte[] Output)> Tool(string name, string[] args)
    {
        var psi = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process? p;
        try { p = Process.Start(psi); }
        catch { return (-1, Array.Empty<byte>()); }
        if (p is null) return (-1, Array.Empty<byte>());
        lock (Running) Running.Add(p);
        try
        {
            using var ms = new MemoryStream();
            var err = p.StandardError.ReadToEndAsync();
            await p.StandardOutput.BaseStream.CopyToAsync(ms);
            await p.WaitForExitAsync();
            await err;
            return (p.ExitCode, ms.ToArray());
        }
        finally
        {
            lock (Running) Running.Remove(p);
            p.Dispose();
        }
    }
}
