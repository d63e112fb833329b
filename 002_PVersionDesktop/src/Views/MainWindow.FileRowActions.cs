/*
 * Builds the row of action buttons shown at the right of each file row in a DataGrid. Each button
 * calls a command, found by name on the grid's DataContext, and passes the row item as the command
 * parameter. Row properties decide which buttons are shown or enabled. Every label and tooltip
 * text goes through TExtension, and SetTranslated either binds the result or sets it directly.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The action buttons of a My changes row.</summary>
    public static IDataTemplate FileRowActionsTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildFileRowActions(null!));

    /// <summary>
    /// Builds the action buttons shown in each file row of the grid.
    /// Commands come from the grid's view model and receive the row item as parameter.
    /// </summary>
    private static Control BuildFileRowActions(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 8, 0)
        };

        // The Compare button is shown only while the row's CanCompare is true.
        var compareButton = CreateRowButton("CompareCommand", "Sunucudaki sürümle seninkini yan yana gösterir", serviceProvider);
        compareButton.Bind(Visual.IsVisibleProperty, new Binding("CanCompare"));
        compareButton.Content = CreateIconLabel(PackIconLucideKind.Columns2, "Karşılaştır", serviceProvider);
        panel.Children.Add(compareButton);

        // This button's content is plain text from SetTranslated, with no icon, unlike Compare,
        // Send and Discard.
        var takeServerButton = CreateRowButton("TakeTheirsCommand", "Ekibin gönderdiği sürüm gelir; seninki PVersion yedek klasörüne alınır", serviceProvider);
        SetTranslated(takeServerButton, ContentControl.ContentProperty, new TExtension("Sunucudakini al").ProvideValue(serviceProvider));
        // Taking the server copy and keeping yours only make sense for a conflict, so both buttons
        // share Conflict.
        takeServerButton.Bind(Visual.IsVisibleProperty, new Binding("Conflict"));
        panel.Children.Add(takeServerButton);

        var keepMineButton = CreateRowButton("KeepMineCommand", "Senin sürümün gider; ekibin sürümü geçmişte kalır, konsoldan geri alınabilir", serviceProvider);
        SetTranslated(keepMineButton, ContentControl.ContentProperty, new TExtension("Benimkini yaz").ProvideValue(serviceProvider));
        keepMineButton.Bind(Visual.IsVisibleProperty, new Binding("Conflict"));
        panel.Children.Add(keepMineButton);

        var sendButton = CreateRowButton("SendOneCommand", "Yalnızca bu dosyayı gönderir", serviceProvider);
        // The Send button binds IsEnabled rather than IsVisible, so when CanSend is false it stays
        // in the row but is greyed out.
        sendButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSend"));
        sendButton.Content = CreateIconLabel(PackIconLucideKind.Upload, "Gönder", serviceProvider);
        panel.Children.Add(sendButton);

        // The Discard button has no visibility or enabled binding, so it appears on every row.
        var discardButton = CreateRowButton("RevertFileCommand", "Değişikliğini bırakır; yeni bir dosyaysa sorup listeden çıkarır ve Geri Dönüşüm Kutusu'na taşır", serviceProvider);
        discardButton.Content = CreateIconLabel(PackIconLucideKind.Undo2, "Bırak", serviceProvider);
        panel.Children.Add(discardButton);

        var historyButton = CreateRowButton("ShowHistoryCommand", "Bu dosyanın tüm sürümleri; istediğine dönebilirsin", serviceProvider);
        // The "!" prefix negates IsNew, so History is hidden for new files and shown for all
        // others.
        historyButton.Bind(Visual.IsVisibleProperty, new Binding("!IsNew"));
        // The History button shows only an icon, sized 14 where icon labels use 13, and relies on
        // its tooltip for text.
        historyButton.Content = new PackIconLucide { Kind = PackIconLucideKind.History, Width = 14, Height = 14 };
        panel.Children.Add(historyButton);

        return panel;
    }

    private static Button CreateRowButton(string commandName, string tip, IServiceProvider serviceProvider)
    {
        var button = new Button();
        button.Classes.Add("row");
        // A row's DataContext is its item, so the command is read from the nearest DataGrid
        // ancestor's DataContext instead. For example, "CompareCommand" becomes the path
        // "DataContext.CompareCommand" on that grid.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        });
        // A Binding with no path takes the button's own DataContext, which is the row item. The
        // command therefore knows which file was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        SetTranslated(button, ToolTip.TipProperty, new TExtension(tip).ProvideValue(serviceProvider));
        return button;
    }

    private static StackPanel CreateIconLabel(PackIconLucideKind kind, string text, IServiceProvider serviceProvider)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(new PackIconLucide { Kind = kind, Width = 13, Height = 13 });
        var label = new TextBlock();
        SetTranslated(label, TextBlock.TextProperty, new TExtension(text).ProvideValue(serviceProvider));
        content.Children.Add(label);
        return content;
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, object value)
    {
        // ProvideValue may return a binding or a plain value. A binding has to be attached with
        // Bind so the property follows its source; any other value is stored directly with
        // SetValue.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
