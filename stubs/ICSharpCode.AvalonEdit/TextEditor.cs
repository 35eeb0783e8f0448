// STAND-IN: the AvalonEdit text editor control is not served here. This plain stand-in has only the
// types and members the app calls, so that the app builds and its editor runs: a plain text box with
// a find bar that selects the next occurrence. Tab puts spaces up to the next stop when the options
// convert tabs, and Enter keeps the line's indent when an indentation strategy is set. The line
// numbers, the current-line highlight and the colours of a RichTextColorizer are kept but not drawn:
// a plain text box has no gutter and no coloured runs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit
{
    using ICSharpCode.AvalonEdit.Editing;
    using ICSharpCode.AvalonEdit.Search;

    public class TextEditorOptions
    {
        public bool ConvertTabsToSpaces { get; set; }
        public int IndentationSize { get; set; } = 4;
        public bool HighlightCurrentLine { get; set; }
    }

    public class TextEditor : UserControl
    {
        public TextEditor()
        {
            SearchPanel = new SearchPanel(TextArea);
            var dock = new DockPanel();
            DockPanel.SetDock(SearchPanel, Dock.Top);
            dock.Children.Add(SearchPanel);
            dock.Children.Add(TextArea);
            Content = dock;
            TextArea.TextChanged += (_, e) => TextChanged?.Invoke(this, e);
            // The text box's style would otherwise keep its own text colour over the editor's.
            TextArea.SetBinding(ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        }

        public TextArea TextArea { get; } = new();

        public SearchPanel SearchPanel { get; }

        public TextEditorOptions Options => TextArea.Options;

        public bool ShowLineNumbers { get; set; }

        public Brush? LineNumbersForeground { get; set; }

        public string Text
        {
            get => TextArea.Text;
            set => TextArea.Text = value;
        }

        public int CaretOffset
        {
            get => TextArea.CaretIndex;
            set => TextArea.CaretIndex = value >= 0 && value <= TextArea.Text.Length
                ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "Caret offset outside the document.");
        }

        public bool WordWrap
        {
            get => TextArea.TextWrapping == TextWrapping.Wrap;
            set => TextArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        public event EventHandler? TextChanged;

        /// <summary>Puts the caret at the start of a 1-based line and scrolls it into view.</summary>
        public void ScrollToLine(int line)
        {
            var index = Math.Clamp(line, 1, Math.Max(1, TextArea.LineCount)) - 1;
            var offset = TextArea.GetCharacterIndexFromLineIndex(index);
            if (offset >= 0) CaretOffset = offset;
            TextArea.ScrollToLine(index);
        }

        public new bool Focus() => TextArea.Focus();
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    using ICSharpCode.AvalonEdit.Indentation;
    using ICSharpCode.AvalonEdit.Rendering;

    public class TextArea : TextBox
    {
        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The text box's own background would hide the editor's.
            Background = Brushes.Transparent;
        }

        public TextEditorOptions Options { get; } = new();

        public IIndentationStrategy? IndentationStrategy { get; set; } = new DefaultIndentationStrategy();

        public TextView TextView { get; } = new();

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled || Keyboard.Modifiers != ModifierKeys.None || SelectedText.Contains('\n')) return;
            var lineStart = SelectionStart == 0 ? 0 : Text.LastIndexOf('\n', SelectionStart - 1) + 1;
            string insert;
            if (e.Key == Key.Tab && Options.ConvertTabsToSpaces)
            {
                var size = Math.Max(1, Options.IndentationSize);
                insert = new string(' ', size - (SelectionStart - lineStart) % size);
            }
            else if (e.Key == Key.Enter && IndentationStrategy is not null)
            {
                var line = Text[lineStart..SelectionStart];
                insert = Environment.NewLine + line[..(line.Length - line.TrimStart(' ', '\t').Length)];
            }
            else return;
            SelectedText = insert;
            CaretIndex = SelectionStart + SelectionLength;
            e.Handled = true;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Indentation
{
    public interface IIndentationStrategy { }

    /// <summary>A new line takes the indent of the line it breaks (see TextArea).</summary>
    public class DefaultIndentationStrategy : IIndentationStrategy { }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public interface IVisualLineTransformer { }

    public class TextView
    {
        public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();

        public Brush? CurrentLineBackground { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    using ICSharpCode.AvalonEdit.Rendering;

    public abstract class HighlightingBrush { }

    public sealed class SimpleHighlightingBrush : HighlightingBrush
    {
        private readonly Color _color;

        public SimpleHighlightingBrush(Color color) => _color = color;
    }

    /// <summary>Foreground brushes over ranges of the text.</summary>
    public sealed class RichTextModel
    {
        private readonly List<(int Offset, int Length, HighlightingBrush Brush)> _sections = new();

        public void SetForeground(int offset, int length, HighlightingBrush brush) => _sections.Add((offset, length, brush));
    }

    public class RichTextColorizer : IVisualLineTransformer
    {
        private readonly RichTextModel _model;

        public RichTextColorizer(RichTextModel richTextModel) => _model = richTextModel;
    }
}

namespace ICSharpCode.AvalonEdit.Search
{
    using ICSharpCode.AvalonEdit.Editing;

    public class SearchPanel : DockPanel
    {
        private readonly TextArea _area;
        private readonly TextBox _query = new() { MinWidth = 200 };

        public SearchPanel(TextArea area)
        {
            _area = area;
            Visibility = Visibility.Collapsed;
            Children.Add(_query);
            _query.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { FindNext(); e.Handled = true; }
                else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            };
        }

        public bool IsClosed => Visibility != Visibility.Visible;

        public void Open()
        {
            Visibility = Visibility.Visible;
            if (_area.SelectionLength > 0) _query.Text = _area.SelectedText;
            _query.Focus();
            _query.SelectAll();
        }

        public void Close()
        {
            Visibility = Visibility.Collapsed;
            _area.Focus();
        }

        /// <summary>Selects the next occurrence after the caret, wrapping to the start.</summary>
        private void FindNext()
        {
            if (_query.Text.Length == 0) return;
            var start = _area.SelectionStart + _area.SelectionLength;
            var found = _area.Text.IndexOf(_query.Text, Math.Min(start, _area.Text.Length), StringComparison.OrdinalIgnoreCase);
            if (found < 0) found = _area.Text.IndexOf(_query.Text, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return;
            _area.Select(found, _query.Text.Length);
            _area.ScrollToLine(_area.GetLineIndexFromCharacterIndex(found));
        }
    }
}
