using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Priritro.Core.Localization;

namespace Priritro.App.UI.Sheets;

// The Mac attention card: floats above the main window with the logo in a tile over a
// bold title, an optional message, accessory and check box. Buttons sit side by side
// when two fit half the row; otherwise each gets a row of its own.
public sealed class AlertSheet : SheetContent {
	public const double SheetWidth = 304;

	public int Answer { get; private set; } = -1;            // -1 Escape, else the index of the button pressed
	private readonly CheckBox? _check;
	private readonly TextBlock? _message;
	/// <summary>The optional ticked box ("don't show this again"), for the caller to read once it closes.</summary>
	public bool Checked => _check is ToggleButton t && t.IsChecked == true;
	public AlertSheet(Window owner, string title, string message,
		IReadOnlyList<string> buttons, int? cancelIndex,
		string? checkBox = null, bool isChecked = false, string? checkBoxName = null,
		UIElement? accessory = null)
	{
		Owner = owner;
		SheetSize = new Size(SheetWidth, double.NaN);   // auto height — the alert sizes to its own content
		BackgroundKey = "Mac.AlertBackground";
		HasShadow = true;
		RimKey = "Mac.AlertRim";
		Title = title;

		var panel = new StackPanel { Margin = new Thickness(22, 26, 18, 16) };
		// The logo, left-aligned over the title.
		panel.Children.Add(new PriritroTile { Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 0, 0, 0) });
		panel.Children.Add(new TextBlock { Name = "AlertTitle", Text = title, FontSize = Typo.Body, FontWeight = FontWeights.Bold,
			TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 22, 0, 0) }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));
		// An empty message adds no scroller and leaves _message null, so SetMessage then does
		// nothing.
		if (message.Length > 0) {
			var body = new TextBlock { Name = "AlertMessage", Text = message, FontSize = Typo.Body,
				TextWrapping = TextWrapping.Wrap }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel");
			// Long messages scroll inside the card.
			_message = body;
			var scroll = new ScrollViewer { Content = body, MaxHeight = 360,
				Margin = new Thickness(0, 10, 0, 0), Focusable = false,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
			scroll.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.ScrollViewer");
			panel.Children.Add(scroll);
		}
		if (accessory is not null) {
			// Only a FrameworkElement takes the 12px top gap.
			if (accessory is FrameworkElement fe) fe.Margin = new Thickness(0, 12, 0, 0);
			panel.Children.Add(accessory);
		}
		if (checkBox is not null) {
			_check = new CheckBox { Name = checkBoxName ?? "AlertCheck", IsChecked = isChecked,
				Margin = new Thickness(0, 12, 0, 0),
				Content = new TextBlock { Text = checkBox, TextWrapping = TextWrapping.Wrap, FontSize = Typo.Body }
			};
			_check.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.CheckBox");
			AutomationProperties.SetName(_check, checkBox);
			panel.Children.Add(_check);
		}

		var all = buttons.Select((label, i) => MakeButton(label, i)).ToList();
		if (all.Count == 2 && all.All(FitsHalfWidth)) {
			// Two buttons that fit half the row sit side by side, the primary on the right.
			var row = new Grid();
			row.Margin = new Thickness(-6, 15.5, -2, 0);
			row.ColumnDefinitions.Add(new ColumnDefinition());
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
			row.ColumnDefinitions.Add(new ColumnDefinition());
			row.Children.Add(all[1]);
			// Column 0 is the default, so the second button lands on the left and the first,
			// primary one in column 2 on the right.
			Grid.SetColumn(all[0], 2);
			row.Children.Add(all[0]);
			panel.Children.Add(row);
		} else {
			// Otherwise each button gets a full row, stacked with a 6px gap between them.
			var column = new StackPanel();
			column.Margin = new Thickness(-6, 15.5, -2, 0);
			for (int i = 0; i < all.Count; i++) {
				// The first button gets no top gap.
				if (i > 0) all[i].Margin = new Thickness(0, 6, 0, 0);
				column.Children.Add(all[i]);
			}
			panel.Children.Add(column);
		}

		Content = panel;
		// With no buttons both the default and the initial focus stay null.
		DefaultButton = all.FirstOrDefault();            // the first button, primary by position
		// A null or out-of-range cancelIndex leaves no cancel button, so only Escape gives −1.
		CancelButton = cancelIndex is int ci && ci >= 0 && ci < all.Count ? all[ci] : null;
		InitialFocus = all.FirstOrDefault();             // focus starts on the primary
	}

	/// <summary>Swaps the body text in place; the auto-height card relayouts around its new length.</summary>
	public void SetMessage(string message) { if (_message is not null) _message.Text = message; }

	// A button fits half the row when its natural width is at most 132.
	private static bool FitsHalfWidth(Button button) {
		// Measuring with unbounded space yields the button's natural width, with the style
		// MakeButton already set.
		button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		// 132 is half the button row: 304 wide less the 22 and 18 side margins gives 264, the
		// row's −6 and −2 margins widen it to 272, and the 8px gap leaves 264, so 132 each.
		return button.DesiredSize.Width <= 132;
	}

	// The first button is the default; each gets a stable name by its index.
	private Button MakeButton(string label, int index) {
		var button = SheetParts.Button(label, null, index switch { 0 => "AlertPrimary", 1 => "AlertSecondary", _ => $"AlertButton{index}" }, index == 0);
		button.Style = (Style)FindResource(index == 0 ? "Alert.DefaultButton" : "Alert.Button");
		button.HorizontalAlignment = HorizontalAlignment.Stretch;   // filling a row's width evenly
		// Answer is set before Close so it is already in place when ShowAsync completes.
		button.Click += (_, _) => { Answer = index; Close(index == 0); };   // primary = true; the rest false
		return button;
	}

	/// <summary>
	/// Yielding at Background lets queued dispatcher work of higher priority run before the caller
	/// resumes with Answer.
	/// </summary>
	public async Task<int> AskAsync() { await ShowAsync(); await Dispatcher.Yield(DispatcherPriority.Background); return Answer; }

	/// <summary>An OK-only attention card, resolving when dismissed.</summary>
	public static Task ShowMessageAsync(Window owner, string title, string message)
		=> new AlertSheet(owner, title, message, [L.T("OK")], 0).AskAsync();
}
