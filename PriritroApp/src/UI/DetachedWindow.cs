using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Priritro.App.UI;

/// <summary>
/// Fenêtre d'un onglet détaché : elle montre la vue de l'onglet, qui garde sa session. La fermer
/// ramène l'onglet dans la fenêtre principale.
/// </summary>
public sealed class DetachedWindow : Window
{
    readonly IDetachableTab _tab;
    readonly Border _frame = new();
    bool _released;

    public DetachedWindow(IDetachableTab tab)
    {
        _tab = tab;
        Width = 900;
        Height = 560;
        var titleBar = new TitleBar();
        var dock = new DockPanel();
        DockPanel.SetDock(titleBar, Dock.Top);
        dock.Children.Add(titleBar);
        dock.Children.Add(_frame);
        Content = dock;
        TitleBar.Install(this);
        RefreshTitle();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Le raccourci de l'app que la touche lance dans cette fenêtre, ou null.</summary>
    public Func<Key, ModifierKeys, Action?>? Shortcut { get; set; }

    public event Action<IDetachableTab>? ReattachRequested;

    public bool IsClosing { get; private set; }

    /// <summary>Pose la vue de l'onglet dans la fenêtre, une fois celle-ci montrée.</summary>
    public void Host()
    {
        _frame.Child = _tab.View;
        _tab.MovedToWindow();
    }

    /// <summary>Rend la vue de l'onglet ; <paramref name="close"/> ferme aussi la fenêtre.</summary>
    public void Release(bool close)
    {
        _released = true;
        _frame.Child = null;
        if (close && !IsClosing) Close();
    }

    public void RefreshTitle() => Title = _tab.HeaderTitle;

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Shortcut?.Invoke(key, Keyboard.Modifiers) is not { } run) return;
        e.Handled = true;
        run();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        IsClosing = true;
        // Fermée par l'utilisateur : l'onglet revient dans la fenêtre principale.
        if (!_released) ReattachRequested?.Invoke(_tab);
    }
}
