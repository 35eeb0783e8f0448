// STAND-IN: the terminal renderer control (a native renderer in a WPF host) is not served here.
// This plain stand-in has only the types and members the app calls, so that the app builds and its
// code runs: the control shows the connection's output as plain text and sends typed text back.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Microsoft.Terminal.Wpf;

/// <summary>What the control reads output from and writes input to.</summary>
public interface ITerminalConnection
{
    event EventHandler<TerminalOutputEventArgs> TerminalOutput;

    void Start();

    void WriteInput(string data);

    void Resize(uint rows, uint columns);

    void Close();
}

public class TerminalOutputEventArgs(string data) : EventArgs
{
    public string Data { get; } = data;
}

public enum CursorStyle
{
    BlinkingBlock,
    SteadyBlock,
    BlinkingUnderline,
    SteadyUnderline,
    BlinkingBar,
    SteadyBar,
}

/// <summary>Colours as COLORREF values (0x00BBGGRR).</summary>
public struct TerminalTheme
{
    public uint DefaultBackground { get; set; }

    public uint DefaultForeground { get; set; }

    public uint DefaultSelectionBackground { get; set; }

    public CursorStyle CursorStyle { get; set; }

    public uint[] ColorTable { get; set; }
}

/// <summary>The part of the control that hosts the renderer.</summary>
public class TerminalContainer : TextBox
{
}

public class TerminalControl : UserControl
{
    private readonly TerminalContainer _container = new() { IsReadOnly = true, AcceptsReturn = true };
    private ITerminalConnection? _connection;

    public TerminalControl()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var bar = new ScrollBar { Orientation = Orientation.Vertical };
        Grid.SetColumn(bar, 1);
        grid.Children.Add(_container);
        grid.Children.Add(bar);
        Content = grid;
        _container.PreviewTextInput += (_, e) => { _connection?.WriteInput(e.Text); e.Handled = true; };
        _container.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { _connection?.WriteInput("\r"); e.Handled = true; }
        };
        SizeChanged += (_, _) => Fit();
    }

    /// <summary>Terminal size in character cells, from the control's size and font.</summary>
    public int Columns { get; private set; } = 80;

    public int Rows { get; private set; } = 24;

    private void Fit()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // A monospace cell is about 0.6 em wide and 1.2 em high.
        Columns = Math.Max(1, (int)(ActualWidth / (_container.FontSize * 0.6)));
        Rows = Math.Max(1, (int)(ActualHeight / (_container.FontSize * 1.2)));
        _connection?.Resize((uint)Rows, (uint)Columns);
    }

    /// <summary>The connection shown; setting it starts it.</summary>
    public ITerminalConnection? Connection
    {
        get => _connection;
        set
        {
            if (_connection is not null) _connection.TerminalOutput -= OnOutput;
            _connection = value;
            if (value is null) return;
            value.TerminalOutput += OnOutput;
            value.Resize((uint)Rows, (uint)Columns);
            value.Start();
        }
    }

    public void SetTheme(TerminalTheme theme, string fontFamily, short fontSize)
    {
        _container.FontFamily = new System.Windows.Media.FontFamily(fontFamily);
        _container.FontSize = fontSize;
        Fit();
    }

    private void OnOutput(object? sender, TerminalOutputEventArgs e) =>
        Dispatcher.BeginInvoke(() => _container.AppendText(e.Data));
}
