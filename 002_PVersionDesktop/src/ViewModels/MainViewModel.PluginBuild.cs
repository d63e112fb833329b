/*
 * Builds the Unreal plugin for the selected workspace's engine, or reuses a cached package, and
 * then installs it into that workspace. BuildUnrealPluginAsync resolves the target off the UI
 * thread and checks the cache. When a build is needed and no build tools are detected, it sets
 * PluginNeedsVs and ToolsOffer, which leads to InstallBuildToolsAsync; after a successful install,
 * that method calls back into the build. _pluginCts exists only while a build runs and is what
 * StopPluginBuild cancels. Busy and PluginBuilding guard against overlapping runs, and
 * _toolsRestart carries a tools-install result into later failure notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Runs the whole resolve, build, upload and install sequence, writing each outcome to
    /// PluginNote and the status bar.
    /// </summary>
    [RelayCommand]
    private async Task BuildUnrealPluginAsync()
    {
        // Returns early so that only one build or install runs at a time.
        if (Selected is null || Busy || PluginBuilding)
            return;

        var setting = Selected.Setting;
        // Clears the tools prompt from an earlier run before deciding again.
        PluginNeedsVs = false;
        ToolsOffer = false;
        var installs = UnrealInstallsForBuild;

        // Resolve runs on the thread pool and returns a null target together with a reason when no
        // build target exists.
        var (target, reason) = await Task.Run(() => PluginBuild.Resolve(setting.LocalRoot, installs));
        if (target is null)
        {
            PluginNote = reason ?? "";
            SetStatus(PluginNote, "warn");
            return;
        }

        // A cached package for this engine version skips the whole build block and goes straight
        // to the install checks.
        var package = PluginBuild.Cached(target.Version, null, null);
        if (package is null)
        {
            // A null result from Detect means no build tools are present, so the method offers to
            // install them instead of building.
            if (await Task.Run<string>(ToolSteps.Detect) is null)
            {
                PluginNeedsVs = true;
                ToolsOffer = true;
                PluginNote = "";
                SetStatus(L.T("Derleme için Visual Studio gerekli; Ayarlar → Unreal eklentisi."), "warn");
                return;
            }

            const int maxAttempts = 3;
            var plan = PluginBuild.MakePlan(target.EngineDir, target.Version, null, null);
            // The token source is created before PluginBuilding is set, so a stop request always
            // finds it.
            _pluginCts = new CancellationTokenSource();
            PluginBuilding = true;
            PluginNote = L.T("Eklenti derleniyor… (Unreal {0}; birkaç dakika sürer)", target.Version);
            SetStatus(PluginNote, "muted");

            string zip = null;
            int tries = 1;
            PluginBuild.Outcome built;
            try
            {
                try
                {
                    int attempt = 1;
                    // The Progress is created on the UI thread, so its callback runs there. The
                    // callback reads the captured attempt variable, so the label shows whichever
                    // attempt is current.
                    var buildProgress = new Progress<string>(line =>
                    {
                        PluginNote = attempt == 1
                            ? L.T("Eklenti derleniyor… {0}", line)
                            : L.T("Eklenti yeniden derleniyor ({0}/{1})… {2}", attempt, maxAttempts, line);
                        SetStatus(PluginNote, "muted");
                    });

                    var earlier = new List<string>();
                    while (true)
                    {
                        // The CPU count passed to the build depends on the attempt number.
                        var cpus = PluginBuild.CpusFor(attempt);
                        built = await Task.Run(() => PluginBuild.Run(plan, buildProgress, _pluginCts.Token, null, cpus));
                        // Retries only retryable results, up to three runs. For example, retryable
                        // crashes on attempts 1 and 2 lead to a third run; its result is kept
                        // whatever it is, and attempt ends at 3.
                        if (!built.Retryable || attempt >= maxAttempts)
                            break;

                        earlier.Add(L.T("deneme {0}: kod {1}{2}", attempt, built.ExitCode, built.UhtCrash ? " (UnrealHeaderTool)" : ""));
                        AppLog.Write($"Unreal eklentisi derlemesi çöktü (kod {built.ExitCode}); yeniden deneniyor ({attempt + 1}/{maxAttempts})");
                        attempt++;
                        PluginNote = L.T("Unreal'ın derleme aracı çöktü; yeniden deneniyor ({0}/{1})…", attempt, maxAttempts);
                        SetStatus(PluginNote, "muted");
                    }

                    // Earlier crash summaries are appended to the final log so the uploaded log
                    // covers every attempt. A failure to write them is ignored.
                    if (earlier.Count > 0)
                    {
                        try
                        {
                            await File.AppendAllTextAsync(built.Log, "=== PVersion: önceki denemeler çöktü: " + string.Join("; ", earlier) + Environment.NewLine);
                        }
                        catch
                        {
                        }

                        // If the last run is still retryable after earlier crashes, it is marked
                        // as an UnrealHeaderTool crash, which allows the repeated-crash hint
                        // later.
                        if (built.Retryable)
                            built = built with { UhtCrash = true };
                    }

                    tries = attempt;
                    // Only a successful build is stored in the cache and zipped into the work
                    // directory. On failure zip stays null.
                    if (built.Ok)
                    {
                        package = await Task.Run(() => PluginBuild.Store(plan.Package, target.Version, null));
                        zip = await Task.Run(() => PluginBuild.Zip(package, Path.Combine(plan.WorkDir, "PVersion-" + target.Version + ".zip")));
                    }
                }
                catch (Exception ex)
                {
                    // This path returns before the PluginBuilding reset further down, so it clears
                    // the flag here. The finally block still disposes the token source.
                    PluginBuilding = false;
                    PluginNote = L.T("Eklenti derlenemedi: {0}", ex.Message);
                    SetStatus(PluginNote, "bad");
                    AppLog.Write("eklenti derlemesi: " + ex);
                    return;
                }
            }
            finally
            {
                // Disposed and nulled after every build, so a later stop request has nothing to
                // cancel.
                _pluginCts?.Dispose();
                _pluginCts = null;
            }

            PluginBuilding = false;
            // A stopped build is neither uploaded nor reported as a failure.
            if (built.Stopped)
            {
                PluginNote = L.T("Derleme durduruldu.");
                SetStatus(PluginNote, "muted");
                return;
            }

            // Prefers the version text read from the engine directory and falls back to the
            // resolved version.
            var meta = new ConsoleClient.PluginBuildMeta
            {
                EngineVersion = UnrealVersion.OfEngineDir(target.EngineDir)?.Text ?? target.Version,
                AppVersion = Updater.CurrentText,
                Machine = Environment.MachineName,
                User = Environment.UserName,
                Ok = built.Ok,
                DurationS = Math.Round(built.Duration.TotalSeconds, 1),
                ExitCode = built.ExitCode,
                TimedOut = built.TimedOut,
            };

            // An upload failure is only logged. sent then changes the failure note and the success
            // message.
            bool sent = false;
            try
            {
                await _console.UploadPluginBuild(meta, built.Log, zip, CancellationToken.None);
                sent = true;
            }
            catch (Exception ex)
            {
                AppLog.Write("eklenti derleme sonucu konsola gönderilemedi: " + ex.Message);
            }

            if (!built.Ok)
            {
                var note = PluginBuild.FailureNote(built, sent);
                // The unstable-machine hint is added only when every attempt was used and the
                // final result counts as a header-tool crash.
                if (tries >= maxAttempts && built.UhtCrash)
                    note += "\n" + L.T("{0} kez denendi ve her seferinde Unreal'ın derleme aracı çöktü. Bu, genelde bilgisayarın kararsız çalıştığını gösterir (BIOS, bellek ayarları); derlemeyi başka bir bilgisayarda yapmayı dene.", tries);
                if (_toolsRestart)
                    note += "\n" + L.T("Derleme araçları yeni kuruldu ve Windows yeniden başlatılmak istiyor; yeniden başlatıp tekrar dene.");
                PluginNote = note;
                SetStatus(L.T("Eklenti derlenemedi; ayrıntı Ayarlar → Unreal eklentisi'nde."), "bad");
                return;
            }

            Say(L.T("Unreal eklentisi derlendi ({0} dk).", Math.Round(built.Duration.TotalMinutes, 1))
                + (sent ? " " + L.T("Sonuç konsola gönderildi.") : ""));
        }

        // Reached after a cache hit or a successful build. Installing is skipped while Unreal is
        // open on this workspace, but the built package remains cached for the next press.
        if (P4Service.UnrealOpenOn(setting))
        {
            PluginNote = L.T("Eklenti hazır. Kurmak için Unreal'ı kapat ve 'Bu bilgisayarda derle ve kur'a yeniden bas; yeniden derlenmez.");
            SetStatus(PluginNote, "warn");
            return;
        }

        // Another operation started while the build ran, so the install waits for the user to
        // press again.
        if (Busy)
        {
            PluginNote = L.T("Eklenti hazır; uygulama başka bir iş yapıyor, bitince 'Bu bilgisayarda derle ve kur'a yeniden bas.");
            return;
        }

        try
        {
            Busy = true;
            var root = setting.LocalRoot;
            // Installs from the shared cache root.
            var outcome = await Task.Run(() => UnrealPlugin.Install(root, PluginBuild.CacheRoot, true));
            // Only InstalledForTest counts as success. It also removes the test plugin entry
            // through _p4, and a failure there is only logged.
            if (outcome.Result == UnrealPlugin.Result.InstalledForTest)
            {
                try
                {
                    await _p4.DropTestPlugin(setting, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    AppLog.Write("deneme eklentisi listeden çıkarılamadı: " + ex.Message);
                }
            }

            PluginNote = outcome.Message;
            Say(outcome.Message);
            SetStatus(outcome.Message, outcome.Result == UnrealPlugin.Result.InstalledForTest ? "ok" : "bad");
        }
        catch (Exception ex)
        {
            PluginNote = L.T("Unreal eklentisi kurulamadı: {0}", ex.Message);
            SetStatus(PluginNote, "bad");
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Does nothing during a tools install, which sets PluginBuilding but uses
    /// CancellationToken.None.
    /// </summary>
    [RelayCommand]
    private void StopPluginBuild()
    {
        if (!ToolsInstalling)
            _pluginCts?.Cancel();
    }

    /// <summary>
    /// Installs the build tools and, if that works and nothing else is running, starts the plugin
    /// build right away.
    /// </summary>
    [RelayCommand]
    private async Task InstallBuildToolsAsync()
    {
        if (ToolsInstalling || PluginBuilding)
            return;

        ToolsOffer = false;
        ToolsInstalling = true;
        // PluginBuilding is also set so the build command cannot start during the install.
        PluginBuilding = true;
        PluginNote = L.T("Derleme araçları indiriliyor…");
        SetStatus(PluginNote, "muted");

        BuildTools.Outcome outcome;
        try
        {
            // Reports that arrive after ToolsInstalling is cleared are dropped, so they cannot
            // overwrite the final note.
            var download = new Progress<int>(percent =>
            {
                if (!ToolsInstalling)
                    return;
                PluginNote = L.T("Derleme araçları indiriliyor… %{0}", percent);
                SetStatus(PluginNote, "muted");
            });

            var steps = ToolSteps;
            // The second callback is invoked from the background install, so it posts its UI
            // update to the UI thread explicitly.
            outcome = await Task.Run(() => BuildTools.Install(
                download,
                () => Dispatcher.UIThread.Post(() =>
                {
                    if (!ToolsInstalling)
                        return;
                    PluginNote = L.T("Derleme araçları kuruluyor… (Microsoft'un penceresinde ilerlemeyi görebilirsin)");
                    SetStatus(PluginNote, "muted");
                }),
                CancellationToken.None,
                steps));
        }
        catch (Exception ex)
        {
            // A launch exception becomes a Failed outcome with code -1, so the reporting below
            // handles it like any other failure.
            outcome = new BuildTools.Outcome(BuildTools.Result.Failed, -1, false, null,
                L.T("Derleme araçlarının kurulumu başlatılamadı: {0}", ex.Message));
        }
        finally
        {
            ToolsInstalling = false;
            PluginBuilding = false;
        }

        Say(outcome.Message);
        if (!outcome.Ok)
        {
            PluginNote = outcome.Message;
            // The install offer comes back only after a download failure or a decline.
            ToolsOffer = outcome.Result is BuildTools.Result.DownloadFailed or BuildTools.Result.Declined;
            SetStatus(outcome.Message, outcome.Result == BuildTools.Result.Declined ? "warn" : "bad");
            return;
        }

        // Kept so that a later build failure can tell the user to restart Windows.
        _toolsRestart = outcome.RestartNeeded;
        PluginNeedsVs = false;
        PluginNote = outcome.Message;
        SetStatus(outcome.Message, "ok");

        // Without a selection, or while busy, the build is not started automatically and the user
        // is told to start it.
        if (Selected is null || Busy)
        {
            PluginNote = outcome.Message + " " + L.T("Derlemek için 'Bu bilgisayarda derle ve kur'a bas.");
            return;
        }

        await BuildUnrealPluginAsync();
    }

    [RelayCommand]
    private void DeclineBuildTools()
    {
        ToolsOffer = false;
        // Replaces the offer with the standard missing-tools text.
        PluginNote = PluginBuild.VsMissingText;
    }

    [RelayCommand]
    private void OpenVsDownload()
    {
        // Opens the download page in the default browser. A failure is only logged.
        try
        {
            Process.Start(new ProcessStartInfo("https://visualstudio.microsoft.com/downloads/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write("tarayıcı açılamadı: " + ex.Message);
        }
    }
}
