/*
 * Builds the row shown for one server change in the Server page's timeline, as a two-column grid
 * with a marker strip on the left and the change's details on the right. Every visible value comes
 * from bindings against the item's DataContext properties (Number, Day, Short, Description, User,
 * Initial, Milestones, IsNew, IsHere, HasMilestone). The public ServerChangeTemplate wraps
 * BuildServerChange in a FuncDataTemplate, so each item gets a fresh control tree. The two pill
 * labels go through SetTranslatedText, which either binds or sets plain text, depending on what
 * the translation lookup returns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
	/// <summary>A server change in the Server page's timeline.</summary>
	public static IDataTemplate ServerChangeTemplate { get; } =
		new FuncDataTemplate<object>((_, _) => (Control)Templates.BuildServerChange(null!));

	private static class Templates
	{
		/// <summary>
		/// Builds a new control tree on each call, with nothing shared between rows, and returns
		/// the root Grid typed as object.
		/// </summary>
		public static object BuildServerChange(IServiceProvider serviceProvider)
		{
			Grid grid = new Grid();
			// The first column is a fixed 28 px strip for the timeline marker, and the second
			// takes all the remaining width through a 1-star length.
			grid.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(28.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
			};

			Panel markerPanel = new Panel();
			grid.Children.Add(markerPanel);

			Rectangle line = new Rectangle();
			line.Width = 2.0;
			line.Bind(Shape.FillProperty, new DynamicResourceExtension("PvBorder"));
			line.HorizontalAlignment = HorizontalAlignment.Center;
			// The negative vertical margins make the 2 px line reach 8 px past the row's top and
			// bottom edges, so the line is not confined to this row's bounds.
			line.Margin = new Thickness(0.0, -8.0, 0.0, -8.0);
			markerPanel.Children.Add(line);

			// The default dot is always visible and only shows through when neither IsNew nor
			// IsHere is true.
			Ellipse defaultDot = CreateDot("PvCard", "PvFaint");
			markerPanel.Children.Add(defaultDot);

			// Panel children draw in insertion order, so this dot covers the default one. The
			// current dot added next covers both, which means an item with IsNew and IsHere both
			// true shows the PvOk dot.
			Ellipse newDot = CreateDot("PvCard", "PvAccent");
			newDot.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
			markerPanel.Children.Add(newDot);

			Ellipse currentDot = CreateDot("PvOk", "PvOk");
			currentDot.Bind(Visual.IsVisibleProperty, new Binding("IsHere"));
			markerPanel.Children.Add(currentDot);

			StackPanel content = new StackPanel();
			Grid.SetColumn(content, 1);
			content.Spacing = 3.0;
			grid.Children.Add(content);

			// In a DockPanel the last child fills the leftover space, so the time text docked
			// right must be added before titleRow.
			DockPanel header = new DockPanel();
			content.Children.Add(header);

			TextBlock timeText = new TextBlock();
			DockPanel.SetDock(timeText, Dock.Right);
			timeText.Classes.Add("faint");
			timeText.FontSize = 11.5;
			timeText.Bind(TextBlock.TextProperty, new Binding("Day"));
			timeText.VerticalAlignment = VerticalAlignment.Center;
			header.Children.Add(timeText);

			StackPanel titleRow = new StackPanel();
			titleRow.Orientation = Orientation.Horizontal;
			titleRow.Spacing = 8.0;
			header.Children.Add(titleRow);

			TextBlock numberText = new TextBlock();
			numberText.FontWeight = FontWeight.SemiBold;
			// The number gets a leading hash, so a Number of 42 displays as "#42".
			numberText.Bind(TextBlock.TextProperty, new Binding("Number") { StringFormat = "#{0}" });
			numberText.VerticalAlignment = VerticalAlignment.Center;
			titleRow.Children.Add(numberText);

			Border newPill = new Border();
			newPill.Classes.Add("pill");
			newPill.Classes.Add("new");
			newPill.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
			TextBlock newText = new TextBlock();
			SetTranslatedText(newText, serviceProvider, "Yeni");
			newPill.Child = newText;
			titleRow.Children.Add(newPill);

			Border herePill = new Border();
			herePill.Classes.Add("pill");
			herePill.Classes.Add("here");
			herePill.Bind(Visual.IsVisibleProperty, new Binding("IsHere"));
			TextBlock hereText = new TextBlock();
			SetTranslatedText(hereText, serviceProvider, "Şu an sende");
			herePill.Child = hereText;
			titleRow.Children.Add(herePill);

			Border flagPill = new Border();
			flagPill.Classes.Add("pill");
			flagPill.Classes.Add("flag");
			// The flag pill is only visible when HasMilestone is true, whatever Milestones holds.
			flagPill.Bind(Visual.IsVisibleProperty, new Binding("HasMilestone"));
			titleRow.Children.Add(flagPill);

			StackPanel flagContent = new StackPanel();
			flagContent.Orientation = Orientation.Horizontal;
			flagContent.Spacing = 3.0;
			flagPill.Child = flagContent;

			PackIconLucide flagIcon = new PackIconLucide();
			flagIcon.Kind = PackIconLucideKind.Flag;
			flagIcon.Width = 9.0;
			flagIcon.Height = 9.0;
			flagIcon.VerticalAlignment = VerticalAlignment.Center;
			flagContent.Children.Add(flagIcon);

			TextBlock tagText = new TextBlock();
			tagText.Bind(TextBlock.TextProperty, new Binding("Milestones"));
			// Long milestone text is capped at 150 px and cut with an ellipsis, which keeps the
			// title row from growing past that width.
			tagText.MaxWidth = 150.0;
			tagText.TextTrimming = TextTrimming.CharacterEllipsis;
			flagContent.Children.Add(tagText);

			TextBlock messageText = new TextBlock();
			messageText.Bind(TextBlock.TextProperty, new Binding("Short"));
			messageText.TextTrimming = TextTrimming.CharacterEllipsis;
			// The short message is trimmed to one line, and the Description binding supplies the
			// tooltip text shown on hover.
			messageText.Bind(ToolTip.TipProperty, new Binding("Description"));
			content.Children.Add(messageText);

			StackPanel authorRow = new StackPanel();
			authorRow.Orientation = Orientation.Horizontal;
			authorRow.Spacing = 6.0;
			content.Children.Add(authorRow);

			Border avatar = new Border();
			avatar.Classes.Add("avatar");
			TextBlock initialsText = new TextBlock();
			initialsText.Bind(TextBlock.TextProperty, new Binding("Initial"));
			avatar.Child = initialsText;
			authorRow.Children.Add(avatar);

			TextBlock authorText = new TextBlock();
			authorText.Classes.Add("muted");
			authorText.FontSize = 11.5;
			authorText.Bind(TextBlock.TextProperty, new Binding("User"));
			authorText.VerticalAlignment = VerticalAlignment.Center;
			authorRow.Children.Add(authorText);

			return grid;
		}

		/// <summary>
		/// Every dot shares the same size, top alignment and 4 px top offset, so the stacked dots
		/// line up exactly. Only the resource keys differ, and DynamicResourceExtension lets the
		/// colours follow resource changes.
		/// </summary>
		private static Ellipse CreateDot(string fillKey, string strokeKey)
		{
			Ellipse dot = new Ellipse();
			dot.Width = 12.0;
			dot.Height = 12.0;
			dot.VerticalAlignment = VerticalAlignment.Top;
			dot.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
			dot.Bind(Shape.FillProperty, new DynamicResourceExtension(fillKey));
			dot.Bind(Shape.StrokeProperty, new DynamicResourceExtension(strokeKey));
			dot.StrokeThickness = 2.5;
			return dot;
		}

		/// <summary>
		/// The key is a source-language string that is passed to TExtension, not text that is shown
		/// directly.
		/// </summary>
		private static void SetTranslatedText(TextBlock textBlock, IServiceProvider serviceProvider, string key)
		{
			object value = new TExtension(key).ProvideValue(serviceProvider);
			// A binding keeps the text tied to its source, so it can change after the control is
			// built. Any other value is applied once as fixed text.
			if (value is IBinding binding)
			{
				textBlock.Bind(TextBlock.TextProperty, binding);
			}
			else
			{
				// A null value leaves Text null, so the pill shows no label.
				textBlock.Text = value?.ToString();
			}
		}
	}
}
