using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PVersion.Desktop.Services;

/// <summary>The bundled Unreal plugin's version and its place among installed engines.</summary>
public static class PluginUpdate {
    /// <summary>
    /// Version is 0 when the file gave none; Name is trimmed and empty when absent.
    /// </summary>
    public sealed record PluginVersion(int Version, string Name) {
        /// <summary>User-facing name; falls back to "#N" when the editor didn't write one.</summary>
        public string Text => Name.Length > 0 ? Name : "#" + Version;
    }

    /// <summary>Everything the plugin can be fetched from, with how it is named. Version and
    /// display name are filled once the package has been unpacked, or when it ships as a dir.</summary>
    public sealed record Package(int Version, string VersionName, string Source, string? Dir, string Sha256 = "") {
        /// <summary>User-facing name; falls back to "#N" when the build didn't write one.</summary>
        public string Text => VersionName.Length > 0 ? VersionName : "#" + Version;

        /// <summary>Two levels above the plugin folder, or null when the package has no folder.</summary>
        public string? PackagesDir => Dir != null ? Path.GetDirectoryName(Path.GetDirectoryName(Dir)) : null;
    }

    /// <summary>Beside the plugin: the sha256 of the zip this copy was derived from.</summary>
    public const string StampName = "package.sha256";

    /// <summary>The description of the change that puts this package into a project.</summary>
    public static string Description(Package pkg) => L.T("PVersion eklentisi {0}", pkg.Text);

    /// <summary>Where an installed engine's plugin lives, below the engine root.</summary>
    public static string PluginDir(string root) => Path.Combine(root, "Plugins", "PVersion");

    /// <summary>The version in a plugin directory's .uplugin, or null when there isn't one.</summary>
    public static PluginVersion? ReadVersion(string pluginDir) {
        // Any read or parse failure is treated the same as a missing file: null.
        try {
            var json = Path.Combine(pluginDir, "PVersion.uplugin"); if (!File.Exists(json)) return null;
            // Trailing commas and comments are how the editor writes .uplugin files; reading
            // them strictly would turn commenting out a line into a silent "not updatable".
            using var doc = JsonDocument.Parse(File.ReadAllText(json), new JsonDocumentOptions
                { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement; if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing, non-numeric, out-of-range or non-positive Version reads as 0 rather than
            // failing the whole file.
            int v = root.TryGetProperty("Version", out var p) && p.ValueKind == JsonValueKind.Number
                && p.TryGetInt32(out int n) && n > 0 ? n : 0;
            string name = root.TryGetProperty("VersionName", out var q)
                && q.ValueKind == JsonValueKind.String ? (q.GetString() ?? "").Trim() : "";
            return new PluginVersion(v, name);
        } catch { return null; }
    }

    /// <summary>The copy packaged with the client, or null when there is none or its version
    /// cannot be read.</summary>
    public static Package? Bundled(string packagesDir, string engine) {
        string? src = UnrealPlugin.PackageFor(packagesDir, engine);
        if (src == null) return null;
        var v = ReadVersion(src);
        // A folder without a readable .uplugin counts as no bundled copy.
        return v == null ? null : new Package(v.Version, v.Name, "bundled", src);
    }

    /// <summary>What the console has published for `engine`. Null when nothing is published
    /// or the published version is not positive.</summary>
    public static async Task<Package?> Published(ConsoleClient console, string engine, CancellationToken ct) {
        var info = await console.GetPluginInfo(engine, ct);
        // A version of 0 or below is treated as nothing published.
        return info == null || info.Version <= 0 ? null
            : new Package(info.Version, info.VersionName, "console", null, info.Sha256 ?? "");
    }

    /// <summary>The newer of two copies; the console's wins a tie.</summary>
    public static Package? Best(Package? console, Package? bundled) =>
        console != null ? (bundled != null && bundled.Version > console.Version ? bundled : console)
        : bundled;

    /// <summary>The offer itself when it already has a folder; otherwise a copy unpacked and
    /// stamped under <paramref name="downloadRoot"/>, kept apart per engine and reused while its
    /// stamp and version still match. Null when it could not be fetched, verified or unpacked.</summary>
    public static async Task<Package?> Download(ConsoleClient console, string engine, Package offer, string downloadRoot, CancellationToken ct) {
        // A copy with a folder, such as the bundled one, is used as it stands without download or
        // checks.
        if (offer.Dir != null) return offer;
        string intake = Path.Combine(downloadRoot, PluginBuild.Folder(engine));
        string pkgDir = Path.Combine(intake, "PVersion"), stamp = Path.Combine(intake, StampName);
        try {
            // A stamp only counts when the offer names a hash and the unpacked copy still builds
            // and carries the offered version; anything else falls through to a fresh download.
            if (offer.Sha256.Length > 0 && File.Exists(stamp)
                && File.ReadAllText(stamp).Trim().Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase)
                && PluginBuild.Built(pkgDir)) {
                var v = ReadVersion(pkgDir);
                if (v?.Version == offer.Version) return offer with { Dir = pkgDir };
            }
        } catch { /* a damaged leftover is simply re-fetched */ }
        Directory.CreateDirectory(downloadRoot);
        // A fresh GUID per attempt keeps concurrent or leftover downloads for the same engine from
        // colliding.
        string zip = Path.Combine(downloadRoot, $".PVersion-{PluginBuild.Folder(engine)}-{Guid.NewGuid():N}.zip");
        try {
            if (!await console.DownloadPlugin(engine, zip, ct)) return null;
            string sum = Sha256Of(zip);
            // A console swapping the bytes behind a listed hash must not slip past the update prompt.
            if (offer.Sha256.Length > 0 && !sum.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase)) {
                AppLog.Write("eklenti paketi doğrulanamadı: " + sum + " ≠ " + offer.Sha256); return null; }
            // Unpacking runs off the caller's thread; the stamp is written only after it succeeds,
            // so a half-unpacked copy is never reused.
            if (!await Task.Run(() => PluginBuild.Unpack(zip, engine, downloadRoot), ct)) return null;
            File.WriteAllText(stamp, sum);
            var unpacked = ReadVersion(pkgDir);
            // The returned version comes from the unpacked .uplugin, not from the offer, and the
            // hash recorded is the one actually computed.
            return unpacked == null ? null : new Package(unpacked.Version, unpacked.Name, "console", pkgDir, sum);
        } finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>
    /// Lowercase hex, 64 characters; comparisons against it ignore case anyway.
    /// </summary>
    internal static string Sha256Of(string file) {
        using var f = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).ToLowerInvariant();
    }

    public enum Result { Updated, UpToDate, NotInstalled, TestInstall, HeldByOthers, OpenHere, Failed }

    /// <summary>What an update attempt came to. Change holds how far the version moved; HeldBy lists what keeps
    /// the plugin from being replaced.</summary>
    public sealed record Outcome(Result Result, int Change = 0, IReadOnlyList<string>? HeldBy = null,
                                  string Detail = "", PluginVersion? Installed = null);
}
