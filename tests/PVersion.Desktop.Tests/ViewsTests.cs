/*
 * Opens the main window headlessly on a view model built from freshly loaded settings and checks
 * that navigation stays in step both ways between view model and tab control, that a command and
 * Ctrl+B change the page and the folding, and that settings open on a preset section with only
 * that section shown. The collection keeps these tests from running alongside others that use the
 * settings file.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;
using PVersion.Desktop.Views;
using Xunit;

/// <summary>The windows, opened on a view model built as App builds it.</summary>
[Collection("settings file")]
public class ViewsTests
{
    static MainViewModel NewVm()
    {
        // Reads from the config folder that TestSetup points at its temporary home, so each test
        // sees the test run's settings file.
        var settings = AppSettings.Load();
        var api = new ConsoleClient(settings);
        return new MainViewModel(settings, api, new P4Service(settings), new Updater(api, settings));
    }

    [AvaloniaFact]
    public void MainWindowOpensAndSwitchesPages()
    {
        var vm = NewVm();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var nav = window.FindControl<TabControl>("Nav")!;
        Assert.Equal(6, nav.ItemCount);
        vm.NavIndex = MainViewModel.NavTeam;
        Assert.Equal(MainViewModel.NavTeam, nav.SelectedIndex);
        // Setting the index on the tab control checks the binding back into the view model.
        nav.SelectedIndex = MainViewModel.NavNames;
        Assert.Equal(MainViewModel.NavNames, vm.NavIndex);
        vm.ShowMyChangesCommand.Execute(null);
        Assert.Equal(MainViewModel.NavChanges, nav.SelectedIndex);
        // Kept only for comparison, since the test does not assume whether navigation starts
        // folded.
        var folded = vm.NavFolded;
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Assert.NotEqual(folded, vm.NavFolded);
        window.AllowClose();
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsOpenOnTheSectionPicked()
    {
        var vm = NewVm();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Set before the command so the window opens on that section.
        vm.SettingsSection = 5;
        vm.OpenSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsWindow>(Assert.Single(window.OwnedWindows));
        Assert.True(settings.IsVisible);
        Assert.Equal(5, settings.Section);
        Assert.Equal([settings.FindControl<Control>("BlenderSection")], settings.Sections.Where(s => s.IsVisible));
        settings.Close();
        Assert.False(settings.IsVisible);
        Assert.False(vm.SettingsOpen);
        window.AllowClose();
        window.Close();
    }
}
