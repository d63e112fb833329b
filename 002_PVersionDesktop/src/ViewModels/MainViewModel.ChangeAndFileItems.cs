using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public sealed class ChangeItem(P4Service.FileRow row)
    {
        public P4Service.FileRow Row { get; } = row;
        public string DepotPath => Row.DepotPath;
        public string Name => Row.Name;
        public string Folder => Row.Folder;
        public string ActionText => Row.ActionText;
        public string Change => Row.Change;
        public bool IsNew => Row.Action is "add" or "move/add";
        public bool IsDelete => Row.Action is "delete" or "move/delete";
        /// <summary>
        /// Any action other than add or delete, including integrate or an empty action, counts as
        /// an edit.
        /// </summary>
        public bool IsEdit => !IsNew && !IsDelete;
        public string LockedBy { get; set; } = "";
        public string Local { get; set; } = "";
        public bool HasLock => LockedBy.Length > 0;
        public bool Conflict { get; set; }
        public bool BadName { get; set; }
        public bool NeedsNewFirst { get; set; }
        public bool Redirector { get; set; }
        public bool OnServerToo { get; set; }
        /// <summary>Already in a numbered pending change (not the default one).</summary>
        public bool Staged => int.TryParse(Row.Change, out _);
        /// <summary>Zaten bu PC'deki sette açık; açmaya gerek kalmadı.</summary>
        public bool Opened => !Row.Offline && !Row.Change.StartsWith("locked:");
        /// <summary>Gönderilebilir mi; uyarılı bir şey varsa hayır, tik kaldırılır.</summary>
        public bool CanSend => Opened && !Conflict && !BadName && !Redirector && !NeedsNewFirst && !OnServerToo && LockedBy.Length == 0;
        /// <summary>Tik kaldırılmışsa neden; tıklamanın yaptığı şey başlığında duruyordu, kişi denemeden öğrenemiyordu.</summary>
        public string Reason => OnServerToo ? L.T("sunucuda da var; 'Sunucuda da var' listesinden birini seç") :
            Redirector ? L.T("eski adın yönlendirmesi; Bırak ile kaldır") :
            BadName ? L.T("ad kuralına aykırı; 'Dosya adları' sekmesinden düzelt") :
            LockedBy.Length > 0 ? L.T("{0}'de · senin kaydın bilgisayarında, o gönderince sana geçer", LockedBy) :
            Conflict ? L.T("biri daha yeni bir sürüm gönderdi; birini seç") :
            NeedsNewFirst ? L.T("önce yenileri gönder") :
            !Opened ? L.T("sunucuya alınamadı") : "";
        public bool HasReason => Reason.Length > 0;
        /// <summary>Değişen bir görseli yan yana göstermek için orijinali de getirilir.</summary>
        public bool CanCompare => IsEdit && Thumbs.Previewable(Name);
    }

    /// <summary>Ulaşılamayan dosya; Gösterge panelinde listelenir.</summary>
    public sealed record BlockedFile(string Local, string Name, string Folder)
    {
        /// <summary>
        /// A null argument set means the file cannot be shown in the file manager, which hides the
        /// reveal option.
        /// </summary>
        public bool CanReveal => Explorer.SelectArgs(Local) != null;
        public string RevealTip => Explorer.RevealTip(Explorer.IsAsset(Local));
    }

    /// <summary>Gönder işleminin sonucu.</summary>
    internal sealed record SendOutcome(
        bool Ok, int Sent, IReadOnlyList<ChangeItem> Held, bool NeedsConfirm, string Message, int Change = 0);

    internal sealed record EditorSend(
        string Description, bool IncompleteOk, IReadOnlyCollection<string> Only);

    /// <summary>Dosyalar sekmesindeki ızgara; klasör ve dosya aynı kutuya yan yana gelsin diye ortak taban.</summary>
    public abstract class FilesEntry : ObservableObject
    {
        /// <summary>Görünen ad; klasörde de dosyada da orada durur.</summary>
        public string Name { get; init; } = "";
    }

    /// <summary>Proje içindeki bir klasör; üstüne çift tıklayınca girilir, geri dönülür.</summary>
    public sealed class FolderTile : FilesEntry
    {
        public bool LocalOnly { get; init; }
        /// <summary>Proje kökünden itibaren tam yol; girince çekilen dosyaların karşılığı bu.</summary>
        public string Rel { get; init; } = "";
        public string Note { get; init; } = "";
    }

    /// <summary>Proje içinde gezilen bir dosya. "egitim.mp4 (Eğitim Videosu)" satırı burada kutu olarak görünür.</summary>
    public sealed partial class FileTile : FilesEntry
    {
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApprove), nameof(StatusKey), nameof(StatusText), nameof(HasStatus), nameof(IsDraft), nameof(IsReview), nameof(IsApproved), nameof(IsChanges), nameof(TagsText), nameof(HasTags))]
        private ConsoleClient.FileMark mark;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOpenNotes), nameof(OpenNotesText))]
        private int openNotes;
        /// <summary>
        /// Same rule for Ai: every property computed from it must appear here, or the grid keeps
        /// showing the old text.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAi), nameof(AiText), nameof(AiDescription), nameof(AiChips), nameof(AiIsOld))]
        private ConsoleClient.AiTag ai;

        public Thumbs.Kind Kind { get; init; }
        public long Size { get; init; }
        /// <summary>Bu bilgisayardaki en son sürüm; sunucudaki en yüksek.</summary>
        public int HaveRev { get; init; }
        public int HeadRev { get; init; }
        public bool OnServer { get; init; }
        public bool Here { get; init; }
        /// <summary>Sunucuda yok; Perforce'un göz ardı ettiği kameranın gitmeyen orijinali.</summary>
        public bool LocalOnly { get; init; }
        /// <summary>Orijinaller klasörü kurulu olduğu için boş değer gerçekten "dosya yok" demektir; kurulu değilken . gösterilmiyordu, kullanıcı asıl sorunu göremiyordu.</summary>
        public bool OriginalLooked { get; init; }

        /// <summary>
        /// Zero or negative sizes produce no text, which also drops the separator from Sub and
        /// Where.
        /// </summary>
        public string SizeText => Size <= 0 ? "" : P4Service.SizeText(Size);
        /// <summary>
        /// Order matters: local-only and new files are described before revision numbers are
        /// compared, because neither has a meaningful head revision.
        /// </summary>
        public string RevText => LocalOnly ? L.T("yalnızca bu bilgisayarda") :
            Mine is "add" or "move/add" ? L.T("yeni, gönderilmedi") :
            !OnServer ? L.T("sunucuda yok") :
            HaveRev == HeadRev ? L.T("Sürüm {0}", HeadRev) :
            HaveRev == 0 ? L.T("sunucuda sürüm {0}", HeadRev) :
            L.T("sende {0}, sunucuda {1}", HaveRev, HeadRev);
        public string Sub => SizeText.Length > 0 ? RevText + " · " + SizeText : RevText;

        public bool IsMineNew => Mine is "add" or "move/add";
        public bool IsMineEdit => Mine is "edit" or "integrate";
        public bool IsMineDelete => Mine is "delete" or "move/delete";
        /// <summary>
        /// A lock held by someone else hides itself once this PC has the file open for edit, so the
        /// row reads as "Changed" rather than under another person's name.
        /// </summary>
        public bool IsLocked => LockedBy.Length > 0 && !IsMineEdit;
        public bool IsMissing => !Here && OnServer;
        /// <summary>
        /// Only a file that is present, was synced at least once and has no pending action of its
        /// own counts as behind; HaveRev 0 is reported as missing instead, e.g. have 3, head 5 with
        /// nothing open gives true.
        /// </summary>
        public bool IsBehind => Here && OnServer && HaveRev > 0 && HaveRev < HeadRev && Mine.Length == 0;
        public bool NoOriginal => OriginalLooked && Original.Length == 0;

        /// <summary>"Silinecek" değil, "Silindi/Kaldırılacak": bu bilgisayarda artık yok; gönderince sunucudan da kalkar.</summary>
        public string Badge => IsMineNew ? L.T("Yeni") :
            IsMineEdit ? L.T("Değişti") :
            IsMineDelete ? L.T("Silindi") :
            IsLocked ? LockedBy :
            IsMissing ? L.T("Sende yok") :
            IsBehind ? L.T("Yeni sürüm") :
            LocalOnly ? L.T("Yalnızca burada") :
            NoOriginal ? L.T("Orijinali yok") : "";
        public bool HasBadge => Badge.Length > 0;
        /// <summary>Yeşil yalnızca dikkat çekilmesi gereken satırlara; aksi halde hep kenarda yanıp sönüyordu.</summary>
        public bool BadgeOk => IsMineNew;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so an edit always warns, and a missing original warns
        /// only when no stronger badge would take the place.
        /// </summary>
        public bool BadgeWarn => IsMineEdit || NoOriginal && !IsMineNew && !IsLocked && !IsMissing && !IsBehind;
        public bool BadgeLock => IsLocked && !IsMineNew && !IsMineEdit && !IsMineDelete;
        /// <summary>Sadece kullanıcıya ne olduğunu söyleyen rozetler; sarı üçgenin "dikkat" anlamıyla çakışmıyorlar.</summary>
        public bool BadgeInfo => (IsMissing || IsBehind) && Mine.Length == 0 && !IsLocked;
        /// <summary>
        /// Muted is the fallback colour for any badge that none of the other four claims, e.g. a
        /// "Yalnızca burada" tile.
        /// </summary>
        public bool BadgeMuted => HasBadge && !BadgeOk && !BadgeWarn && !BadgeLock && !BadgeInfo;

        /// <summary>Detay kısmında yazan bir cümle; üstüne gelince teknik ifadeyi değil kullanıcıya ne yapması gerektiğini görsün diye.</summary>
        public string StateLine
        {
            get
            {
                // Checks run in the same priority as Badge so the sentence and the badge never
                // disagree.
                if (LocalOnly) return L.T("Kamera orijinali: bu bilgisayarda kalır, sunucuya gönderilmez. Ekip proxy ile çalışır; kurgu geri gelince program buna bağlanır.");
                if (IsMineNew) return L.T("Yeni dosya; Değişikliklerim'de gönderilmeyi bekliyor.");
                if (IsMineEdit) return L.T("Sende değişti; Değişikliklerim'de gönderilmeyi bekliyor.");
                if (IsMineDelete) return L.T("Sende silindi; gönderince sunucudan da kalkar.");
                if (IsLocked) return L.T("{0} üstünde çalışıyor; o gönderince sana geçer.", LockedBy);
                if (IsMissing) return L.T("Henüz bu bilgisayarda yok; Güncelle ve aç ile gelir.");
                if (IsBehind) return L.T("Sunucuda daha yeni bir sürüm var; Güncelle ve aç ile gelir.");
                return OnServer ? L.T("Sunucudakiyle aynı.") : L.T("Sunucuda yok; göz ardı listesindeyse hiç gönderilmez.");
            }
        }

        /// <summary>Orijinalin tam yolu; var mı bilinmediğinde bunu uydurmak yerine boş bırakılıyor, proxy'ye tık atınca kullanıcı "bulunamadı" sanıyordu.</summary>
        public string OriginalLine => Original.Length > 0 ? L.T("Orijinali bu bilgisayarda: {0}", Original) :
            NoOriginal ? L.T("Orijinali bu bilgisayarda bulunamadı (aynı adla Orijinaller klasöründe olmalı).") : "";
        public bool HasOriginalLine => OriginalLine.Length > 0;

        /// <summary>
        /// Files of the Unreal kind are never opened directly from the grid, even when present
        /// here.
        /// </summary>
        public bool CanOpen => Here && Kind != Thumbs.Kind.Unreal;
        public string Where => (Folder.Length > 0 ? Folder : L.T("proje klasörü")) + " · " + Label +
            (SizeText.Length > 0 ? " · " + SizeText : "");

        public double Dim => IsMissing ? 0.55 : 1;
        public bool CanHistory => OnServer;
        public bool CanNudge => IsLocked;
        /// <summary>
        /// Local-only camera originals cannot be deleted from here; anything else must exist on the
        /// server or on this PC.
        /// </summary>
        public bool CanDelete => !LocalOnly && (OnServer || Here);

        /// <summary>İşaret önceki bir sürüme verildiyse neye bakıldığını bilmek ister.</summary>
        public bool MarkIsOld => Mark != null && HeadRev > 0 && Mark.Rev < HeadRev;
        public string StatusKey => Mark?.Status ?? "";
        public string StatusText => MainViewModel.StatusLabel(StatusKey) + (MarkIsOld ? " · v" + Mark!.Rev : "");
        public bool HasStatus => StatusKey.Length > 0;
        public bool IsDraft => StatusKey == "draft";
        public bool IsReview => StatusKey == "review";
        public bool IsApproved => StatusKey == "approved";
        public bool IsChanges => StatusKey == "changes";
        /// <summary>
        /// The pattern treats a null tag list and an empty one alike, giving an empty string.
        /// </summary>
        public string TagsText => Mark?.Tags is { Count: > 0 } t ? string.Join(" · ", t) : "";
        public bool HasTags => TagsText.Length > 0;

        public bool HasOpenNotes => OpenNotes > 0;
        public string OpenNotesText => L.T("{0} açık not", OpenNotes);

        /// <summary>Gözden geçir.../Henüz bakılmadı; sunucuda olan bir dosyaya işaret koymak mümkün.</summary>
        public bool CanReview => OnServer && HeadRev > 0 && !LocalOnly;
        /// <summary>Zaten sunucusunda olanla aynı duruma tıklamak anlamsız; menü yoklama yapıp duruyordu.</summary>
        public bool CanApprove => CanReview && !(Mark?.Status == "approved" && Mark.Rev >= HeadRev);

        public bool HasAi => Ai != null;
        /// <summary>Cümle etiketlerden geliyor; önce etiketler gösteriliyordu, yanına "↺ v34" gibi bir ek geliyordu, düzensizleşiyordu. Cümle tam etiketleri içerdiğinden çip gösterim olarak yeterli.</summary>
        public System.Collections.Generic.IReadOnlyList<string> AiChips => Ai?.All.ToList() ?? new System.Collections.Generic.List<string>();
        public string AiText => string.Join(" · ", AiChips);
        /// <summary>Bir açıklama sekmesinde genişçe göstermek için; ızgara hücresindeki dar kullanım AiText'te kalıyor ki kesilmesin.</summary>
        public string AiDescription => Ai?.Sentence ?? "";
        /// <summary>Eski sürüme göre çıkarıldı; başkasının emeğini bilmeden yeniden üretmezsin diye.</summary>
        public bool AiIsOld => Ai != null && HeadRev > 0 && Ai.Rev < HeadRev;
    }
}
