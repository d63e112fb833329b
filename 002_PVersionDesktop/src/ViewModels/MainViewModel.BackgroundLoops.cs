/*
 * Runs two endless background loops. BackgroundAsync wakes every two minutes and, when signed in,
 * set up and with a project selected, refreshes the server and runs conflict, shelving, tidy and
 * plugin-update steps, skipping each while Busy. UpdateLoopAsync checks for an app update while
 * signed in with none ready, then waits on _updateWake for up to UpdateEvery.
 */
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PVersion.Desktop;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task BackgroundAsync()
    {
        var pulseTick = 0;
        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(2));
            // The continue also skips the team pulse, so pulseTick only advances on qualifying
            // passes.
            if (!SignedIn || NeedsSetup || Selected is null) continue;
            if (!Busy) await RefreshServerAsync();
            // Busy is rechecked before each step; a failure skips the remaining steps and is
            // reported via Say.
            try
            {
                if (!Busy) await WatchConflictsAsync();
                if (!Busy) await MaybeAutoShelveAsync();
                if (!Busy) await MaybeTidyShelfAsync();
                if (!Busy) await RetryPluginUpdateAsync();
            }
            catch (Exception ex)
            {
                Say(L.T("Arka plan denetimi: {0}", ex.Message));
            }
            // pulseTick counts 0, 1, 2, 3…, so the argument is true on the first pass and every
            // third after.
            await TeamPulseAsync(pulseTick++ % 3 == 0);
        }
    }

    private async Task UpdateLoopAsync()
    {
        var announcedUpdate = "";
        while (true)
        {
            await MoveOffPortAsync();
            if (SignedIn && !UpdateReady)
            {
                _lastUpdateCheck = DateTimeOffset.Now;
                try
                {
                    if (await _updater.Check(null))
                    {
                        var plan = _updater.Ready;
                        if (plan is not null)
                        {
                            UpdateText = plan.Title;
                            UpdateReady = true;
                            Say(L.T("{0}; hazır olduğunda Güncelle'ye bas.", plan.Title));
                            // Notifies only when the title differs from the last one this loop
                            // announced.
                            if (announcedUpdate != plan.Title)
                            {
                                announcedUpdate = plan.Title;
                                Notifier.UpdateReady(plan.Title, L.T("Nelerin değiştiğini görmek için 'Neler değişti?' düğmesine tıkla."), ChangelogUrl);
                            }
                        }
                    }
                }
                catch (ConsoleException e) when (e.Status == 404) { }
                catch (Exception ex)
                {
                    Say(L.T("Güncelleme denetimi yapılamadı: {0}", ex.Message));
                }
            }
            await _updateWake.WaitAsync(UpdateEvery);
        }
    }
}
