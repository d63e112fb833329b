/*
 * Serves editor bridge requests about single files and runs file review actions for the main view
 * model. The bridge handlers resolve the uproject to a project entry and check that the file lies
 * inside it. The file handler then gathers revision facts, the current mark, open note counts and
 * the team lock row into one reply, while the review handler first switches project if needed and
 * then opens a review tile. A delayed check reruns CheckAsync on the UI thread, and tile filtering
 * combines the active filter with a search query.
 */
namespace PVersion.Desktop.ViewModels;

using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PVersion.Desktop;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.Bridge;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Varlık bildirimi en iyi çabayla gönderilir; hata yutulur.</summary>
    private static async Task SendPresenceQuietAsync(ConsoleClient console, ProjectSetting p)
    {
        // Every exception, including cancellation, is discarded, so callers never need to handle a
        // failed presence send.
        try { await console.SendPresenceAsync(p); }
        catch { }
    }

    /// <summary>2 sn bekler; iptal edilmediyse ve meşgul değilse kontrolü UI iş parçacığında yeniden çalıştırır.</summary>
    private async Task CheckAfterDelayAsync(CancellationTokenSource cts)
    {
        // Cancelling cts during the 2000 ms wait returns without running any check.
        try { await Task.Delay(2000, cts.Token); }
        catch (TaskCanceledException) { return; }
        if (Busy) return;
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Busy is tested again on the UI thread because it can change between the first test
            // and the dispatched callback running.
            if (Busy) return;
            await CheckAsync();
        });
    }

    /// <summary>Dosya ve klasör kutucuklarını etkin süzgece (tür ya da "st:" durum) ve arama metnine göre süzer.</summary>
    private (List<FileTile> Files, List<FolderTile> Folders) FilterTiles(IEnumerable<FileTile> files, IEnumerable<FolderTile> folders, string q)
    {
        bool KindOk(FileTile t)
        {
            if (_filesFilter == "all") return true;
            // For example, the filter "st:approved" keeps tiles whose StatusKey is "approved"; any
            // other value is compared with FilterKey of the tile kind.
            if (_filesFilter.StartsWith("st:", StringComparison.Ordinal)) return t.StatusKey == _filesFilter[3..];
            return FilterKey(t.Kind) == _filesFilter;
        }
        // In project search mode the query never narrows files here, but folders below are still
        // matched by name.
        bool TextOk(FileTile t) =>
            q.Length == 0 || _projectSearchMode
            || t.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || t.TagsText.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || t.AiText.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || t.AiDescription.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        return (files.Where(t => KindOk(t) && TextOk(t)).ToList(),
                folders.Where(f => q.Length == 0 || f.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList());
    }

    /// <summary>Dosyanın başındaki sürümü onaylar; aynı sürümdeki önceki notu ve etiketleri korur.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task ApproveAsync(FileTile t)
    {
        if (Selected is null || t is null || !t.CanApprove || MarkBusy) return;
        // The earlier note and tags carry over only from a mark on the head revision; a mark on
        // rev 3 with head 5 yields an empty note and no tags.
        var prev = t.Mark is { } m && m.Rev == t.HeadRev ? m : null;
        await StoreMarkAsync(Selected.Setting, t, new ConsoleClient.FileMark
        {
            DepotFile = t.DepotPath,
            Rev = t.HeadRev,
            Status = "approved",
            Note = prev?.Note ?? "",
            Tags = prev?.Tags.ToList() ?? [],
        });
    }

    /// <summary>Köprü: editördeki bir dosyanın sürüm, onay, açık not ve kilit bilgisi.</summary>
    private async Task<Reply> BridgeFileAsync(string uproject, string file)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        var p = item.Setting;
        // The path check comes before readiness, so an outside file gets 400 even when the app is
        // not ready.
        if (!InProject(p, file, out var depot, out var local))
            return Reply.Error(400, "outside_project", L.T("Dosya bu projenin klasöründe değil."));
        var rel = RelOf(p, depot);
        if (NotReady() is { } notReady) return notReady;
        if (!IsSelected(item))
            return Reply.Ok(new FileReply(false, rel, local, 0, 0, false, "", "", 0, "", 0, "", false, L.T("Bu proje uygulamada seçili değil.")));

        var facts = await FactsForBridge(p, depot);
        ConsoleClient.FileMark? mark = null;
        var openNotes = 0;
        var error = "";
        // Marks and notes are fetched only when the server has a head revision; otherwise mark
        // stays null and openNotes stays 0.
        if (facts is not null && facts.HeadRev > 0)
        {
            try
            {
                mark = (await MarksOfFile(p, depot)).FirstOrDefault(m => m.Status.Length > 0);
                // When the FilesNotes delegate is set, it replaces the console call.
                var notes = FilesNotes is { } filesNotes ? filesNotes(depot) : await _console.OpenNotes(p.ProjectId, depot);
                openNotes = notes.Where(c => c.Key == depot).Sum(c => c.Value);
            }
            catch (Exception ex)
            {
                // A lookup failure does not fail the reply; the message goes into the error field
                // and revision data is still returned.
                error = L.T("İnceleme bilgisi alınamadı: {0}", ex.Message);
            }
        }
        // Without a matching team row, the user is empty and the lock is false.
        var row = TeamFiles.FirstOrDefault(r => r.DepotPath == depot);
        return Reply.Ok(new FileReply(true, rel, local,
            facts?.HaveRev ?? 0, facts?.HeadRev ?? 0, !string.IsNullOrEmpty(facts?.Action),
            mark?.Status ?? "", mark is null ? "" : StatusLabel(mark.Status), mark?.Rev ?? 0, mark?.UpdatedBy ?? "",
            openNotes, row is null ? "" : NameOf(row.User), row?.Locked ?? false, error));
    }

    /// <summary>Köprü: dosyanın incelemesini aç; proje seçili değilse önce ona geçilir.</summary>
    private async Task<Reply> BridgeReviewAsync(string uproject, string file)
    {
        var item = ProjectFor(uproject);
        if (item is null) return UnknownProject(uproject);
        // Unlike the file query, this switches to the project, and it is refused while Busy.
        if (!IsSelected(item))
        {
            if (Busy) return BusyReply();
            await UseProjectAsync(item, EditorOf(uproject));
        }
        if (NotReady() is { } notReady) return notReady;
        var p = item.Setting;
        if (!InProject(p, file, out var depot, out var local))
            return Reply.Error(400, "outside_project", L.T("Dosya bu projenin klasöründe değil."));

        var facts = await FactsForBridge(p, depot);
        // A missing file still returns Ok, with ok=false in the body.
        if (facts is null || !facts.OnServer)
            return Reply.Ok(new { ok = false, error = L.T("Bu dosya henüz sunucuda yok; önce gönder.") });

        var rel = RelOf(p, depot);
        // For "Maps/Level.umap", slash is 4, Name is "Level.umap" and Folder is "Maps"; with no
        // slash, Name is the whole path and Folder is empty.
        var slash = rel.LastIndexOf('/');
        var tile = new FileTile
        {
            Name = rel[(slash + 1)..],
            DepotPath = depot,
            Local = local,
            Folder = slash > 0 ? rel[..slash] : "",
            Kind = Thumbs.KindOf(local),
            HaveRev = facts.HaveRev,
            HeadRev = facts.HeadRev,
            Mine = facts.Action,
            OnServer = true,
            Here = File.Exists(local),
        };
        FocusRequested?.Invoke();
        // The call is not awaited, so the ok reply returns without waiting for the review to open.
        OpenReviewAsync(tile);
        return Reply.Ok(new { ok = true, error = "" });
    }
}
