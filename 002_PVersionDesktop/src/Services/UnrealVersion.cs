/*
 * Reads Unreal Engine version numbers from free text and from an engine's
 * Engine/Build/Build.version JSON, and works out which engine a workspace root runs on. ForProject
 * finds the project file, takes its association, resolves it to an engine directory through the
 * install list, and reads that engine's Build.version via OfEngineDir and ParseBuildVersion. Parse
 * is applied to the association too, so a numeric association can veto an engine of a different
 * major.minor. Most lookups catch exceptions and return null instead of throwing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PVersion.Desktop.Services;

/// <summary>An Unreal release number for the UI (5.7.4, or just 5.7 for preview builds).</summary>
public static class UnrealVersion
{
    /// <summary>
    /// Changelist and Branch are filled only by ParseBuildVersion. Record equality compares all
    /// five fields, but ordering uses only Major and Minor.
    /// </summary>
    public sealed record Version(int Major, int Minor, int? Patch = null, int Changelist = 0, string Branch = "")
        : IComparable<Version>
    {
        /// <summary>
        /// With Patch null, (5, 7, null) prints "5.7"; with Patch 4 it prints "5.7.4".
        /// </summary>
        public string Text => Patch is { } p ? $"{Major}.{Minor}.{p}" : Short;
        public string Short => $"{Major}.{Minor}";

        /// <summary>
        /// Patch, Changelist and Branch are ignored, so 5.7.4 against 5.7.1 gives 0 and NewerThan
        /// is false. A null other sorts below any version.
        /// </summary>
        public int CompareTo(Version? other) =>
            other is null ? 1 :
            Major != other.Major ? Major.CompareTo(other.Major) :
            Minor.CompareTo(other.Minor);

        public bool NewerThan(Version other) => CompareTo(other) > 0;
        public override string ToString() => Text;
    }

    /// <summary>"5.7.4", or — when Unreal doesn't say (preview builds) — "5.7".</summary>
    public static Version? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Unanchored, so it takes the first x.y or x.y.z anywhere: "UE_5.7" gives 5.7 and
        // "5.7.4-preview" gives 5.7.4. Digits too large for int fail TryParse and give null.
        var match = Regex.Match(text, @"(\d+)\.(\d+)(?:\.(\d+))?");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var major) ||
            !int.TryParse(match.Groups[2].Value, out var minor))
        {
            return null;
        }

        // An overflowing patch only drops the patch; major and minor are still returned.
        int? patch = match.Groups[3].Success && int.TryParse(match.Groups[3].Value, out var p) ? p : null;
        return new Version(major, minor, patch);
    }

    /// <summary>Reads Build.version: MajorVersion.MinorVersion.PatchVersion, plus changelist
    /// and branch. Null when MajorVersion or MinorVersion is missing or the file is unreadable.</summary>
    public static Version? ParseBuildVersion(string json)
    {
        try
        {
            // Trailing commas and comments are tolerated; any other malformed JSON throws and
            // lands in the catch.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            var root = doc.RootElement;
            // Only JSON numbers that fit in Int32 count; a quoted "5" reads as missing.
            int? Int(string name) =>
                root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i)
                    ? i : null;
            if (Int("MajorVersion") is not { } maj || Int("MinorVersion") is not { } min)
            {
                return null;
            }

            var branch = root.TryGetProperty("BranchName", out var b) && b.ValueKind == JsonValueKind.String
                ? b.GetString() ?? "" : "";
            // A missing PatchVersion leaves Patch null, so Text shows two parts; a missing
            // Changelist becomes 0.
            return new Version(maj, min, Int("PatchVersion"), Int("Changelist") ?? 0, branch);
        }
        catch
        {
            return null;
        }
    }

    public static Version? OfEngineDir(string engineDir)
    {
        if (string.IsNullOrEmpty(engineDir))
        {
            return null;
        }

        try
        {
            var file = Path.Combine(engineDir, "Engine", "Build", "Build.version");
            return File.Exists(file) ? ParseBuildVersion(File.ReadAllText(file)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>What the project says about its engine ("5.7", as UE writes it).</summary>
    public static string? Association(string uproject) =>
        UnrealTools.Association(uproject);

    /// <summary>Which engine a workspace root runs on: the .uproject association and the
    /// Build.version of the engine it resolves to. The engine is dropped when a numeric
    /// association names a different major.minor.</summary>
    public static (string? Association, Version? Engine) ForProject(string root) =>
        ForProject(root, null);

    public static (string? Association, Version? Engine) ForProject(
        string root, IEnumerable<UnrealTools.Install>? installs)
    {
        try
        {
            var project = UnrealTools.ProjectFile(root);
            if (project is null)
            {
                return (null, null);
            }

            var association = Association(project);
            // When no installs are passed, the installed engines are looked up here.
            var engine = OfEngineDir(UnrealTools.EngineDirFor(association, installs ?? UnrealTools.Installs()));
            // Only purely numeric associations such as "5.7" or "5.7.4" are checked; any other
            // association keeps the engine. Example: association "5.6" resolving to an engine at
            // 5.7.2 gives a null engine.
            if (engine is not null && association is { Length: > 0 } &&
                Regex.IsMatch(association.Trim(), @"^\d+\.\d+(\.\d+)?$") &&
                Parse(association) is { } a &&
                (a.Major != engine.Major || a.Minor != engine.Minor))
            {
                engine = null;
            }

            return (association, engine);
        }
        catch
        {
            return (null, null);
        }
    }
}
