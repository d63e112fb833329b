/*
 * Nested result types for P4Service: deletion outcomes, per-file disk state, audit tallies, local
 * work lists, and shelf, pull-plan and revision rows. Most carry data only, adding small derived
 * display values and one file-system check.
 */
using System.Text.Json;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    public sealed record Deleted(bool Ok, int Change, string Why, IReadOnlyList<string> Left);

    public sealed record DiskState(string DepotPath, string Local, string Status)
    {
        public bool Writable
        {
            get
            {
                try
                {
                    // True only when the file exists and lacks the ReadOnly attribute; a missing
                    // file or any exception while reading attributes yields false.
                    return File.Exists(Local) && !File.GetAttributes(Local).HasFlag(FileAttributes.ReadOnly);
                }
                catch { return false; }
            }
        }
    }

    /// <summary>Raporlanabilen sonuç.</summary>
    public sealed class AuditReport
    {
        public List<string> ChangedHeld { get; } = new(); public List<string> NewOpened { get; } = new();
        public List<string> NameBlocked { get; } = new(); public List<string> LongOpen { get; } = new();
        public List<ServerCopy> ServerToo { get; } = new();
        public int Redownloaded { get; set; }
        public int ChangedOpened { get; set; }
        public int MadeReadOnly { get; set; }
        public int ShelfDropped { get; set; }
        public int MatchedServer { get; set; }
    }

    public sealed class LocalWork
    {
        public List<string> Opened { get; } = new();
        public List<string> Edited { get; } = new();
        public List<string> Damaged { get; } = new();
        public List<string> New { get; } = new();
        /// <summary>
        /// Damaged files are not counted: 2 opened, 1 edited, 3 damaged and 1 new give 4.
        /// </summary>
        public int Count => Opened.Count + Edited.Count + New.Count;
        /// <summary>
        /// Keeps the text after the last '/', so "//depot/a/b.txt" becomes "b.txt"; a path without
        /// '/' has LastIndexOf -1 and stays whole. Damaged files are left out here too.
        /// </summary>
        public IEnumerable<string> Names => Opened.Concat(Edited).Concat(New).Select(d => d[(d.LastIndexOf('/') + 1)..]);
    }
    public sealed record ShelfRow(int Change, string Workspace, string Machine, DateTimeOffset Time, int Files)
    {
        /// <summary>
        /// Day, month and time without the year, in the machine's local time zone.
        /// </summary>
        public string When => Time.ToLocalTime().ToString("dd.MM HH:mm");
    }

    public sealed record PullPlanRow(string DepotFile, string ClientFile, string Action);

    public sealed record RevRow(int Rev, int Change, string Action, string User, DateTimeOffset Time, string Description)
    {
        public string When => Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        /// <summary>
        /// Any action not listed falls back to the raw action string.
        /// </summary>
        public string ActionText => Action switch
        {
            "add" => L.T("eklendi"),
            "edit" => L.T("değişti"),
            "delete" => L.T("silindi"),
            "move/add" => L.T("taşındı"),
            "branch" => L.T("kopyalandı"),
            "integrate" => L.T("birleşti"),
            _ => Action,
        };
        /// <summary>
        /// A 150-character description becomes its first 100 characters plus "…"; one of exactly
        /// 100 stays unchanged.
        /// </summary>
        public string Short => Description.Length > 100 ? Description[..100] + "…" : Description;
    }
}
