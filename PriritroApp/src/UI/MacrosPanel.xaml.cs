/*
 * Shows either an idle bar or a recording bar from the main window's recording state, and rebuilds
 * one row per macro on every Refresh, which runs whenever the main window raises
 * MacroStateChanged. Attach must be called first: until then Refresh and Edit return early and the
 * record buttons do nothing. Each row's play button, keys, double-click and context menu call back
 * into the main window to play, delete, duplicate or save. Editing works on a clone, so the stored
 * macro changes only when the editor returns true with a result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Priritro.Core.Localization;
using Priritro.Core.Macros;
namespace Priritro.App.UI;

/// <summary>
/// The side panel's Macros tab: record and list the personal playback macros, and
/// replay one in the active tab.
/// </summary>
public partial class MacrosPanel : UserControl
{
    const double RowHeight = 38;
    const double PlaySize = 17;            // the round play button's symbol
    /// <summary>
    /// Set with SetResourceReference below, so the icon's fill follows the theme brush when the
    /// resource changes.
    /// </summary>
    static readonly System.Windows.DependencyProperty ShapeFillProperty = System.Windows.Shapes.Shape.FillProperty;

    MainWindow _main;

    public MacrosPanel()
    {
        InitializeComponent();
        RecordLabel.Text = L.T("Enregistrer");
        StopRecordLabel.Text = L.T("Terminer");
        RecordingText.Text = L.T("Enregistrement…");
        EmptyText.Text = L.T("Une macro rejoue ce que vous avez tapé dans un terminal, pauses comprises. Cliquez sur « Enregistrer » puis tapez vos commandes.");
        RecordButton.ToolTip = L.T("Enregistre ce que vous tapez dans le terminal actif");
        NewMacroButton.ToolTip = L.T("Nouvelle macro vide");
        AutomationProperties.SetName(RecordButton, L.T("Enregistrer"));
        AutomationProperties.SetName(NewMacroButton, L.T("Nouvelle macro vide"));
        AutomationProperties.SetName(StopRecordButton, L.T("Terminer"));
    }

    public void Attach(MainWindow main)
    {
        _main = main;
        // Refresh runs here too, so the panel is correct before the first state change arrives.
        main.MacroStateChanged += Refresh;
        Refresh();
    }

    public void Refresh()
    {
        if (_main is null)
            return;

        var recording = _main.IsRecordingMacro;
        IdleBar.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
        RecordingBar.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        RecordButton.IsEnabled = _main.CanUseMacros;

        var macros = _main.Macros.Macros;
        EmptyPanel.Visibility = macros.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListScroll.Visibility = macros.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Clearing the list destroys the focused button, so the focused row's macro Id is read
        // from its Tag first, but only when focus is inside the list.
        var focusedRow = (Keyboard.FocusedElement as FrameworkElement)?.Tag is Guid id && MacroList.IsKeyboardFocusWithin
                             ? id
                             : (Guid?)null;
        MacroList.Children.Clear();
        foreach (var macro in macros)
            MacroList.Children.Add(Row(macro));
        // Every row Border carries its macro's Guid in Tag, so the cast holds. The first Button in
        // the row's grid is the play button, which gets the restored focus.
        if (focusedRow is { } row
            && MacroList.Children.OfType<FrameworkElement>()
                        .FirstOrDefault(r => (Guid)r.Tag == row) is Border rebuilt
            && rebuilt.Child is Grid grid
            && grid.Children.OfType<Button>().FirstOrDefault() is Button play)
        {
            play.Focus();
        }
    }

    Border Row(Macro macro)
    {
        // Playing state is matched by Id, so a clone or reloaded copy of the playing macro still
        // shows as playing.
        var playing = _main.MacroPlayer.Playing?.Id == macro.Id;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var icon = new SfSymbol
        {
            Symbol = playing ? "stop.circle.fill" : "play.circle.fill",
            Width = PlaySize, Height = PlaySize
        };
        // Red while this macro plays, green when macros can be used, otherwise the disabled brush,
        // all looked up by resource key.
        icon.SetResourceReference(ShapeFillProperty,
            playing ? "Sys.RedBrush" : _main.CanUseMacros ? "Sys.GreenBrush" : "Macros.PlayDisabled");
        // Enabled while playing even if macros are otherwise unusable. The Name comes from the
        // macro's list position, e.g. the third macro gives "Play2".
        var play = new Button
        {
            Style = (Style)FindResource("Side.Plain"),
            Width = 21,
            Height = 21,
            Content = icon,
            Tag = macro.Id,
            Margin = new Thickness(15.5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            // No I-beam over a button: the box around its symbol isn't a text cursor.
            Cursor = Cursors.Arrow,
            IsEnabled = _main.CanUseMacros || playing,
            ToolTip = L.T("Rejouer dans l'onglet actif"),
            Name = "Play" + Index(macro),
        };
        // A disabled button shows no tool tip on its own, so hovering one said
        // nothing at all; a greyed button must still tell what it would do.
        ToolTipService.SetShowOnDisabled(play, true);
        AutomationProperties.SetName(play,
            (playing ? L.T("Arrêter") : L.T("Rejouer")) + " « " + macro.Name + " »");
        // Click calls PlayMacro whatever icon is shown; the icon and name only reflect the state
        // read when this row was built.
        play.Click += (_, _) => _main.PlayMacro(macro);
        play.KeyDown += (_, e) => OnRowKey(macro, e);
        grid.Children.Add(play);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 8, 0) };
        text.Children.Add(new TrackedText { Text = macro.Name, FontSize = Typo.Body }
            .Themed(TrackedText.ForegroundProperty, "Home.Label"));
        text.Children.Add(new TextBlock { Text = macro.StepCountText, FontSize = Typo.Caption,
                                          Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap }
            .Themed(TextBlock.ForegroundProperty, "Home.Secondary"));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var border = new Border
        {
            Height = RowHeight,
            Background = Brushes.Transparent,
            Child = grid,
            Tag = macro.Id,
            ContextMenu = Menu(macro)
        };
        // Only the second press of a double-click opens the editor; marking it handled keeps it
        // from bubbling further.
        border.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount != 2)
                return;
            e.Handled = true;
            _ = Edit(macro);
        };
        return border;
    }

    /// <summary>
    /// FindIndex gives -1 when no macro has this Id, which would make the name "Play-1".
    /// </summary>
    int Index(Macro macro) => _main.Macros.Macros.ToList().FindIndex(m => m.Id == macro.Id);

    /// <summary>
    /// Keys other than Delete and F2 return without setting Handled, so they keep routing to the
    /// rest of the panel.
    /// </summary>
    void OnRowKey(Macro macro, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Delete: _main.DeleteMacro(macro); break;
            case Key.F2: _ = Edit(macro); break;
            default: return;
        }
        e.Handled = true;
    }

    ContextMenu Menu(Macro macro)
    {
        var menu = new ContextMenu { Style = (Style)FindResource("Side.Menu") };
        void Item(string header, Action action, bool enabled = true, string gesture = null)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled, InputGestureText = gesture ?? "",
                                      Style = (Style)FindResource("Side.MenuItem") };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Items are rebuilt each time the menu opens, so Rejouer is enabled from the play state at
        // that moment, not from when the row was made.
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            var playing = _main.MacroPlayer.Playing?.Id == macro.Id;
            Item(L.T("Rejouer"), () => _main.PlayMacro(macro), _main.CanUseMacros && !playing);
            Item(L.T("Modifier…"), () => Edit(macro), gesture: "F2");
            Item(L.T("Dupliquer"), () => _main.DuplicateMacro(macro));
            menu.Items.Add(new Separator { Style = (Style)FindResource("Side.MenuSeparatorLine") });
            Item(L.T("Supprimer"), () => _main.DeleteMacro(macro), gesture: L.T("Suppr"));
        };
        // Gives the menu an item before it first opens; Opened clears it and adds the real items.
        menu.Items.Add(new MenuItem { Header = L.T("Rejouer"), Style = (Style)FindResource("Side.MenuItem") });
        return menu;
    }

    public async Task Edit(Macro macro)
    {
        if (_main is null)
            return;
        // The editor gets a clone, so cancelling leaves the listed macro untouched.
        var editor = new MacroEditor(_main, macro.Clone());
        if (await editor.ShowAsync() == true && editor.Result is { } saved)
            _main.SaveMacro(saved);
    }

    void OnRecord(object sender, RoutedEventArgs e) => _main?.StartMacroRecording();

    void OnStopRecording(object sender, RoutedEventArgs e) => _main?.StopMacroRecording(null);

    void OnNewMacro(object sender, RoutedEventArgs e)
    {
        // A new macro starts with one empty text step. It reaches the list only if the editor
        // confirms it and SaveMacro runs.
        var macro = new Macro { Name = L.T("Nouvelle macro"), Steps = [MacroStep.OfText("")] };
        Edit(macro);
    }
}
