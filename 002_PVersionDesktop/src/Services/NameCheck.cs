using System.Text;

namespace PVersion.Desktop.Services;

/// <summary>
/// The server's naming rule (<see cref="P4Service.GoodName"/>): finds the files and folders under a project
/// root whose names break it, suggests a name that keeps it, and renames on disk.
/// </summary>
public static class NameCheck
{
    public sealed class Issue
    {
        public string FullPath { get; init; } = "";
        public string Relative { get; init; } = "";
        public string Name => Path.GetFileName(FullPath);
        public string Suggested { get; init; } = "";
        public bool IsDir { get; init; }
        /// <summary>An Unreal package: other packages point at it by name, so Unreal itself renames it.</summary>
        public bool IsAsset { get; init; }
        /// <summary>In a Unity project: the .meta beside it is renamed with it.</summary>
        public bool Unity { get; init; }
        public bool CanRenameHere => !IsAsset;
    }

    public static List<Issue> Scan(string root) => Scan(root, new List<string>());

    /// <summary>
    /// Every file and folder whose own name breaks the rule; <paramref name="blocked"/> gets every file that
    /// can't be sent because its name or a folder above it breaks the rule.
    /// </summary>
    public static List<Issue> Scan(string root, List<string> blocked)
    {
        var issues = new List<Issue>();
        if (!Directory.Exists(root)) return issues;
        var kind = Engine.Detect(root);
        Walk(root, root, kind, false, issues, blocked);
        return issues;
    }

    private static void Walk(string root, string dir, EngineKind kind, bool under, List<Issue> issues, List<string> blocked)
    {
        IEnumerable<string> files, dirs;
        try { files = Directory.GetFiles(dir); dirs = Directory.GetDirectories(dir); }
        catch { return; }
        foreach (var f in files)
        {
            var name = Path.GetFileName(f);
            if (name.StartsWith(".p4", StringComparison.OrdinalIgnoreCase) || Engine.IsScratchPath(f, root, kind)) continue;
            var bad = !Good(name);
            // A Unity .meta goes with its asset: it is renamed with it, never on its own.
            if (kind == EngineKind.Unity && name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
            {
                if (bad || under) blocked.Add(f);
                continue;
            }
            if (bad) issues.Add(Make(root, f, false, kind));
            if (bad || under) blocked.Add(f);
        }
        foreach (var d in dirs)
        {
            if (Engine.IsScratchPath(d + Path.DirectorySeparatorChar, root, kind)) continue;
            var bad = !Good(Path.GetFileName(d));
            if (bad) issues.Add(Make(root, d, true, kind));
            Walk(root, d, kind, under || bad, issues, blocked);
        }
    }

    private static Issue Make(string root, string path, bool dir, EngineKind kind) => new()
    {
        FullPath = path,
        Relative = Path.GetRelativePath(root, path),
        Suggested = Suggest(Path.GetFileName(path)),
        IsDir = dir,
        IsAsset = !dir && kind == EngineKind.Unreal
                  && (path.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".umap", StringComparison.OrdinalIgnoreCase)),
        Unity = kind == EngineKind.Unity,
    };

    private static bool Good(string name) => P4Service.GoodName(name);

    /// <summary>Turkish letters become their plain twins, any other character outside the rule an underscore.</summary>
    internal static string Suggest(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            var plain = c switch
            {
                'ç' => 'c', 'Ç' => 'C', 'ğ' => 'g', 'Ğ' => 'G', 'ı' => 'i', 'İ' => 'I',
                'ö' => 'o', 'Ö' => 'O', 'ş' => 's', 'Ş' => 'S', 'ü' => 'u', 'Ü' => 'U',
                _ => c,
            };
            var decomposed = plain.ToString().Normalize(NormalizationForm.FormD)[0];
            sb.Append(Good(decomposed.ToString()) && decomposed != '/' ? decomposed : '_');
        }
        return sb.ToString();
    }

    /// <summary>Renames the file or folder to its suggested name; the error text, or null when it worked.</summary>
    public static string? Rename(Issue i)
    {
        var dir = Path.GetDirectoryName(i.FullPath) ?? "";
        var target = Path.Combine(dir, i.Suggested);
        if (File.Exists(target) || Directory.Exists(target))
            return L.T("{0}: {1} adında bir dosya zaten var", i.Name, i.Suggested);
        try
        {
            if (i.IsDir) Directory.Move(i.FullPath, target);
            else File.Move(i.FullPath, target);
            var meta = i.FullPath + ".meta";
            if (i.Unity && File.Exists(meta)) File.Move(meta, target + ".meta");
            AppLog.Write($"yeniden adlandırıldı: {i.Relative} → {i.Suggested}");
            return null;
        }
        catch (Exception e) { return $"{i.Name}: {e.Message}"; }
    }
}
