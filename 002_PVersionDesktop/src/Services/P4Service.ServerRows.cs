using System;
using System.Globalization;
using System.Linq;

namespace PVersion.Desktop.Services;

/// <summary>
/// Perforce'un bizim ihtiyacımız olan kısmını sarar: görünüm eşlemesi, değişiklik listesi,
/// opened, sync, submit.
/// </summary>
public sealed partial class P4Service
{
    public sealed record ChangeRow(int Number, string User, DateTimeOffset Time, string Description)
    {
        public string When  => Time.ToLocalTime().ToString("dd.MM HH:mm");
        /// <summary>
        /// Text longer than 120 characters is cut to 120, and the ellipsis is added after that.
        /// </summary>
        public string Short => Description.Length <= 120 ? Description : Description[..120] + "…";

        public bool IsNew { get; init; }
        /// <summary>Tam şu an bulunduğum sürüm.</summary>
        public bool IsHere { get; init; }
        public string Milestones { get; init; } = ""; // "v1.2.0, ana-sürüm"
        public bool HasMilestone => Milestones.Length > 0;

        /// <summary>
        /// An empty user shows "?" rather than failing on User[0].
        /// </summary>
        public string Initial   => User.Length > 0 ? char.ToUpper(User[0], CultureInfo.CurrentCulture).ToString() : "?";

        public string Day
        {
            get
            {
                var local = Time.ToLocalTime();
                // Days count calendar dates, not elapsed hours, so 23:50 yesterday is still "dün".
                // Dates two or more days back, and future times (negative days), show the full
                // date.
                int days  = (DateTime.Today - local.Date).Days;
                return days switch
                {
                    0 => L.T("bugün {0}", local.ToString("HH:mm")),
                    1 => L.T("dün {0}", local.ToString("HH:mm")),
                    _ => local.ToString("dd.MM.yyyy HH:mm"),
                };
            }
        }
    }

    public sealed record ServerEntry(
        string DepotPath,
        int HeadRev, int HaveRev,
        string HeadAction,   // add / edit / delete / integrate...
        string Action,       // sizde şu an açık olan, yoksa boş
        string OtherOpen,    // benden başkası açmışsa kim
        bool OtherLock,      // exclusive checkout
        long Size,
        DateTimeOffset HeadTime)
    {
        /// <summary>
        /// With no '/', LastIndexOf gives -1, so the whole path is returned.
        /// </summary>
        public string Name   => DepotPath[(DepotPath.LastIndexOf('/') + 1)..];
        /// <summary>Sunucuda head sürümünde dosya var mı? head-action silme ise yoktur.</summary>
        public bool Live     => HeadRev > 0 && HeadAction is not ("delete" or "move/delete" or "purge" or "archive");
        /// <summary>
        /// "ayse@laptop" gives "ayse". Text without '@' is returned unchanged, and empty stays
        /// empty.
        /// </summary>
        public string OtherUser => OtherOpen.Length > 0 && OtherOpen.Contains('@')
            ? OtherOpen[..OtherOpen.IndexOf('@')] : OtherOpen;
    }

    public sealed record SyncedFile(string DepotPath, int HeadRev, int HaveRev, string HeadAction, string ClientFile);

    public sealed record FileFacts(
        string DepotPath,
        int HeadRev,
        int HaveRev,
        string HeadAction,
        string OtherOpen,        // benden başkası açmışsa kim
        bool OtherLock,          // exclusive checkout
        string ClientFile = "",
        string Action = "")      // benim açtığım kip; boşsa açmamışım
    {
        /// <summary>
        /// Same split as ServerEntry.OtherUser. An empty OtherOpen has no '@', so it comes back
        /// empty.
        /// </summary>
        public string OtherUser  => OtherOpen.Contains('@') ? OtherOpen[..OtherOpen.IndexOf('@')] : OtherOpen;
        public bool   OnServer   => HeadRev > 0 && HeadAction is not ("delete" or "move/delete" or "purge" or "archive");
    }

    public sealed record Discarded(bool Ok, string Local, string Why);
}
