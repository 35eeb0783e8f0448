// STAND-IN: the AvalonEdit text editor control is not served here. This plain stand-in has only the
// types and members the app calls, so that the app builds and its editor runs: a plain text box with
// a find bar that selects the next occurrence.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit
{
    using ICSharpCode.AvalonEdit.Editing;
    using ICSharpCode.AvalonEdit.Search;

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
        }

        public TextArea TextArea { get; } = new();

        public SearchPanel SearchPanel { get; }

        public string Text
        {
            get => TextArea.Text;
            set => TextArea.Text = value;
        }

        public int CaretOffset
        {
            get => TextArea.CaretIndex;
            set => TextArea.CaretIndex = Math.Clamp(value, 0, TextArea.Text.Length);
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
    public class TextArea : TextBox
    {
        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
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
