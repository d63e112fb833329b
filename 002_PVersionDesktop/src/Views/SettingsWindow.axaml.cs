using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

/// <summary>Settings — one window, a sidebar that switches the panel shown. Closing it never
/// disposes it: the window is just hidden again.</summary>
public partial class SettingsWindow : Window
{
    private readonly Control[] _sections;

    /// <summary>The selected section (0..9).</summary>
    public int Section => Math.Max(0, SectionList.SelectedIndex);

    /// <summary>The section panels in sidebar order.</summary>
    internal IReadOnlyList<Control> Sections => _sections;

    public SettingsWindow()
    {
        InitializeComponent();

        _sections = new Control[]
        {
            GeneralSection, AccountSection, ProjectsSection, UnrealSection, UnitySection,
            BlenderSection, NotificationsSection, UpdatesSection, AdvancedSection, AboutSection,
        };

        SectionList.SelectionChanged += (_, _) => ShowSection();
        DataContextChanged += (_, _) => ShowSection();
        Opened += (_, _) =>
        {
            ShowSection();
            SectionList.Focus(NavigationMethod.Tab);   // so ↑/↓ and Ctrl+Tab start from the sidebar.
        };
        // Closing the window only hides it — the same instance is kept.
        Closing += (_, e) =>
        {
            // Cancelling the close is what keeps the instance alive. Without it the window would
            // be disposed and could not be shown again.
            e.Cancel = true;
            Hide();
            // Keeps the view model's flag in step with the hidden window, so reopening works.
            if (DataContext is MainViewModel vm) vm.SettingsOpen = false;
        };
        // Esc closes the window. Not while the focused combobox has its dropdown open —
        // there Esc should just dismiss *that*.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);

        ShowSection();
    }

    /// <summary>Show the panel for the selected sidebar entry, hide the others; refresh the
    /// checks a panel needs when it comes into view.</summary>
    private void ShowSection()
    {
        var idx = SectionList.SelectedIndex;
        // A selection of -1 (none) or past the panel array falls back to the first panel rather
        // than indexing out of range.
        if (idx < 0 || idx >= _sections.Length)
        {
            idx = 0;
            // Selecting 0 here raises SelectionChanged again, which re-enters ShowSection with a
            // valid index.
            if (SectionList.ItemCount > 0) SectionList.SelectedIndex = 0;
        }

        for (var i = 0; i < _sections.Length; i++)
            _sections[i].IsVisible = i == idx;

        // Both scans run every time their panel becomes visible, so the results are refreshed on
        // each visit, not only once.
        if (ReferenceEquals(_sections[idx], BlenderSection) && DataContext is MainViewModel vm)
            vm.LookForBlender();
        if (ReferenceEquals(_sections[idx], UnitySection) && DataContext is MainViewModel vmUnity)
            vmUnity.LookForUnity();

        // Each panel opens scrolled to the top instead of at the previous panel's offset.
        ContentScroll.Offset = new Vector(0, 0);
    }

    /// <summary>Pick a Blender executable (Blender panel).</summary>
    private async void ChooseBlender_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Blender", AllowMultiple = false });
        // Picks from storage without a local path are ignored.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) vm.ChooseBlender(path);
    }

    // Esc closes the window. Not while the focused combobox has its dropdown open —
    // there Esc should just dismiss *that*.
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Returns without setting Handled, so the key still reaches the combobox and dismisses
            // only its dropdown.
            if (FocusManager?.GetFocusedElement() is ComboBox { IsDropDownOpen: true }) return;
            e.Handled = true;
            Close();
            return;
        }

        // Ctrl+Tab / Ctrl+Shift+Tab step through the sections, wrapping around.
        if (e.Key == Key.Tab && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            var n = _sections.Length;
            // Adding n before the second modulo keeps the index non-negative, because % in C#
            // keeps the sign of the left operand. With 10 sections, going back from 0 gives (-1 %
            // 10 + 10) % 10 = 9.
            SectionList.SelectedIndex = ((Section + (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1)) % n + n) % n;
        }
    }
}
