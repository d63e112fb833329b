using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.ConsoleClient;
using P4Service = PVersion.Desktop.Services.P4Service;
using Notifier = PVersion.Desktop.Services.Notifier;

namespace PVersion.Desktop.ViewModels;

/// <summary>
/// The whole main window lives here — sign-in, toolbar, the two tabs, the footer.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    partial void OnServerDownChanged(bool value) => OnPropertyChanged(nameof(CanUseServer));
    partial void OnSignedInChanged(bool value) => Recompute();
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanUseServer));
    partial void OnNeedPasswordChanged(bool value) => OnPropertyChanged(nameof(ShowLoginNotice));
    /// <summary>
    /// NothingPending is true only when offline, blocked and server-copy counts are all zero; each
    /// of the three handlers recomputes it from its new value plus the other two.
    /// </summary>
    partial void OnOfflineCountChanged(int value) => NothingPending = value == 0 && BlockedCount == 0 && ServerCopyCount == 0;

    partial void OnSelectedChanged(ProjectItem? value)
    {
        LocalRoot = value?.Setting.LocalRoot ?? "";
        ShowBilling();
        // Switching project makes the last unchecked list stale — reopen the list.
        _pickUnchecked = value != null;
        EngineName = value == null ? L.T("proje") : Engine.Name(Engine.Detect(value.Setting.LocalRoot));
        // Caches keyed to the previous project are dropped so checks and counts are redone for
        // this one.
        _writableChecked.Clear();
        _countsFor = null;
        _behindFor = null;

        // Unreal only, and only on Windows.
        IsUnrealProject = OperatingSystem.IsWindows() && value != null
            && Engine.Detect(value.Setting.LocalRoot) == EngineKind.Unreal;
        PluginNote = "";
        _offlineBlocked = new List<string>();
        _blockedSnoozedAt = 0;

        ResetEngine();
        TeamEngineNote = "";
        _engineSaid = "";
        // The engine check is kept in EngineCheckTask so it can be awaited later; it does not
        // force a fresh fetch of the team's engines.
        if (value != null) EngineCheckTask = CheckTeamEngineAsync(force: false);

        // The last project's conflicts must not still sit on this one.
        SetBlocked(value?.Setting.LocalRoot ?? "", new List<string>());
        SetServerCopies(Array.Empty<P4Service.ServerCopy>());
        // The count is the failed-write number stored on the project; with no known engine the
        // note names no application to close.
        SyncProblemNote = value?.Setting.SyncFailed is > 0 and var n
            ? Engine.Detect(value.Setting.LocalRoot) == EngineKind.None
                ? L.T("Son güncel almada {0} dosya bilgisayarına yazılamadı. Dosyayı açık tutan programı kapatıp yeniden Güncelle ve aç.", n)
                : L.T("Son güncel almada {0} dosya bilgisayarına yazılamadı. {1} uygulamasını kapatıp yeniden Güncelle ve aç.", n, EngineName)
            : "";

        // A missing or empty folder means the project still has to be set up.
        NeedsSetup = value != null && (!Directory.Exists(value.Setting.LocalRoot)
            || Directory.GetFileSystemEntries(value.Setting.LocalRoot).Length == 0);

        // Clear the last project's plugin state; only an Unreal project shows its installed plugin.
        PluginAvailableText = "";
        PluginUpdateNote = "";
        PluginInstalledText = "";
        if (value != null && IsUnrealProject) ShowInstalledPlugin(value.Setting);

        PluginCheckAfterSelect();

        ResetFiles();
    }

    partial void OnBehindCountChanged(int value) => BehindLine =
        value > 0 ? L.T("{0} yeni gönderim sende henüz yok.", value) : "";

    partial void OnBlockedCountChanged(int value) =>
        NothingPending = OfflineCount == 0 && value == 0 && ServerCopyCount == 0;

    partial void OnServerCopyCountChanged(int value) =>
        NothingPending = OfflineCount == 0 && BlockedCount == 0 && value == 0;

    // ---------- auto-start and notifications ----------

    partial void OnStartWithWindowsChanged(bool value)
    {
        // While settings are being loaded these setters fire too; returning here keeps loading
        // from writing autostart or re-saving what was just read.
        if (_loadingSettings) return;
        Autostart.Set(value);
        Say(value ? L.T("Windows açılınca PVersion başlayacak.") : L.T("Windows açılışında başlatma kapatıldı."));
    }

    partial void OnNotificationsOnChanged(bool value)
    {
        if (_loadingSettings) return;
        _settings.Notifications = value;
        Notifier.Enabled = value;
        _settings.Save();
    }

    partial void OnAutoShelveChanged(bool value)
    {
        if (_loadingSettings) return;
        _settings.AutoShelve = value;
        _settings.Save();
    }

    // ---------- language ----------

    partial void OnLanguageIndexChanged(int value)
    {
        // Only indexes 0 to 2 are accepted; 0 maps to null, which leaves the choice to the system
        // culture through L.Pick.
        if (_loadingSettings || value < 0 || value > 2) return;
        string? choice = value switch { 1 => "tr", 2 => "en", _ => null };

        _settings.Language = choice;
        _settings.Save();
        // The switcher speaks in whichever language is up. The app itself changes after a restart.
        LanguageHint = L.Pick(choice, System.Globalization.CultureInfo.CurrentUICulture) == L.Lang
            ? "" : L.T("Dil bir sonraki açılışta değişecek.");

        // Remember it for this account too, so it follows to another machine.
        if (SignedIn) PushLanguageAsync(choice);
    }

    partial void OnNavIndexChanged(int value)
    {
        // Tab 1 is the files tab; its list loads each time it is opened.
        if (value == NavFiles) LoadFilesAsync();
    }

    partial void OnSelectedChangeChanged(P4Service.ChangeRow? value)
    {
        ChangeMilestone = value == null
            ? null : _milestones.FirstOrDefault(m => m.Change == value.Number);
        MilestoneFormOpen = false;

        ChangeFiles.Clear();
        if (value == null || Selected == null) return;
        var sel = Selected.Setting;
        // The fetch runs off the UI thread and captures the setting and the row up front, so a
        // later change of Selected cannot swap them mid-request.
        Task.Run(async () =>
        {
            try
            {
                var rows = await _p4.ChangeFiles(sel, value.Number);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A newer choice may have been made while the fetch ran; only rows for the
                    // change still selected are shown, so a slow reply never fills the list of
                    // another change.
                    if (SelectedChange != value) return;
                    foreach (var r in rows) ChangeFiles.Add(r);
                });
            }
            catch (Exception e)
            {
                // A failed fetch leaves the list empty and only reports the message; no retry is
                // made.
                await Dispatcher.UIThread.InvokeAsync(() =>
                    Say(L.T("Değişiklik ayrıntısı alınamadı: {0}", e.Message)));
            }
        });
    }

    partial void OnNeedsSetupChanged(bool value) => Recompute();
}
