using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

/// <summary>
/// PVersion'un Unreal Engine eklentisi: projenin Plugins/{Ad} klasorune kurar ve
/// .uproject icinde etkinlestirir.
///
/// Eklentinin calisabilmesi icin dll'lerinin projenin Unreal surumu icin derlenmis
/// olmasi gerekir; bu surum icin paket yoksa "hazir degil" doner.
/// </summary>
public static class UnrealPlugin
{
    public const string Name = "PVersion";

    /// <summary>
    /// Bu bilgisayarda deneme icin kurulmus eklentinin isaret dosyasi.
    /// </summary>
    public const string TestMarker = ".pversion-test";

    /// <summary>Surum surum derlenmis paketlerin bulundugu, uygulamanin yanindaki klasor.</summary>
    public static string PackagesDir => Path.Combine(AppContext.BaseDirectory, "UnrealPlugin");

    /// <summary>Projede kurulu eklenti deneme kurulumu mu.</summary>
    public static bool IsTestInstall(string? root)
    {
        try
        {
            return !string.IsNullOrEmpty(root) &&
                   File.Exists(Path.Combine(root, "Plugins", Name, TestMarker));
        }
        catch { return false; }
    }

    /// <summary>Projenin EngineAssociation degerinden paket surumu ("5.4" gibi).
    /// Sade bir surum numarasi degilse null.</summary>
    public static string? VersionFor(string uproject)
    {
        // Only a plain "5.4" or "5.4.1" is accepted. Any other association text, and a missing
        // value, gives null.
        var a = UnrealTools.Association(uproject)?.Trim();
        if (string.IsNullOrEmpty(a) || !Regex.IsMatch(a, @"^\d+\.\d+(\.\d+)?$")) return null;
        return UnrealVersion.Parse(a)?.Short;
    }

    /// <summary>Bu surum icin hazir paket ({dir}/{sürüm}/PVersion); uplugin'i ve
    /// derlenmis dll'i olmayan paket sayilmaz. Yoksa null.</summary>
    public static string? PackageFor(string packagesDir, string version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        var pkg = Path.Combine(packagesDir, version, Name);
        var bin = Path.Combine(pkg, "Binaries", "Win64");
        try
        {
            // A package counts only when it has both the .uplugin and at least one compiled Win64
            // dll.
            return File.Exists(Path.Combine(pkg, $"{Name}.uplugin")) && Directory.Exists(bin) &&
                   Directory.EnumerateFiles(bin, "*.dll").Any()
                ? pkg
                : null;
        }
        catch { return null; }
    }

