/*
 * Holds the result of a Perforce command plus records describing depot files, and thin wrappers
 * that each run one p4 command through Run or RunOnFiles. Each call yields a Result with exit code
 * and output text; Ok turns a failed result, or one that MissedFiles flags, into a P4Failed
 * exception carrying that result.
 */
namespace PVersion.Desktop.Services;

/// <summary>
/// Perforce çağrıları.
/// </summary>
public sealed partial class P4Service
{
    public sealed record Result(int Code, string Out, string Err)
    {
        public bool Ok => Code == 0;
        public IReadOnlyList<string> LocalWork { get; init; } = Array.Empty<string>();
        public IReadOnlyList<ServerCopy> ServerToo { get; init; } = Array.Empty<ServerCopy>();
        public string Backup { get; init; } = "";
        /// <summary>
        /// Gives trimmed Out alone when Err is blank; otherwise Out and Err joined by a newline,
        /// then trimmed.
        /// </summary>
        public string Text => string.IsNullOrWhiteSpace(Err) ? Out.Trim() : (Out + "\n" + Err).Trim();
    }

    public Task<Result> RevertFile(ProjectSetting p, string depotPath, CancellationToken ct = default) => RunOnFiles(p, ct, [depotPath], ["revert"]);

    public Task<Result> Edit(ProjectSetting p, string depotPath, CancellationToken ct = default) => Run(p, null, ct, "edit", depotPath);

    /// <summary>
    /// Flushing to #none marks every depot file as not held by the workspace without touching local
    /// files.
    /// </summary>
    public Task<Result> Forget(ProjectSetting p, CancellationToken ct = default) => Run(p, null, ct, "flush", $"//{p.Depot}/...#none");

    public Task<Result> Opened(ProjectSetting p, CancellationToken ct = default) => Run(p, null, ct, "opened");

    public Task<Result> Submit(ProjectSetting p, string description, CancellationToken ct = default) => Run(p, null, ct, "submit", "-d", description);

    /// <summary>
    /// The -a flag reverts only opened files whose content is unchanged.
    /// </summary>
    public Task<Result> RevertUnchanged(ProjectSetting p, CancellationToken ct = default) => Run(p, null, ct, "revert", "-a");

    /// <summary>
    /// Throws even on exit code 0 when MissedFiles reports the result.
    /// </summary>
    internal static void Ok(Result r) { if (!r.Ok || MissedFiles(r)) throw new P4Failed(r); }

    /// <summary>
    /// Null becomes empty; for example "C:\Proj\" becomes "c:/proj", so paths compare regardless of
    /// slash style and case.
    /// </summary>
    internal static string NormPath(string s) => (s ?? "").Replace('\\', '/').TrimEnd('/').ToLowerInvariant();

    internal static Deleted NotDeleted(string why) => new Deleted(false, 0, why, Array.Empty<string>());

    /// <summary>
    /// With no '/' in the path, LastIndexOf gives -1 and the whole path is returned.
    /// </summary>
    internal static string FileName(FileFacts f) => f.DepotPath[(f.DepotPath.LastIndexOf('/') + 1)..];

    public enum Session { Open, Refused, Unreachable }

    sealed class P4Failed(Result r) : Exception(r.Text) { public Result Result { get; } = r; }

    public sealed record SyncState(int Done, int Total, long DoneBytes, long TotalBytes, long Speed = 0, string Current = "", string Transfer = "");

    public sealed record ServerCopy(string DepotPath, string Local, int HeadRev)
    {
        public string Name => DepotPath[(DepotPath.LastIndexOf('/') + 1)..];
        public string Folder
        {
            get
            {
                int last = DepotPath.LastIndexOf('/');
                // Requiring last > 1 leaves paths whose only slashes are the leading "//" with no
                // folder.
                string dir = last > 1 ? DepotPath[..last] : "";
                int first = dir.IndexOf('/', 2);
                // Skips the depot name: "//depot/a/b/f.txt" gives dir "//depot/a/b", first is 7,
                // result "a/b"; "//depot/f.txt" gives "".
                return first <= 0 ? "" : dir[(first + 1)..];
            }
        }
        public bool PluginBinary => IsPluginBinaryPath(DepotPath);

        /// <summary>
        /// Plugin binaries get advice to take the server copy; other files ask the user to pick
        /// one.
        /// </summary>
        public string Advice => PluginBinary
            ? L.T("eklentinin derlenmiş dosyası; Sunucudakini al önerilir")
            : L.T("bilgisayarındaki kopya sunucudakinden farklı; birini seç");
    }

    public sealed record FileRow(string DepotPath, string Action, string User, string Workspace, string Change)
    {
        public string Name => DepotPath[(DepotPath.LastIndexOf('/') + 1)..];
        public string Folder
        {
            get
            {
                int last = DepotPath.LastIndexOf('/');
                string dir = last > 1 ? DepotPath[..last] : "";
                int first = dir.IndexOf('/', 2);
                return first <= 0 ? "" : dir[(first + 1)..];
            }
        }
        /// <summary>
        /// Actions not listed are shown as their raw names.
        /// </summary>
        public string ActionText => Action switch
        {
            "add" => L.T("yeni"),
            "edit" => L.T("değişti"),
            "delete" => L.T("silindi"),
            "move/add" or "move/delete" => L.T("taşındı"),
            "branch" => L.T("kopyalandı"),
            "integrate" => L.T("birleşti"),
            _ => Action,
        };
        /// <summary>
        /// Gives "user · workspace", just the user when no workspace is set, or empty when there is
        /// no user.
        /// </summary>
        public string Who => !string.IsNullOrEmpty(User) ? User + (string.IsNullOrEmpty(Workspace) ? "" : " · " + Workspace) : "";
        public bool Offline => Change == "offline";
        public bool IsAdd => Action is "add" or "move/add" or "branch";
        public bool IsDelete => Action is "delete" or "move/delete";
        /// <summary>
        /// Any action that is neither add nor delete, such as "integrate", counts as an edit.
        /// </summary>
        public bool IsEdit => !IsAdd && !IsDelete;
        public string ClientFile { get; init; } = "";
        /// <summary>The local file lies outside the project's own folder (under another root of the workspace).</summary>
        public bool UnderOtherRoot { get; init; }
        public string Type { get; init; } = "";
        public bool Locked { get; init; }
        public int Rev { get; init; }
        public string Local { get; init; } = "";
        public string Label => Thumbs.Label(Name);
    }
}
