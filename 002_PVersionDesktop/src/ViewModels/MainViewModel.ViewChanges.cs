/*
 * Handles changes to view-model properties: search text, grid mode, thumbnail size, navigation
 * folding, theme, picked entry, selected file and settings section. Most handlers return early
 * while _loadingSettings is set, so values applied from stored settings are not written back.
 * Otherwise they copy the value into _settings and save, with thumbnail size going through
 * SaveSoon. Picking a file sets SelectedTile, whose handler loads that file's server history on a
 * background task and adds it on the UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Arama kutusu boşaltılınca proje araması biter; aksi hâlde liste süzülür.</summary>
    partial void OnFilesSearchChanged(string value)
    {
        // In project search mode a non-empty value does nothing here; only clearing the box ends
        // that search.
        if (_projectSearchMode && value.Trim().Length == 0)
        {
            EndProjectSearch();
            return;
        }
        // After a failed search, emptying the box reads the folder again, which puts back its own note.
        if (value.Trim().Length == 0 && FilesNote == _searchError)
        {
            _ = LoadFilesAsync();
            return;
        }
        if (!_projectSearchMode)
            ApplyFilesFilter();
    }

    partial void OnFilesGridChanged(bool value)
    {
        // Selection is cleared before the _loadingSettings check, so it happens even when the
        // value comes from stored settings.
        FilesSelectionIs(Array.Empty<FilesEntry>());
        if (_loadingSettings) return;
        _settings.FilesGrid = value;
        _settings.Save();
    }

    partial void OnThumbSizeChanged(double value)
    {
        if (_loadingSettings) return;
        // Stored as a whole number, so 95.6 becomes 96.
        _settings.ThumbSize = (int)Math.Round(value);
        SaveSoon();
    }

    partial void OnNavFoldedChanged(bool value)
    {
        if (_loadingSettings) return;
        _settings.NavFolded = value;
        _settings.Save();
    }

    partial void OnThemeIndexChanged(int value)
    {
        if (_loadingSettings) return;
        ApplyTheme(value);
        // Index 1 stores "dark" and 2 stores "system"; 0 or any other index stores null.
        _settings.Theme = value switch
        {
            1 => "dark",
            2 => "system",
            _ => null
        };
        _settings.Save();
    }

    /// <summary>Klasöre tıklanınca içine girilir, dosyaya tıklanınca seçilir.</summary>
    partial void OnFilesPickedChanged(FilesEntry? value)
    {
        switch (value)
        {
            case FolderTile folder:
                OpenFolder(folder.Rel);
                break;
            case FileTile file:
                SelectedTile = file;
                break;
        }
    }

    /// <summary>Seçili dosyanın sunucudaki son dört sürümü arka planda yüklenir.</summary>
    partial void OnSelectedTileChanged(FileTile? value)
    {
        FileVersions.Clear();
        LoadMarkEditor(value);
        if (value is null || !value.OnServer || Selected is null) return;

        // Captured before the task starts, so a later change of Selected does not alter which
        // setting the query uses.
        var setting = Selected.Setting;
        _ = Task.Run(async () =>
        {
            try
            {
                var rows = await _p4.History(setting, value.DepotPath, CancellationToken.None);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Drops the rows if another file was selected while History ran, so a slow
                    // reply cannot fill the list for the wrong file.
                    if (SelectedTile != value) return;
                    foreach (var row in rows.Take(4))
                        FileVersions.Add(row);
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("dosya geçmişi okunamadı: " + ex.Message);
            }
        });
    }

    partial void OnSettingsSectionChanged(int value)
    {
        if (_loadingSettings || value < 0 || value >= SettingsSections.Length) return;
        // An unchanged section skips the save.
        if (_settings.SettingsSection == SettingsSections[value]) return;

        _settings.SettingsSection = SettingsSections[value];
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            AppLog.Write("ayarlar kaydedilemedi: " + ex.Message);
        }
        // The refresh runs even if saving failed.
        if (SettingsSections[value] == "unreal")
            RefreshPluginInfoAsync();
    }
}
