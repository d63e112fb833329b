using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

/// <summary>
/// PVersion Unity paketi: uygulama paketin dosyalarini kendi icinde gomulu tasir,
/// projeye kurar ve surum degisince yeniler.
/// </summary>
public static class UnityPackage
{
    public const string Name = "com.pversion.unity";
    private const string ResourcePrefix = "UnityPackage/";

    /// <summary>Uygulamaya gomulu paket dosyalari: paket icindeki goreli yol + icerik.</summary>
    internal static List<(string path, byte[] bytes)> Carried()
    {
        Assembly asm = typeof(UnityPackage).Assembly;
        var list = new List<(string path, byte[] bytes)>();
        foreach (var resource in asm.GetManifestResourceNames())
        {
            // Only resources under this prefix belong to the package. The prefix is cut off and
            // separators are normalised to '/', so "UnityPackage/Editor/x.cs" becomes
            // "Editor/x.cs".
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
            using var stream = asm.GetManifestResourceStream(resource)!;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            list.Add((resource[ResourcePrefix.Length..].Replace('\\', '/'), ms.ToArray()));
        }
        return list;
    }

    /// <summary>Projede paketin kurulacagi yer.</summary>
    public static string FolderIn(string projectRoot) =>
        Path.Combine(projectRoot, "Packages", Name);

    /// <summary>package.json'daki "version" alani.</summary>
    private static Version? VersionOf(string packageJson)
    {
        // Only a strict three-part version such as "1.2.3" matches. A two-part version or a
        // pre-release suffix yields null.
        var m = Regex.Match(packageJson, "\"version\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
        return m.Success ? Version.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>Gomulu package.json'daki surum. Gomulu paket yoksa null.</summary>
    public static Version? CarriedVersion()
    {
        // When no package.json is carried, the default tuple has null bytes, so the method returns
        // null.
        var json = Carried().FirstOrDefault(f => f.path == "package.json").bytes;
        return json is null ? null : VersionOf(Encoding.UTF8.GetString(json));
    }

    /// <summary>Projede kurulu olan surum — yoksa null.</summary>
    public static Version? InProject(string projectRoot)
    {
        try
        {
            var path = Path.Combine(FolderIn(projectRoot), "package.json");
            return File.Exists(path) ? VersionOf(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    /// <summary>Projenin icini gomulu pakete AYNALA: eksik/degisen dosyayi yaz,
    /// pakette artik olmayan dosyayi sil. Değişiklik sayısı döner.</summary>
    public static int Install(string projectRoot)
    {
        var carried = Carried();
        // Throws on an empty package; otherwise the mirror step below would delete the whole
        // installed folder.
        if (carried.Count == 0) throw new InvalidOperationException("package not carried");
        var root = FolderIn(projectRoot);
        // Full paths are compared case-insensitively, so a file whose name differs only in case is
        // kept, not deleted.
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int changed = 0;
        foreach (var (path, bytes) in carried)
        {
            var dest = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            kept.Add(Path.GetFullPath(dest));
            // Files that are byte-identical are left alone, so a rerun with no changes returns 0.
            if (File.Exists(dest) && File.ReadAllBytes(dest).AsSpan().SequenceEqual(bytes)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The attributes are reset first so that a read-only file can be overwritten.
            if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
            File.WriteAllBytes(dest, bytes);               // .meta dosyalari da dahil
            changed++;
        }
        // Artik paketten gelmeyen icerigi sil ki surum gectiginde eski dosya kalmasin.
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            if (kept.Contains(Path.GetFullPath(file))) continue;  // pakette var, kalsin
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
            changed++;
        }
        return changed;
    }
}
