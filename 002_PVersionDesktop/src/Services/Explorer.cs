/*
 * Builds localized hints and opens the platform file manager with a given path selected. On
 * Windows, Reveal validates the path through SelectArgs and starts explorer.exe with /select, or
 * opens the parent folder when the item no longer exists. On macOS, RevealMac does the same
 * through Os.Start with open -R or open. Blank paths, relative paths and paths starting with "//"
 * are refused with false.
 */
using System.Diagnostics;
using System.IO;

namespace PVersion.Desktop.Services;

/// <summary>
/// "Klasörde göster" — Unreal asset'ini Windows Gezgini'nde yeniden adlandırmak
/// referansları sessizce kırıyor; Unreal kendi İçerik Tarayıcısı'nda yapınca
/// düzeltiyor.
/// </summary>
public static class Explorer
{
    /// <summary>
    /// The wording depends on Os.Mac, and AssetHint is appended only when isAsset is true.
    /// </summary>
    public static string RevealTip(bool isAsset) => Os.Mac
        ? L.T("Klasörde göster: Finder'da seçili açılır, adını orada değiştirebilirsin.")
          + (isAsset ? " " + AssetHint : "")
        : L.T("Klasörde göster: Windows Gezgini'nde seçili açılır, adını orada değiştirebilirsin.")
          + (isAsset ? " " + AssetHint : "");

    public static string AssetHint
        => L.T("Unreal varlıklarını Unreal'ın İçerik Tarayıcısı'nda yeniden adlandırmak referansları korur; Windows'ta adını değiştirirsen bağlantılar kopabilir.");

    /// <summary>
    /// Checks only the extension, ignoring case, and null gives false.
    /// </summary>
    public static bool IsAsset(string? path)
        => path != null && (path.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith(".umap", StringComparison.OrdinalIgnoreCase));

    /// <summary>/select için gezginin anlayacağı argüman; tam olmayan ya da tırnak içeren yol geçmez.</summary>
    public static string? SelectArgs(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("//", StringComparison.Ordinal)
                || !Path.IsPathFullyQualified(path)) return null;
            // Trailing separators are trimmed, so "C:\Work\Hero\" becomes /select,"C:\Work\Hero".
            // A path containing a quote is refused because it would close the quoted argument
            // early.
            var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return p.Length == 0 || p.Contains('"') ? null : "/select,\"" + p + "\"";
        }
        catch { return null; }
    }

    public static bool Reveal(string? path)
    {
        if (Os.Mac) return RevealMac(path); // dosyanın uzantısına tanımlı uygulama yerine Finder seçimi
        var args = SelectArgs(path);
        if (args == null) return false;
        try
        {
            // Silinmiş eski dosyada /select patlıyor — en azından klasörü açalım
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                // path is non-null here because SelectArgs returned arguments for it.
                var d = Path.GetDirectoryName(Path.GetFullPath(path!));
                if (d == null || !Directory.Exists(d)) return false;
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + d + "\"") { UseShellExecute = false });
                return true;
            }
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = false });
            return true;
        }
        catch (Exception ex) { AppLog.Write("Klasörde göster açılamadı: " + ex.Message); return false; }
    }

    private static bool RevealMac(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith("//", StringComparison.Ordinal)
            || !Path.IsPathFullyQualified(path)) return false;
        // open -R selects the item in Finder. A missing item falls back to opening its parent
        // folder if that folder exists.
        if (File.Exists(path) || Directory.Exists(path)) return Os.Start("open", "-R", path);
        var d = Path.GetDirectoryName(Path.GetFullPath(path));
        return d != null && Directory.Exists(d) && Os.Start("open", d);
    }
}
