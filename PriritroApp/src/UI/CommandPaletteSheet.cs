/*
 * A command palette sheet sits over an owner window. A search field feeds its text to a
 * PaletteModel, and the model's Changed event drives Render, which turns the model's grouped
 * sections into clickable row views. Render rebuilds every row only when the Sections list
 * instance changes; otherwise it only repaints the selection, and only when SelectedId differs
 * from the one last painted. Keys reach OnWindowKey, which moves the model's selection or calls
 * Activate. Activate closes the sheet with a true result and then raises Activated; a close
 * without a DialogResult of true raises Dismissed instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Palette;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

/// <summary>
/// Owner, SheetSize, TopOffset, FrameRadius and the other sheet settings set in the constructor are
/// inherited from SheetContent.
/// </summary>
public sealed class CommandPaletteSheet : SheetContent {
    private readonly PaletteModel _model;
    private readonly ShortcutMap _shortcuts;

    private readonly TextBox _box;
    private readonly TextBlock _prompt;
    private readonly StackPanel _list;
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _empty;
    /// <summary>
    /// Maps each row Id to its view so the selection pass can restyle views by id; a later row with
    /// the same Id replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, Border> _rows = new();

    /// <summary>
    /// Compared by reference, not by content: any new list instance from the model forces a full
    /// rebuild, and resetting this to null forces one even for the same list.
    /// </summary>
    private IReadOnlyList<PaletteSection>? _rendered;
    /// <summary>
    /// Reset to null on every rebuild, so the selection pass runs again whenever the model reports
    /// a non-null SelectedId.
    /// </summary>
    private string? _renderedSelection;

    /// <summary>
    /// Receives the chosen item and whether it should open in a new tab; raised after the sheet has
    /// been closed.
    /// </summary>
    public Action<PaletteItem, bool>? Activated { get; set; }
    public Action? Dismissed { get; set; }

    public CommandPaletteSheet(
        Window owner,
        PaletteCatalog catalog,
        string text,
        ShortcutMap shortcuts
    ) {
        Owner = owner;
        _shortcuts = shortcuts;
        _model = new PaletteModel(catalog, text);
        Title = L.T("Palette de commandes");

        SheetSize = new Size(600, double.NaN);
        // The 90-pixel offset is added to the caption height of the owner's WindowChrome, or to 0
        // without one; a 32-pixel caption gives 122.
        TopOffset = 90 + (System.Windows.Shell.WindowChrome.GetWindowChrome(owner)?.CaptionHeight ?? 0);
        FrameRadius = 12;
        HasShadow = true;
        RimKey = "Palette.Rim";
        DismissOnOutsideClick = true;
        InitialFocus = _box = new TextBox {
            Name = "PaletteBox",
            Text = text,
            Style = (Style)FindResource("Sheet.FormTextBox"),
            TextAlignment = TextAlignment.Left,
            FontSize = Typo.Title2,
            AcceptsReturn = false,
            MaxLength = 255,
        };
        AutomationProperties.SetName(_box, L.T("Rechercher ou se connecter…"));
        // The handler reads _prompt, which is assigned only below; this works because the initial
        // Text was set in the initializer before this subscription, so the handler first runs on a
        // later edit. Setting _model.Text is the only way typed queries reach the model.
        _box.TextChanged += (_, _) => {
            _prompt.Visibility = _box.Text.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            _model.Text = _box.Text;
        };
        _prompt = new TextBlock {
            Text = L.T("Rechercher ou se connecter…"),
            FontSize = Typo.Title2,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetTertiary");
        // Set by hand because the TextChanged handler did not run for the initial text.
        _prompt.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        _list = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
        _scroll = new ScrollViewer {
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _list,
        };

        // Moving the caret to the end on load lets prefilled text be extended instead of typed in
        // front of.
        Loaded += (_, _) => {
            _box.CaretIndex = _box.Text.Length;
        };

        // Three columns: the magnifying glass, the stretching text field and the escape pill.
        var search = new Grid { Margin = new Thickness(16, 14, 16, 14) };
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var glass = new SfSymbol {
            Symbol = "magnifyingglass",
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        }.Themed(Shape.FillProperty, "Mac.SheetSecondary");
        // The box and its prompt share one cell, so the prompt overlays the empty box; the prompt
        // is not hit-testable, so clicks fall through to the box.
        var field = new Grid {
            Margin = new Thickness(10, 0, 10, 0),
            Children = {
                _box,
                _prompt,
            },
        };
        Grid.SetColumn(field, 1);
        var escape = Pill(L.T("échap"));
        Grid.SetColumn(escape, 2);
        search.Children.Add(glass);
        search.Children.Add(field);
        search.Children.Add(escape);

        // Shares a grid cell with _scroll, and Render shows exactly one of the two.
        _empty = new TextBlock {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 28, 0, 28),
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetSecondary");

        Content = new StackPanel {
            Children = {
                search,
                SheetParts.Divider(),
                new Grid {
                    Children = {
                        _scroll,
                        _empty,
                    },
                },
                SheetParts.Divider(),
                Footer(),
            },
        };

        AutomationProperties.SetName(this, Title);
        // Selection closes with a true result, so this fires only for the other closes, such as
        // escape, an outside click or the palette shortcut.
        Closed += (_, _) => {
            if (DialogResult != true) {
                Dismissed?.Invoke();
            }
        };

        // Subscribe first, then render once, so results for the initial text appear without
        // waiting for a change. A theme change clears _rendered so every row is rebuilt even
        // though Sections is the same list.
        _model.Changed += Render;
        Render();
        AppTheme.Follow(this, () => {
            _rendered = null;
            Render();
        });
    }

    // ------------------------------------------------------------------
    // Construction
    // ------------------------------------------------------------------

    private static Border Pill(string text) {
        var label = new TextBlock { Text = text, FontSize = Typo.Subheadline, Margin = new Thickness(0, 0, 0, 0) }
            .Themed(TextBlock.ForegroundProperty, "Mac.SheetSecondary");
        return new Border {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        }.Themed(Border.BackgroundProperty, "Settings.KeyCap");
    }

    /// <summary>
    /// FrameRadius was set earlier in the constructor, so the footer's bottom corners match the
    /// sheet frame; the hints and the right-aligned tip share one grid cell.
    /// </summary>
    private Border Footer() {
        var hints = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var hint in new[] {
                     L.T("↑↓ choisir"),
                     L.T("↩ ouvrir"),
                     L.T("Ctrl+↩ nouvel onglet"),
                 }) {
            hints.Children.Add(Small(hint, new Thickness(0, 0, 16, 0)));
        }
        var tip = Small(L.T("« > » pour les actions seules"), new Thickness(0));
        tip.HorizontalAlignment = HorizontalAlignment.Right;

        var row = new Grid { Margin = new Thickness(16, 9, 16, 9) };
        row.Children.Add(hints);
        row.Children.Add(tip);
        return new Border {
            Child = row,
            CornerRadius = new CornerRadius(0, 0, FrameRadius, FrameRadius),
        }.Themed(Border.BackgroundProperty, "Palette.Footer");
    }

    private static TextBlock Small(string text, Thickness margin) =>
        new TextBlock {
            Text = text,
            FontSize = Typo.Subheadline,
            Margin = margin,
            TextWrapping = TextWrapping.NoWrap,
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetSecondary");

    // ------------------------------------------------------------------
    // Rendu
    // ------------------------------------------------------------------

    private void Render() {
        // Two passes: a structural rebuild when the sections list changed, then a selection
        // repaint when the selected id changed.
        var sections = _model.Sections;
        if (!ReferenceEquals(sections, _rendered)) {
            _rendered = sections;
            _renderedSelection = null;
            _rows.Clear();
            _list.Children.Clear();

            // With no sections, the empty message replaces the scroll area entirely.
            var empty = sections.Count == 0;
            _empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            _scroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            if (empty) {
                var term = new PaletteQuery(_model.Text).Term;
                // Whitespace-only input gets the generic message; otherwise the message quotes the
                // term that PaletteQuery extracts from the text, not the raw text.
                _empty.Text = _model.Text.Trim().Length == 0
                    ? L.T("Aucune session ni action.")
                    : L.F("Aucun résultat pour « %@ ».", term);
            }

            // Each section adds an uppercase header, then its rows, all as direct children of one
            // StackPanel.
            foreach (var section in sections) {
                _list.Children.Add(new TextBlock {
                    Text = PaletteGroups.Title(section.Group).ToUpperInvariant(),
                    FontSize = Typo.Subheadline,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(10, 10, 10, 4),
                }.Themed(TextBlock.ForegroundProperty, "Mac.SheetSecondary"));
                foreach (var row in section.Rows) {
                    var view = RowView(row);
                    _rows[row.Id] = view;
                    _list.Children.Add(view);
                }
            }
        }

        // Every row is restyled, not just the old and new selection. Moving from row "a" to row
        // "b" sets "a" back to transparent and gives "b" the selected background and trailing
        // hint.
        if (_renderedSelection != _model.SelectedId) {
            foreach (var (id, view) in _rows) {
                Mark(view, id == _model.SelectedId, _model.Rows.FirstOrDefault(r => r.Id == id));
            }
            _renderedSelection = _model.SelectedId;
            if (_model.SelectedId is { } selected && _rows.TryGetValue(selected, out var current)) {
                // change sélection : on la garde visible au clavier
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    () => current.BringIntoView()
                );
            }
        }
    }

    /// <summary>
    /// Four columns: a fixed 20-pixel icon, an auto-width title, a star-width subtitle that trims
    /// with an ellipsis, and auto-width trailing text.
    /// </summary>
    private Border RowView(PaletteRow row) {
        var item = row.Item;
        var line = new Grid();
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Unknown symbol names fall back to "terminal".
        var symbol = SfSymbol.Exists(item.Symbol) ? item.Symbol : "terminal";
        var icon = new SfSymbol {
            Symbol = symbol,
            Width = 15,
            Height = 15,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference, so the tint follows theme changes without a rebuild.
        icon.SetResourceReference(SfSymbol.TintProperty, item.TintKey);
        line.Children.Add(icon);

        var title = TitleText(item.Title, row.Highlight);
        title.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(title, 1);
        line.Children.Add(title);

        if (item.Subtitle is { Length: > 0 } subtitle) {
            var detail = new TextBlock {
                Text = subtitle,
                Margin = new Thickness(10, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            }.Themed(TextBlock.ForegroundProperty, "Mac.SheetSecondary");
            Grid.SetColumn(detail, 2);
            line.Children.Add(detail);
        }

        // The name "Trailing" is how TrailingOf finds this block later, when selection changes its
        // text.
        var trailing = new TextBlock {
            FontSize = Typo.Subheadline,
            Margin = new Thickness(8, 0, 0, 0),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Name = "Trailing",
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetSecondary");
        Grid.SetColumn(trailing, 3);
        line.Children.Add(trailing);

        // A transparent brush rather than none keeps the whole row hit-testable, so a click
        // anywhere on it raises MouseLeftButtonUp.
        var view = new Border {
            Child = line,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Background = Brushes.Transparent,
            Tag = item,
        };
        AutomationProperties.SetName(view, item.Title);
        // A click selects the row, then activates it at once; holding Ctrl asks for a new tab.
        view.MouseLeftButtonUp += (_, _) => {
            _model.Select(row.Id);
            Activate((Keyboard.Modifiers & ModifierKeys.Control) != 0);
        };
        SetTrailing(trailing, item, selected: false);
        return view;
    }

    /// <summary>
    /// Highlight values are indices into FuzzySearch.Elements(title), and the output uses those
    /// elements rather than the raw string. Consecutive elements with the same marked state merge
    /// into one Run. If the elements were the single letters of "Deploy" and the indices were
    /// {0,1}, the result would be an accent "De" followed by a plain "ploy".
    /// </summary>
    private static TextBlock TitleText(string title, IReadOnlyList<int> highlight) {
        var text = new TextBlock {
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 380,
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel");
        if (highlight.Count == 0) {
            text.Text = title;
            return text;
        }
        var marked = highlight.ToHashSet();
        var plain = FuzzySearch.Elements(title);
        var run = new StringBuilder();
        // Starts as null so the first element always opens a new run, whichever state it has.
        bool? inMarked = null;
        void Flush() {
            if (run.Length == 0) {
                return;
            }
            var r = new Run(run.ToString());
            if (inMarked == true) {
                r.Themed(TextElement.ForegroundProperty, "AccentBrush", true);
            }
            text.Inlines.Add(r);
            run.Clear();
        }
        for (int i = 0; i < plain.Count; i++) {
            bool mark = marked.Contains(i);
            if (mark != inMarked) {
                Flush();
                inMarked = mark;
            }
            run.Append(plain[i]);
        }
        Flush();
        return text;
    }

    /// <summary>
    /// The selected background is a resource reference so it follows the theme; unselected rows get
    /// an empty item status.
    /// </summary>
    private void Mark(Border view, bool selected, PaletteRow? row) {
        if (selected) {
            view.SetResourceReference(Border.BackgroundProperty, "Palette.Selected");
        } else {
            view.Background = Brushes.Transparent;
        }
        AutomationProperties.SetItemStatus(view, selected ? "selected" : "");
        if (row is not null && TrailingOf(view) is { } trailing) {
            SetTrailing(trailing, row.Item, selected);
        }
    }

    /// <summary>
    /// Depends on the layout built by RowView, a Grid child holding the named TextBlock; any other
    /// shape yields null and leaves the trailing text as it is.
    /// </summary>
    private static TextBlock? TrailingOf(Border view) =>
        view.Child is Grid grid
            ? grid.Children.OfType<TextBlock>().FirstOrDefault(t => t.Name == "Trailing")
            : null;

    /// Sur la ligne sélectionnée des sessions, on indique ce qu'elle fait
    /// (Entrée dans un onglet, Ctrl+Entrée dans un nouvel onglet).
    private void SetTrailing(TextBlock trailing, PaletteItem item, bool selected) {
        // The order sets precedence: a selected session row other than "quick" shows the open
        // hint, then an item with a bound shortcut shows that combination, then the item's own
        // trailing text, else an empty string.
        if (selected && item.Group == PaletteGroup.Sessions && item.Id != "quick") {
            trailing.Text = L.T("↩ ouvrir   Ctrl+↩ nouvel onglet");
            return;
        }
        if (item.Shortcut is { } action &&
            _shortcuts.Combo(action) is { Display: { } display }) {
            trailing.Text = display;
            return;
        }
        trailing.Text = item.Trailing ?? "";
    }

    // ------------------------------------------------------------------
    // Clavier
    // ------------------------------------------------------------------

    internal override bool OnWindowKey(Key key, ModifierKeys modifiers) {
        // Down and Up, or Ctrl+N and Ctrl+P, move the selection; Enter with no modifier or with
        // Ctrl alone activates. Any other combination falls through, and returning true marks the
        // key as handled.
        switch (key) {
            case Key.Down when modifiers == ModifierKeys.None:
                _model.Move(1);
                return true;
            case Key.Up when modifiers == ModifierKeys.None:
                _model.Move(-1);
                return true;
            case Key.N when modifiers == ModifierKeys.Control:
                _model.Move(1);
                return true;
            case Key.P when modifiers == ModifierKeys.Control:
                _model.Move(-1);
                return true;
            case Key.Enter when modifiers == ModifierKeys.None || modifiers == ModifierKeys.Control:
                Activate(modifiers == ModifierKeys.Control);
                return true;
        }
        // Le raccourci de la palette referme la palette.
        if (ShortcutKeys.Find(_shortcuts, key, modifiers, a =>
                a == ShortcutAction.CommandPalette) is not null) {
            Close(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing when nothing is selected. The sheet closes before the callback runs, so a
    /// handler that opens another window or sheet does so with the palette already gone.
    /// </summary>
    public void Activate(bool newTab) {
        if (_model.SelectedItem is not { } item) {
            return;
        }
        Close(true);
        Activated?.Invoke(item, newTab);
    }

    // ------------------------------------------------------------------
    // Tests
    // ------------------------------------------------------------------

    public string Text {
        // Setting this goes through TextChanged, the same path as typing.
        get => _box.Text;
        set => _box.Text = value;
    }

    /// <summary>
    /// One line per row in section order, such as "&gt; [Sessions] Title {0,2} — subtitle", where
    /// "&gt;" marks the selection and the braces hold the highlight indices.
    /// </summary>
    public IReadOnlyList<string> Describe() {
        var lines = new List<string>();
        foreach (var section in _model.Sections) {
            foreach (var row in section.Rows) {
                var flags = row.Id == _model.SelectedId ? ">" : " ";
                var marks = row.Highlight.Count > 0
                    ? " {" + string.Join(",", row.Highlight) + "}"
                    : "";
                lines.Add($"{flags} [{section.Group}] {row.Item.Title}{marks}" +
                          (row.Item.Subtitle is { } sub ? " — " + sub : ""));
            }
        }
        return lines.AsReadOnly();
    }

    public void Move(int delta) => _model.Move(delta);

    public void Pick(string title) {
        // Selects the first row whose title contains the given text, ignoring case; with no match
        // the selection stays as it was.
        if (_model.Rows.FirstOrDefault(r => r.Item.Title.Contains(title, StringComparison.OrdinalIgnoreCase)) is { } row) {
            _model.Select(row.Id);
        }
    }
}
