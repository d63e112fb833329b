using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views;

public partial class MainWindow
{
    /// <summary>The file tile of the Files grid.</summary>
    public static IDataTemplate FileTileTemplate { get; } =
        new FuncDataTemplate<ViewModels.MainViewModel.FileTile>((_, _) => BuildFileTile(null!));

    // Sürüm kutucuğu: küçük resim, durum rozetleri, başlık satırları ve sağ tık menüsü.
    static Control BuildFileTile(IServiceProvider services)
    {
        // The fully transparent but non-null background makes the gaps between children
        // hit-testable, so a right-click anywhere on the tile opens the context menu.
        var tile = new StackPanel
        {
            Spacing = 3,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        // The width comes from the list's view model, so all tiles resize together when ThumbSize
        // changes there.
        tile.Bind(Layoutable.WidthProperty, FromList("ThumbSize"));
        tile.Bind(Visual.OpacityProperty, new Binding("Dim"));

        // Builds one menu item. Its visibility follows a flag on the item, while its command lives
        // on the list's view model.
        MenuItem Item(object? header, string visible, string command, IBinding parameter)
        {
            var item = new MenuItem();
            SetOrBind(item, MenuItem.HeaderProperty, header);
            item.Bind(Visual.IsVisibleProperty, new Binding(visible));
            item.Bind(MenuItem.CommandProperty, FromList(command));
            item.Bind(MenuItem.CommandParameterProperty, parameter);
            return item;
        }

        // Each entry passes a different parameter. Open and Delete pass the whole item, History
        // passes its DepotPath, and Reveal passes its Local path.
        tile.ContextMenu = new ContextMenu
        {
            Items =
            {
                Item(new TExtension("Aç").ProvideValue(services), "CanOpen", "OpenFileCommand", new Binding()),
                Item(new TExtension("Geçmiş").ProvideValue(services), "CanHistory", "ShowHistoryCommand", new Binding("DepotPath")),
                Item(new TExtension("Klasörde göster").ProvideValue(services), "Here", "RevealInExplorerCommand", new Binding("Local")),
                Item(FromList("DeleteMenuText"), "CanDelete", "AskDeleteCommand", new Binding()),
            },
        };

        // Küçük resim alanı
        var frame = new Panel();
        // Height uses the same ThumbSize as the tile width, so the thumbnail area stays square.
        frame.Bind(Layoutable.HeightProperty, FromList("ThumbSize"));

        var thumb = new ThumbBox();
        thumb.Bind(ThumbBox.LocalProperty, new Binding("Local"));
        thumb.Px = 256;
        thumb.CornerRadius = new CornerRadius(8);
        // Children of a Panel overlap in the order they are added. The thumbnail goes first so the
        // badge, kind label and action buttons draw on top of it.
        frame.Children.Add(thumb);

        // The status classes are set independently, so the styles decide what shows if more than
        // one flag is true.
        var badge = new Border();
        badge.Classes.Add("badge");
        badge.BindClass("ok", new Binding("BadgeOk"), null!);
        badge.BindClass("warn", new Binding("BadgeWarn"), null!);
        badge.BindClass("info", new Binding("BadgeInfo"), null!);
        badge.BindClass("lock", new Binding("BadgeLock"), null!);
        badge.Margin = new Thickness(6);
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        var lockIcon = new PackIconLucide
        {
            Kind = PackIconLucideKind.Lock,
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The lock icon and the "lock" class rest on the IsLocked flag, so the icon appears only on
        // locked badges.
        lockIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        badgeRow.Children.Add(lockIcon);
        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeRow.Children.Add(badgeText);
        badge.Child = badgeRow;
        frame.Children.Add(badge);

        var kind = new Border();
        kind.Classes.Add("kind");
        var kindText = new TextBlock();
        kindText.Bind(TextBlock.TextProperty, new Binding("Label"));
        kind.Child = kindText;
        frame.Children.Add(kind);

        var actions = new StackPanel();
        actions.Classes.Add("tileacts");

        var review = new Button();
        review.Classes.Add("tileact");
        review.Bind(Visual.IsVisibleProperty, new Binding("CanReview"));
        review.Bind(Button.CommandProperty, FromList("OpenReviewCommand"));
        // An empty Binding passes the tile's own item as the parameter, so the command knows which
        // version to act on.
        review.Bind(Button.CommandParameterProperty, new Binding());
        SetOrBind(review, ToolTip.TipProperty, new TExtension("İncele: resmin üzerine çizerek not düş").ProvideValue(services));
        review.Content = new PackIconLucide { Kind = PackIconLucideKind.MessageSquarePlus, Width = 13, Height = 13 };
        actions.Children.Add(review);

        var approve = new Button();
        approve.Classes.Add("tileact");
        approve.Bind(Visual.IsVisibleProperty, new Binding("CanApprove"));
        approve.Bind(Button.CommandProperty, FromList("ApproveCommand"));
        approve.Bind(Button.CommandParameterProperty, new Binding());
        SetOrBind(approve, ToolTip.TipProperty, new TExtension("Onayla: bu sürümü onaylandı olarak işaretle").ProvideValue(services));
        approve.Content = new PackIconLucide { Kind = PackIconLucideKind.Check, Width = 13, Height = 13 };
        actions.Children.Add(approve);

        // The action buttons are added last so they stay on top of the thumbnail and badges and
        // remain clickable.
        frame.Children.Add(actions);
        tile.Children.Add(frame);

        // Başlık ve alt satır
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontWeight = FontWeight.Medium;
        title.FontSize = 12;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The title is trimmed with an ellipsis, so the tooltip shows the full text.
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        tile.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("faint");
        subtitle.FontSize = 11;
        subtitle.Bind(TextBlock.TextProperty, new Binding("Sub"));
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        tile.Children.Add(subtitle);

        // Durum ve not etiketleri
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        var status = new Border();
        status.Classes.Add("pill");
        status.BindClass("draft", new Binding("IsDraft"), null!);
        status.BindClass("review", new Binding("IsReview"), null!);
        status.BindClass("approved", new Binding("IsApproved"), null!);
        status.BindClass("changes", new Binding("IsChanges"), null!);
        status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Child = statusText;
        pills.Children.Add(status);

        // The notes pill is hidden through HasOpenNotes instead of by checking OpenNotes here, so the
        // view model decides when a count is worth showing.
        var notes = new Border();
        notes.Classes.Add("pill");
        notes.Classes.Add("notes");
        notes.Bind(Visual.IsVisibleProperty, new Binding("HasOpenNotes"));
        notes.Bind(ToolTip.TipProperty, new Binding("OpenNotesText"));
        var notesRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        notesRow.Children.Add(new PackIconLucide
        {
            Kind = PackIconLucideKind.MessageSquare,
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var noteCount = new TextBlock();
        noteCount.Bind(TextBlock.TextProperty, new Binding("OpenNotes"));
        notesRow.Children.Add(noteCount);
        notes.Child = notesRow;
        pills.Children.Add(notes);

        tile.Children.Add(pills);
        return tile;
    }

    // Listenin (ListBox) görünüm modeline bağlanır. The ListBox is found through the logical tree, which also
    // reaches it from the context menu's popup, outside the visual tree.
    static Binding FromList(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical },
    };

    // Çeviri uzantısı bağlama ya da düz değer döndürebilir.
    static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A translation may come back as a binding, which updates when the language changes, or as
        // a plain value. SetValue would store a binding object as the value itself, so the two
        // cases are split here.
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }
}
