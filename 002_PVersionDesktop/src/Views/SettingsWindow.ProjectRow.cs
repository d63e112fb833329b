/*
 * Builds the row shown for each project in the settings Projects list: a border with a top
 * hairline around a three-column grid holding a folder icon, a name and path stack, and two
 * buttons. The static template builds a fresh row for each item. The texts bind to the item's Name
 * and Setting.LocalRoot. The buttons take their commands from the DataContext of the nearest
 * enclosing ItemsControl and pass the row's own item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>The Projects section's row, one per ProjectItem.</summary>
        public static IDataTemplate ProjectRowTemplate { get; } =
            new FuncDataTemplate<object>((_, _) => BuildProjectRow(null!));

        /// <summary>
        /// Bindings here have no source, so they resolve against the row's DataContext, which the
        /// items host sets to the project item.
        /// </summary>
        private static Control BuildProjectRow(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            // The brush comes from a resource observable, so it follows later resource changes
            // instead of being read once.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("PvHairline"));

            // The icon and button columns take their natural width, and the middle column takes
            // the rest, which gives the path room to trim.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            grid.Classes.Add("setrow");
            border.Child = grid;

            var icon = new PackIconLucide
            {
                Kind = PackIconLucideKind.FolderGit2,
                Margin = new Thickness(0, 0, 12, 0)
            };
            icon.Classes.Add("big");
            icon.Classes.Add("muted");
            grid.Children.Add(icon);

            var labelPanel = new StackPanel();
            Grid.SetColumn(labelPanel, 1);
            labelPanel.Classes.Add("setlabel");
            grid.Children.Add(labelPanel);

            var nameText = new TextBlock();
            nameText.Classes.Add("label");
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            labelPanel.Children.Add(nameText);

            // Long paths are cut with an ellipsis, so the tooltip bound to the same value shows
            // the full path.
            var pathText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            pathText.Classes.Add("mono");
            pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("PvMuted"));
            pathText.Bind(TextBlock.TextProperty, new Binding("Setting.LocalRoot"));
            pathText.Bind(ToolTip.TipProperty, new Binding("Setting.LocalRoot"));
            labelPanel.Children.Add(pathText);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(buttonPanel, 2);
            grid.Children.Add(buttonPanel);

            var openFolderButton = new Button();
            openFolderButton.Classes.Add("ghost");
            SetContent(openFolderButton, new TExtension("Klasörü aç").ProvideValue(serviceProvider));
            // The row's DataContext is the item, so the command is read from the enclosing
            // ItemsControl's DataContext, found by walking up the tree.
            openFolderButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenProjectFolderCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty Binding() yields the DataContext itself, so the command receives this row's
            // project item.
            openFolderButton.Bind(Button.CommandParameterProperty, new Binding());
            buttonPanel.Children.Add(openFolderButton);

            var switchButton = new Button();
            switchButton.Classes.Add("ghost");
            SetContent(switchButton, new TExtension("Bu projeye geç").ProvideValue(serviceProvider));
            switchButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectProjectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            switchButton.Bind(Button.CommandParameterProperty, new Binding());
            buttonPanel.Children.Add(switchButton);

            return border;
        }

        /// <summary>
        /// ProvideValue may return a binding, which must be bound rather than assigned; any other
        /// value is set as content directly.
        /// </summary>
        private static void SetContent(Button button, object? value)
        {
            if (value is IBinding binding)
            {
                button.Bind(ContentControl.ContentProperty, binding);
            }
            else
            {
                button.Content = value;
            }
        }
    }
}
