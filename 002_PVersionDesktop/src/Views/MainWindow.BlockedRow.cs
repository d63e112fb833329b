/*
 * Builds, in code, the row shown for each blocked item in the main window's list, and handles two
 * window behaviours: resizing by dragging edge controls and bringing the window to the front. Each
 * row is a six-column grid. Its cells bind to properties of the item itself, while its two buttons
 * bind their commands to the view model on the nearest enclosing ItemsControl. Fixed texts pass
 * through TExtension, which can return either a binding or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One shared template. Each realised item gets a fresh row from BuildBlockedRow, with the item
    /// as its data context and the template's name scope passed in.
    /// </summary>
    public static readonly IDataTemplate BlockedItemTemplate =
        new FuncDataTemplate<object>((_, scope) => BuildBlockedRow(scope));

    private void OnResizeStart(object? sender, PointerPressedEventArgs e)
    {
        // The edge comes from the control's Tag text, matched against WindowEdge names without
        // regard to case. A Tag that names no edge makes Enum.Parse throw.
        if (sender is Control { Tag: string edge })
            BeginResizeDrag(Enum.Parse<WindowEdge>(edge, ignoreCase: true), e);
    }

    private void OnPopClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Setting Topmost before Show and Activate, then clearing it afterwards, lifts the window
        // above the others once without keeping it pinned on top.
        Topmost = true;
        Show();
        Activate();
        Topmost = false;
        if (DataContext is MainViewModel vm)
            vm.Note("PVersion burada — ana pencere üstte açıldı.");
    }

    private static Control BuildBlockedRow(INameScope scope)
    {
        // The icon column is a fixed 22 pixels. Name, folder and warning share the remaining width
        // 2:2:3, so 700 spare pixels give 200, 200 and 300. The last two columns fit the buttons.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,2*,2*,3*,Auto,Auto"),
            Margin = new Thickness(0, 1, 0, 1),
            Opacity = 0.75,
        };

        var icon = new PackIconLucide
        {
            Kind = PackIconLucideKind.FileX,
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Classes.Add("muted");
        row.Children.Add(icon);

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 1);
        name.Classes.Add("muted");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip shows the item's Local value, the same value the reveal button passes as its
        // command parameter.
        name.Bind(ToolTip.TipProperty, new Binding("Local"));
        row.Children.Add(name);

        var detail = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(detail, 2);
        detail.Classes.Add("faint");
        detail.Bind(TextBlock.TextProperty, new Binding("Folder"));
        row.Children.Add(detail);

        var warning = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(warning, 3);
        warning.Classes.Add("warn");
        SetLocalized(warning, TextBlock.TextProperty, "ad kuralına aykırı — Dosya adları'ndan düzelt");
        row.Children.Add(warning);

        var reveal = new Button
        {
            Name = "RevealBlocked",
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(reveal, 4);
        // Registers the button in the scope the template supplies, so a lookup by this name
        // through that scope finds it.
        scope.Register("RevealBlocked", reveal);
        reveal.Classes.Add("row");
        reveal.Bind(Visual.IsVisibleProperty, new Binding("CanReveal"));
        // The commands belong to the view model rather than the item, so they are reached through
        // ViewModelBinding.
        reveal.Bind(Button.CommandProperty, ViewModelBinding(nameof(MainViewModel.RevealInExplorerCommand)));
        reveal.Bind(Button.CommandParameterProperty, new Binding("Local"));
        reveal.Bind(ToolTip.TipProperty, new Binding("RevealTip"));
        reveal.Content = new PackIconLucide
        {
            Kind = PackIconLucideKind.FolderSearch,
            Width = 13,
            Height = 13,
        };
        row.Children.Add(reveal);

        var fix = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(fix, 5);
        fix.Classes.Add("link");
        SetLocalized(fix, ContentControl.ContentProperty, "Düzelt");
        // No command parameter is bound here, so the command receives none.
        fix.Bind(Button.CommandProperty, ViewModelBinding(nameof(MainViewModel.ShowNamesCommand)));
        row.Children.Add(fix);

        return row;
    }

    /// <summary>
    /// Walks up to the nearest ItemsControl ancestor and reads a property of its DataContext. For
    /// example, RevealInExplorerCommand becomes the path DataContext.RevealInExplorerCommand.
    /// </summary>
    private static Binding ViewModelBinding(string property) =>
        new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        // The extension runs with a provider that returns null for every service. A binding result
        // is bound, so it can follow later changes; any other result is set once.
        var value = new TExtension(text).ProvideValue(NoServices.Instance);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// An empty service provider, used only by SetLocalized.
    /// </summary>
    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