    /// <summary>Pdb dosyalari ve Intermediate/Saved klasorleri kopyalanmaz ve
    /// temizlikte de dokunulmaz.</summary>
    internal static bool Skipped(string rel) =>
        rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) ||
        rel.Split('\\', '/').Any(s =>
            s.Equals("Intermediate", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Saved", StringComparison.OrdinalIgnoreCase));

    public enum Result { Installed, AlreadyInstalled, NotReady, NoProject, Failed, InstalledForTest }

    public sealed record Outcome(Result Result, string Message, string? Version = null)
    {
        /// <summary>
        /// Only Installed counts as a change. Test installs, already-installed results and failures
        /// all report false.
        /// </summary>
        public bool Changed => Result == Result.Installed;
    }

    /// <summary>Paketi projeye kopyalar, artik dosyalari siler ve eklentiyi
    /// .uproject'te etkinlestirir. testMode: yalnizca bu bilgisayarda denemek icin
    /// kurar, <code>.pversion-test</code> isaretini yazar ve .uproject'e dokunmaz.</summary>
    public static Outcome Install(string? root, string? packagesDir = null,
                                  bool testMode = false)
    {
        try
        {
            var uproject = UnrealTools.ProjectFile(root);
            if (uproject is null) return new(Result.NoProject, L.T("Klasörde Unreal projesi (.uproject) yok."));

            var version = VersionFor(uproject);
            // The version may be null here; PackageFor treats null as empty and returns null,
            // which leads to NotReady.
            var package = PackageFor(packagesDir ?? PackagesDir, version!);
            if (package is null)
            {
                AppLog.Write($"Unreal eklentisi: {version ?? UnrealTools.Association(uproject) ?? "?"} için paket yok ({packagesDir ?? PackagesDir})");
                return new(Result.NotReady,
                    L.T("Bu Unreal sürümü için eklenti henüz hazır değil."), version);
            }

            var dest = Path.Combine(root!, "Plugins", Name);
            int changed = 0;
            var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 1) Paketteki her şeyi kopyala — yalnızca değişenin üstüne.
            foreach (var file in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(package, file);
                if (Skipped(rel)) continue;
                // Paths are kept relative to the package root, so the same relative path under the
                // destination marks a file to keep.
                kept.Add(rel);
                var to = Path.Combine(dest, rel);
                if (File.Exists(to) && Same(file, to)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal);
                File.Copy(file, to, true);
                File.SetAttributes(to, FileAttributes.Normal);
                // The write time is set to now, not copied from the source, so the copied file
                // shows as newly changed.
                File.SetLastWriteTimeUtc(to, DateTime.UtcNow);
                changed++;
            }
            // 2) Artık pakette olmayan dosyaları kaldır (eski sürümden kalan).
            if (Directory.Exists(dest))
            {
                // The listing is materialised first because files are deleted while it is walked.
                foreach (var file in Directory.EnumerateFiles(dest, "*", SearchOption.AllDirectories).ToList())
                {
                    var rel = Path.GetRelativePath(dest, file);
                    // Skipped files are excluded from the cleanup as well, so build output and
                    // pdbs in the destination survive.
                    if (Skipped(rel) || kept.Contains(rel)) continue;
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    changed++;
                }
            }
            // Test mode writes the marker and returns before Enable, so the .uproject is never
            // changed in that mode.
            if (testMode)
            {
                // The marker is written into the destination, so a later normal install deletes it
                // during cleanup: it is not in the package.
                File.WriteAllText(Path.Combine(dest, TestMarker),
                    "PVersion: bu bilgisayarda derlenmis deneme eklentisi; sunucuya gonderilmez.\r\n");
                AppLog.Write($"Unreal eklentisi {version} deneme için kuruldu: {changed} değişiklik → {dest}");
                return new(Result.InstalledForTest,
                    L.T("Eklenti bu bilgisayarda deneme için kuruldu (Unreal {0}). Sunucuya gönderilmez; Unreal'ı açınca araç çubuğunda PVersion düğmesi olur.", version!),
                    version);
            }
            bool enabled = Enable(uproject);
            // Enabling the plugin counts as a change even when no file was copied.
            if (enabled) changed++;
            AppLog.Write($"Unreal eklentisi {version}: {changed} değişiklik → {dest}");
            return changed > 0
                ? new(Result.Installed,
                    L.T("Unreal eklentisi kuruldu (Unreal {0}). Dosyalar Değişikliklerim'de; ekibin de alması için Sunucuya gönder.", version!), version)
                : new(Result.AlreadyInstalled,
                    L.T("Unreal eklentisi zaten kurulu (Unreal {0}).", version!), version);
        }
        catch (Exception ex)
        {
            AppLog.Write("Unreal eklentisi kurulamadı: " + ex);
            return new(Result.Failed, L.T("Unreal eklentisi kurulamadı: {0}", ex.Message));
        }
    }

    /// <summary>Byte kiyasi: boyut farkliysa dosyalar okunmadan false doner.</summary>
    internal static bool Same(string a, string b)
    {
        var ia = new FileInfo(a);
        var ib = new FileInfo(b);
        return ia.Length == ib.Length &&
               File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
    }

    /// <summary>
    /// <code>.uproject</code> icinde PVersion eklentisini etkinlestirir: Plugins
    /// listesinde varsa Enabled = true yapar, yoksa ekler. Degistiyse true.
    /// </summary>
    internal static bool Enable(string uproject)
    {
        var text = File.ReadAllText(uproject);
        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        var root = JsonNode.Parse(text, default, options) as JsonObject
                   ?? throw new InvalidDataException($"{Path.GetFileName(uproject)}: JSON nesnesi değil");
        if (root["Plugins"] is not JsonArray plugins)
        {
            plugins = new JsonArray();
            root["Plugins"] = plugins;
        }
        // The plugin entry is matched by Name regardless of case. Entries that are not objects are
        // ignored.
        var mine = plugins.OfType<JsonObject>().FirstOrDefault(o =>
            o["Name"] is JsonValue nv && nv.TryGetValue<string>(out var n) &&
            n.Equals(Name, StringComparison.OrdinalIgnoreCase));
        // Returns false without writing when the entry exists and Enabled is already true; the
        // file then keeps its formatting.
        if (mine is not null && mine["Enabled"] is JsonValue ev && ev.TryGetValue<bool>(out var on) && on)
            return false;                                  // zaten etkin
        if (mine is null)
            plugins.Add(new JsonObject { ["Name"] = Name, ["Enabled"] = true });
        else
            mine["Enabled"] = true;
        // Epic'in stili: Tab girintisi + CRLF. Baştaki her iki boşluk bir Tab olur.
        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // Converts each pair of leading spaces into one tab, so a 4-space indent becomes 2 tabs.
        // The output ends with CRLF line endings plus a trailing CRLF.
        json = Regex.Replace(json.Replace("\r\n", "\n"), "^( +)",
            m => new string('\t', m.Length / 2), RegexOptions.Multiline).Replace("\n", "\r\n") + "\r\n";
        File.SetAttributes(uproject, FileAttributes.Normal);   // salt-okunursa yazma hatası
        // The file is written as UTF-8 without a BOM.
        File.WriteAllText(uproject, json, new UTF8Encoding(false));
        return true;
    }
}
