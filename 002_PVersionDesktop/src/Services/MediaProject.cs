using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PVersion.Desktop.Services;

/// <summary>
/// Media is different from projects that contain scripts: the work is MANY GIGABYTES of
/// video, and different rules apply.
///
/// Two are built in:
///   1. Originals (source footage) NEVER go to the server; they are always local. A proxy
///      goes instead, and it is matched to its original by name.
///   2. A video project is detected automatically, and gets a standard folder layout.
/// </summary>
public static class MediaProject
{
    /// <summary>"Original/source footage" folder name. Bilingual: a Turkish editing suite
    /// produces Turkish folders, English productions English ones. Checked in this order,
    /// Turkish first.</summary>
    public static readonly string[] OriginalsNames = { "Orijinaller", "Originals" };

    /// <summary>The original master folder of a media project, or null if there is none.</summary>
    public static string? OriginalsDir(string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        foreach (var n in OriginalsNames)
        {
            var d = Path.Combine(root, n);
            try
            {
                // Directory.Exists does not throw for bad paths; the catch covers Path.Combine
                // rejecting names in root.
                if (Directory.Exists(d))
                {
                    return d;
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>A video project: footage exists and it is NOT an Unreal or Unity project.
    /// Detection looks at NAMES, never by opening files.</summary>
    public static bool IsVideo(string root) =>
        OriginalsDir(root) != null && Engine.Detect(root) == EngineKind.None;

    // ---- COLLABORATION / SPLIT ---------------------------------------------
    /// <summary>
    /// Ignore rules for a video project: the originals folder stays on this computer and is
    /// never sent to the server. Empty for any other project.
    /// </summary>
    public static string IgnoreRules(string root)
    {
        if (!IsVideo(root))
        {
            return "";
        }

        return
            "# Video projesi: kamera orijinalleri bu bilgisayarda kalir, sunucuya gonderilmez\r\n" +
            Path.GetFileName(OriginalsDir(root)) + "/\r\n";
    }

    /// <summary>
    /// Does this path stay entirely on this computer? Either it lies inside a known cache
    /// folder, or it lies inside the originals folder of a video project.
    /// </summary>
    public static bool IsLocalOnly(string root, string path)
    {
        var sep = Path.DirectorySeparatorChar;
        var p = path.Replace('/', sep);

        // A cache is local whatever it is named: one edit creates hundreds of them and none
        // of them is something anyone makes a decision about.
        if (CacheFolders.Any(f => p.Contains(sep + f + sep, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var originals = OriginalsDir(root);
        return originals != null
               && Engine.Detect(root) == EngineKind.None
               && p.StartsWith(originals.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Folder structure for a video project (created on request; existing ones are NEVER
    /// renamed, only a MISSING one is created). English or Turkish names.
    /// </summary>
    public static string[] Layout(bool english) => english
        ? new[] { "Originals", "Proxy", "Project", "Audio", "Graphics", "Output" }
        : new[] { "Orijinaller", "Proxy", "Proje", "Ses", "Grafik", "Cikti" };

    /// <summary>Creates the MISSING folders; existing ones are NOT touched.</summary>
    public static int MakeLayout(string root, bool english)
    {
        var n = 0;
        foreach (var f in Layout(english))
        {
            // Only the originals entry is skipped; other layout folders are still created beside
            // an originals folder of the other language.
            if (OriginalsNames.Contains(f) && OriginalsDir(root) != null)
            {
                continue; // originals exist, possibly under a DIFFERENT name: do not create a second one
            }

            var p = Path.Combine(root, f);
            if (!Directory.Exists(p))
            {
                Directory.CreateDirectory(p);
                n++;
            }
        }

        return n;
    }

    // ---- PROXY DETECTION & THE NAME-MATCH LINK -----------------------------
    /// <summary>
    /// The name a proxy file refers to, lower-cased: the part before the proxy suffix.
    /// "a004_proxy.mp4" -> "a004", "A004-proxy.mp4" -> "a004", "a004.mov" -> "a004".
    /// "a004_01" stays as is (no suffix). The proxy/original link is made this way.
    /// </summary>
    public static string Stem(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        foreach (var suffix in new[] { "_proxy", "-proxy", " proxy", ".proxy", "_prx" })
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching suffix is removed: "a004_proxy_prx" loses "_prx" and
                // stays "a004_proxy".
                name = name[..^suffix.Length];
                break;
            }
        }

        // Lower-casing uses the invariant culture so the stem does not depend on the machine's
        // locale, e.g. a Turkish dotted/dotless i.
        return name.ToLowerInvariant();
    }

    /// <summary>
    /// Does this file count as a PROXY? If its top FOLDER is named Proxy or Proxies, yes;
    /// otherwise only if the NAME carries a proxy suffix.
    /// </summary>
    public static bool LooksLikeProxy(string folder, string fileName)
    {
        // Only the first segment counts: "Proxy/day1/a.mov" is a proxy, "Shots/Proxy/a.mov" is not
        // unless its name has a suffix.
        var first = folder.Replace('\\', '/').Split('/')[0];
        return first.Equals("Proxy", StringComparison.OrdinalIgnoreCase)
               || first.Equals("Proxies", StringComparison.OrdinalIgnoreCase)
               // A proxy suffix changes the stem: a000_proxy.mov -> a000.
               || !Path.GetFileNameWithoutExtension(fileName).Equals(Stem(fileName), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Conservative: if a video project has a Proxy folder but the originals folder got
    /// lost, it recreates only the originals folder, named in the language of the existing
    /// project folder. No folder is renamed. Returns true only when it creates the missing
    /// folder.
    /// </summary>
    public static bool EnsureOriginals(string root)
    {
        if (string.IsNullOrEmpty(root) || OriginalsDir(root) != null || Engine.Detect(root) != EngineKind.None)
        {
            return false;
        }

        try
        {
            if (!Directory.Exists(Path.Combine(root, "Proxy")))
            {
                return false; // "no originals" alone is not a video project
            }

            // Turkish is checked first, mirroring OriginalsNames; if both Proje and Project exist,
            // Orijinaller is created.
            var name = Directory.Exists(Path.Combine(root, "Proje")) ? "Orijinaller"
                : Directory.Exists(Path.Combine(root, "Project")) ? "Originals" : null;
            if (name == null)
            {
                return false; // neither name is present, so the layout is unknown
            }

            Directory.CreateDirectory(Path.Combine(root, name));
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---- NAME MATCHING: name stems -> path+size (media, indexed once) --------
    /// <summary>
    /// Index the original media of a video project ONCE (local read, no network bytes):
    /// "a004" -> "Orijinaller/C004/A004_L43R.RDC". Null when the project has no original
    /// media folder.
    /// </summary>
    public static Originals? Index(string root)
    {
        var dir = OriginalsDir(root);
        if (dir == null)
        {
            return null;
        }

        // Stems come from Stem, which lower-cases, so ordinal comparison is enough and lookups
        // from Find agree with it.
        var map = new Dictionary<string, (string Path, long Length)>(StringComparer.Ordinal);
        var total = 0L;
        var count = 0;
        try
        {
            foreach (var path in Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                     }))
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) continue; // removed since it was listed
                // Totals count every file enumerated, including ones whose stem lost the
                // collision, so TotalBytes can exceed the sum of ByStem lengths.
                total += fi.Length;
                count++;
                var stem = Stem(fi.Name);
                // Two files with one stem (a004.mov and A004_proxy.mov) collide; the larger one
                // wins, so a proxy lying beside its original never replaces it in the index.
                if (!map.TryGetValue(stem, out var old) || fi.Length > old.Length)
                {
                    map[stem] = (fi.FullName, fi.Length); // if multiple takes, keep the largest
                }

                // Counting stops once the map reaches 200,000 entries, so TotalBytes and Count
                // then cover only the files seen so far.
                if (map.Count >= 200_000)
                {
                    break; // memory guard; a project this large is indexed partially
                }
            }
        }
        catch { }

        return new Originals { Dir = dir, ByStem = map, TotalBytes = total, Count = count };
    }

    /// <summary>
    /// Index of a video project's original media: where each stem lives and how large it is,
    /// plus the totals over the whole folder.
    /// </summary>
    public sealed class Originals
    {
        public required string Dir { get; init; }
        public required Dictionary<string, (string Path, long Length)> ByStem { get; init; }
        public long TotalBytes { get; init; }
        public int Count { get; init; }

        /// <summary>Absolute path+size of the matching original for proxy name; if not found, null.</summary>
        public (string Path, long Length)? Find(string proxyName) =>
            ByStem.TryGetValue(Stem(proxyName), out var f) ? f : null;
    }

    /// <summary>
    /// Cache/temp folders: generated fresh on every pass and never needed by anyone else.
    /// Keeping them out of sync is the difference between the tool being usable and not.
    /// Matched on folder NAME, not path, so the rule holds wherever the editor puts them.
    /// </summary>
    public static readonly string[] CacheFolders =
    {
        "Adobe Premiere Pro Auto-Save", "Adobe Premiere Pro Video Previews",
        "Adobe Premiere Pro Audio Previews", "Adobe After Effects Auto-Save",
        "Media Cache", "Media Cache Files", "CacheClip", ".gallery",
    };
}
