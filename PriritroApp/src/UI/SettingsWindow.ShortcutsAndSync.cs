/*
 * Builds the rows of the shortcut settings page, a keyboard recorder for new chords, and the sync
 * page that follows the sync controller. Clicking a shortcut field sets _recording, and
 * OnShortcutKey then turns the next non-modifier key into a combo for TryAssign. TryAssign asks
 * the settings' shortcut map to bind it and keeps any refusal text in _shortcutMessage. Every
 * state change rebuilds the whole page through Show(section, keepScroll), so controls are new
 * objects and focus is restored by finding them again by name. SetUpSync subscribes stored
 * delegates to the controller's and the license's Changed events, and TearDownSync must remove
 * those same delegates when the window goes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Settings;
using Priritro.Core.Sync;

namespace Priritro.App.UI;

/// <summary>The shortcut recorder and the sync page.
/// The sync page is dynamic: it observes the controller and must tear its
/// subscription down when the window goes.</summary>
public partial class SettingsWindow
{
    /// <summary>
    /// Builds one labelled row for an action: its field, then reset and remove buttons. Nothing
    /// here updates in place: each click changes settings and state, and the whole page is rebuilt
    /// from them.
    /// </summary>
    private DockPanel ShortcutRow(ShortcutMap map, ShortcutAction action)
    {
        // [field][reset][remove]: the reset and remove buttons sit beside the
        // field.
        var wrapper = new StackPanel { Orientation = Orientation.Horizontal };
        wrapper.Children.Add(ShortcutField(map, action));

        var customized = map.IsCustomized(action);
        var reset = IconButton("arrow.uturn.backward", L.T("Revenir au raccourci par défaut"),
            $"Reset_{action.Id}", 15.5, 13);
        reset.Margin = new Thickness(8, 0, 8, 0);
        // Opacity 0 hides reset without collapsing it, so its slot still takes width and the
        // fields line up across customized and default rows.
        reset.Opacity = customized ? 1 : 0;
        reset.IsEnabled = customized;
        // Clears any earlier refusal message so the rebuilt page does not show it under the
        // restored default.
        reset.Click += (_, _) =>
        {
            _settings.Shortcuts.Reset(action);
            _shortcutMessage = null;
            ShortcutsChanged();
        };
        wrapper.Children.Add(reset);

        var bound = map.Combo(action) != null;
        var remove = IconButton("xmark.circle", L.T("Retirer le raccourci"),
            $"Remove_{action.Id}", 15, 15);
        remove.IsEnabled = bound;
        remove.Opacity = bound ? 1 : 0.5;
        remove.Click += (_, _) =>
        {
            _settings.Shortcuts.Clear(action);
            _shortcutMessage = null;
            // Without this, the rebuilt field of the action just cleared would still show the
            // recording hint.
            if (_recording == action) _recording = null;
            ShortcutsChanged();
        };
        wrapper.Children.Add(remove);

        return Row(action.LocalizedLabel, wrapper);
    }

    /// <summary>
    /// The content is a shape with no text, so the help string also becomes the automation name.
    /// The fill is a resource reference, so the icon follows theme changes without a rebuild.
    /// </summary>
    private Button IconButton(string symbol, string help, string name, double width,
        double height)
    {
        var icon = new SfSymbol
        {
            Symbol = symbol,
            Width = width,
            Height = height,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Mac.SheetSecondary");
        var button = new Button
        {
            Style = (Style)FindResource("Side.Plain"),
            Content = icon,
            ToolTip = help,
            Name = name,
            Cursor = Cursors.Arrow,
        };
        System.Windows.Automation.AutomationProperties.SetName(button, help);
        return button;
    }

    /// <summary>
    /// Shows one of three contents: the recording hint for the action being recorded, one keycap
    /// per part of its combo, or a dimmed placeholder when unbound. The name built below is what
    /// FindField searches for after a rebuild, so changing its format breaks focus restoration.
    /// </summary>
    private Button ShortcutField(ShortcutMap map, ShortcutAction action)
    {
        FrameworkElement content;
        if (_recording == action)
        {
            // A recorder, not a text box: the keys go to it, the hint says so.
            content = new TextBlock
            {
                Text = L.T("Tapez la combinaison…"),
                Foreground = AppTheme.Brush("Sys.OrangeBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else if (map.Combo(action) is { } combo)
        {
            var chord = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var part in combo.Parts())
                chord.Children.Add(Keycap(part));
            content = chord;
        }
        else
        {
            content = new TextBlock
            {
                Text = L.T("Aucun"),
                Foreground = AppTheme.Brush("Mac.SheetSecondary"),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        content.HorizontalAlignment = HorizontalAlignment.Right;

        var button = new Button
        {
            Style = (Style)FindResource("Side.Plain"),
            Content = content,
            MinWidth = 130,
            Name = $"Shortcut_{action.Id}",
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Arrow,
        };
        // Keycaps are separate text blocks, so the whole binding goes into one automation name,
        // for example the label followed by the combo's Display text, or by the placeholder when
        // unbound.
        System.Windows.Automation.AutomationProperties.SetName(button,
            $"{action.LocalizedLabel} : {map.Combo(action)?.Display ?? L.T("Aucun")}");
        button.Click += (_, _) =>
        {
            // Only one action records at a time: clicking the field being recorded cancels, and
            // clicking any other field moves recording to it.
            if (_recording == action) StopRecording();
            else StartRecording(action);
        };
        return button;
    }

    /// <summary>One key of a chord, drawn as a keycap.</summary>
    private static Border Keycap(string key) => new()
    {
        Background = AppTheme.Brush("Settings.KeyCap"),
        CornerRadius = new CornerRadius(5),
        MinHeight = 22,
        Padding = new Thickness(2, 0, 2, 0),
        Margin = new Thickness(3, 0, 0, 0),
        Child = new TextBlock
        {
            Text = key,
            FontSize = Typo.Callout,
            FontWeight = FontWeights.Medium,
            MinWidth = 22,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        },
    };

    // MARK: – The shortcut recorder

    /// <summary>Starts recording the next chord for an action.</summary>
    public void StartRecording(ShortcutAction action)
    {
        // The old message is cleared and the state set before the rebuild, so the new field
        // already shows the hint. Focus goes to the rebuilt button because the one that was
        // clicked no longer exists.
        _shortcutMessage = null;
        _recording = action;
        Show(Section.Shortcuts, keepScroll: true);
        FindField(action)?.Focus();
    }

    private void StopRecording()
    {
        // Returns at once when nothing is recording, so a stray cancel causes no rebuild.
        if (_recording is not { } stopped) return;

        _recording = null;
        // If another page is shown, the state is cleared without rebuilding. The next visit to the
        // shortcuts page builds fields that are not recording.
        if (Current == Section.Shortcuts)
        {
            Show(Section.Shortcuts, keepScroll: true);
            // The rebuilt button has lost focus; keep the caret next to the field.
            if (IsActive) FindField(stopped)?.Focus();
        }
    }

    private Button? FindField(ShortcutAction action) =>
        FindNamed(Body, $"Shortcut_{action.Id}") as Button;

    /// <summary>
    /// Depth-first search of the logical tree that returns the first element with the name, or
    /// null. It uses the logical tree, so it finds controls of a page just rebuilt and not yet laid
    /// out. Children that are not DependencyObjects, such as plain string content, are skipped.
    /// </summary>
    private static FrameworkElement? FindNamed(DependencyObject node, string name)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is FrameworkElement element && element.Name == name)
                return element;
            if (child is DependencyObject d && FindNamed(d, name) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Does nothing and leaves the event unhandled unless an action is recording and the shortcuts
    /// page is shown.
    /// </summary>
    private void OnShortcutKey(object sender, KeyEventArgs e)
    {
        var action = _recording;
        if (action == null || Current != Section.Shortcuts) return;

        // While Alt is held this arrives as the system key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // A lone modifier is a valid start, not a chord.
        if (ShortcutKeys.IsModifier(key)) return;

        // Every non-modifier key is marked handled while recording, so handlers later in the event
        // route do not also act on it.
        e.Handled = true;

        // Escape cancels.
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            StopRecording();
            return;
        }

        // Recorded may return null for a key that cannot form a combo, and TryAssign reports that
        // case.
        TryAssign(action, ShortcutKeys.Recorded(key, Keyboard.Modifiers));
    }

    /// <summary>Offers a chord for an action and shows why it was refused,
    /// if it was.</summary>
    public string? TryAssign(ShortcutAction action, KeyCombo? combo)
    {
        // A null combo keeps recording on, shows the message and returns it, so the user can press
        // another key at once. Public callers get the same text back.
        if (combo is not { } chord)
        {
            _shortcutMessage = L.T("Cette touche ne peut pas servir de raccourci.");
            Show(Section.Shortcuts, keepScroll: true);
            return _shortcutMessage;
        }

        // Assign reports whether the chord was bound, why it was refused and, for a conflict,
        // which action owns it. For a missing modifier, an Editor-scoped action only needs Ctrl,
        // while any other scope asks for Ctrl and Shift. A refusal not listed maps to no message.
        var outcome = _settings.Shortcuts.Assign(chord, action);

        // The chord label is reused by almost every message.
        var label = chord.Display;

        // The message depends only on the refusal. For Conflict, Assign must set Owner, because
        // it is dereferenced without a check.
        _shortcutMessage = outcome.Refusal switch
        {
            ShortcutRefusal.None => null,
            ShortcutRefusal.UnusableKey =>
                L.T("Cette touche ne peut pas servir de raccourci."),
            ShortcutRefusal.NeedsModifier =>
                action.Scope == ShortcutScope.Editor
                    ? L.T("Ajoutez Ctrl : une touche seule gênerait la saisie.")
                    : L.T("Ajoutez Ctrl et Maj : une touche seule gênerait la saisie."),
            ShortcutRefusal.ShellKey =>
                L.F("Dans le terminal, %@ est envoyé au shell : utilisez Ctrl et Maj ensemble.", label),
            ShortcutRefusal.AltGr =>
                L.F("%@ : Ctrl+Alt est la touche AltGr, qui tape @, # ou €. Utilisez Ctrl et Maj ensemble.", label),
            // Say what it is reserved for.
            ShortcutRefusal.Reserved =>
                L.F("%@ est réservé par Windows ou par le texte (copier, coller, annuler…).", label),
            ShortcutRefusal.EditorFixed =>
                L.F("%@ est un raccourci fixe de l'éditeur.", label),
            ShortcutRefusal.Conflict =>
                L.F("%@ est déjà utilisé par « %@ ». Retirez-le d'abord.",
                    label, outcome.Owner!.LocalizedLabel),
            _ => null,
        };

        // Recording ends before ShortcutsChanged rebuilds, so the new field shows keycaps instead
        // of the hint. The recorded action is kept first so its field can take focus afterwards.
        // It is null when TryAssign was called without recording, and then nothing is focused.
        if (outcome.Assigned)
        {
            // Stop recording, then focus the field that now shows the new
            // binding.
            var held = _recording;
            _recording = null;
            ShortcutsChanged();
            if (held != null) FindField(held)?.Focus();
        }
        else
        {
            // On refusal recording stays on and no Flush is done. The rebuild only shows the
            // message under the field that is still waiting for keys.
            Show(Section.Shortcuts, keepScroll: true);
        }
        return _shortcutMessage;
    }

    private void ShortcutsChanged()
    {
        // Flush runs before the rebuild, so the rebuilt page is built after it.
        Flush();
        Show(Section.Shortcuts, keepScroll: true);
    }

    // MARK: – Navigation state

    /// <summary>Rebuilds the shown page, keeping its scroll position.</summary>
    private void Show(Section section, bool keepScroll)
    {
        // The offset must be read before Show replaces Body.Content with a new ScrollViewer. It
        // falls back to 0 when not keeping the scroll or when the page is not scrollable.
        var offset = keepScroll && Body.Content is ScrollViewer sv ? sv.VerticalOffset : 0;
        Show(section);
        if (keepScroll && Body.Content is ScrollViewer restored)
        {
            // The new viewer has no measured extent until layout runs. Without this, an offset
            // such as 420 would be clamped against an empty extent and the page would jump to the
            // top.
            restored.UpdateLayout();
            restored.ScrollToVerticalOffset(offset);
        }
    }

    // MARK: – Binding to the controller's changes

    private void SetUpSync(Window owner)
    {
        // Only a MainWindow owner supplies a controller. Any other owner leaves _sync null, no
        // event is subscribed, and BuildSync shows the placeholder.
        _sync = (owner as MainWindow)?.Sync;
        if (_sync == null) return;
        // Controller changes are posted to the window's dispatcher rather than run inline. Both
        // handlers are kept in fields because removing a new lambda would not unsubscribe the one
        // that was added.
        _syncChanged = () => Dispatcher.BeginInvoke(RefreshSyncPage);
        _sync.Changed += _syncChanged;
        _licenseChanged = RefreshSyncPage;
        PlusLicense.Changed += _licenseChanged;
    }

    private void TearDownSync()
    {
        // Each removal is guarded on its own, because SetUpSync returns before either subscription
        // when there is no controller. Calling this when SetUpSync never subscribed does nothing.
        if (_sync != null && _syncChanged != null) _sync.Changed -= _syncChanged;
        if (_licenseChanged != null) PlusLicense.Changed -= _licenseChanged;
    }

    private void RefreshSyncPage()
    {
        // Changes arriving while another page is shown are ignored, because that page is built
        // fresh from the controller when navigated to.
        if (Current != Section.Sync) return;
        var offset = Body.Content is ScrollViewer sv ? sv.VerticalOffset : 0;
        BuildSync();
        if (Body.Content is ScrollViewer restored)
        {
            // Unlike Show, this defers the scroll to Loaded priority, after the dispatcher has
            // laid out the new content, instead of forcing layout at once.
            Dispatcher.BeginInvoke(() => restored.ScrollToVerticalOffset(offset),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    // MARK: – Pages

    private void BuildSync()
    {
        NewFormPage();
        if (_sync is not { } sync)
        {
            var placeholder = Group(L.T("Synchroniser entre mes ordinateurs"));
            placeholder.Add(Value(L.T("Pas encore disponible dans la version Windows."), false));
            return;
        }

        // An enabled controller gets the full page, otherwise the introduction with setup or
        // license offers.
        if (sync.Enabled) BuildSyncEnabled(sync);
        else BuildSyncIntro(sync);
    }

    // MARK: – Not enabled

    /// <summary>The page the "En savoir plus" link opens.</summary>
    private static string LearnMoreUrl() => SyncLinks.LearnMore(L.IsFrench);

    /// <summary>An info button that shows how sync works in a popover.</summary>
    private FrameworkElement SyncInfoButton()
    {
        // An info button hosting a popover. StaysOpen false closes it on a click outside, and
        // AllowsTransparency lets the rounded corners and shadow draw over the window without an
        // opaque square behind them.
        var button = SheetParts.IconButton("info.circle", L.T("Comment fonctionne la synchronisation"),
            14, null, "SyncInfoButton");

        var text = new TextBlock
        {
            Text = L.T("Vos données sont chiffrées sur vos appareils avant de partir. Elles " +
                "transitent par le serveur d'Priritro, qui ne peut pas les lire, et sont " +
                "effacées du serveur au plus tard 365 jours après la dernière modification. " +
                "Sans la clé de synchronisation et sans vos appareils, personne ne peut " +
                "récupérer vos données : ni vous, ni l'auteur d'Priritro."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = Typo.Body,
            Name = "SyncInfoText",
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Mac.SheetLabel");

        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(L.T("En savoir plus")))
        {
            Foreground = AppTheme.Brush("AccentBrush"),
        };
        // The link's target depends on the interface language, read each time it is clicked.
        link.Click += (_, _) => OpenUrl(LearnMoreUrl());
        var linkBlock = new TextBlock
        {
            Margin = new Thickness(0, RowPadding, 0, 0),
            FontSize = Typo.Body,
            Name = "SyncInfoLink",
        };
        linkBlock.Inlines.Add(link);

        // A popup gives its child unlimited width, so without a fixed width the text would not
        // wrap and would run as one line.
        var stack = new StackPanel { Width = 320 };
        stack.Children.Add(text);
        stack.Children.Add(linkBlock);

        var popover = new Border
        {
            Child = stack,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0.5),
            Margin = new Thickness(8),
        };
        popover.SetResourceReference(Border.BackgroundProperty, "Mac.SheetBackground");
        popover.SetResourceReference(Border.BorderBrushProperty, "Mac.SheetGroupBorder");
        popover.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.3 };

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            Child = popover,
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
        };
        // Each click flips the popup's open state. The popup takes no layout space, so the Grid
        // host sizes to the button alone.
        button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

        // A Grid hosts the button and its popup.
        var host = new Grid { Name = "SyncInfoHost" };
        host.Children.Add(button);
        host.Children.Add(popup);
        return host;
    }

    /// <summary>The same kind of popover, explaining why servers proposed by
    /// another device wait for the user's approval.</summary>
    private FrameworkElement SshProposalInfoButton()
    {
        // Same structure as SyncInfoButton but without a link, so the fixed width is set on the
        // text itself.
        var button = SheetParts.IconButton("info.circle",
            L.T("Pourquoi ces serveurs attendent votre accord"), 14, null, "SyncSshProposalInfoButton");

        var text = new TextBlock
        {
            Text = L.T("Un autre de vos appareils connaît ces serveurs, pas ce PC. Leur clé n'est pas acceptée d'office : un appareil volé avec la clé de synchronisation pourrait sinon faire passer un faux serveur pour le vrai. Comparez l'empreinte avec celle que vous connaissez, puis acceptez. Sinon, ssh vous la demandera à la première connexion. Les tunnels, qui ne peuvent pas poser la question, attendent que la clé soit acceptée."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = Typo.Body,
            Width = 340,
            Name = "SyncSshProposalInfoText",
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Mac.SheetLabel");

        var popover = new Border
        {
            Child = text,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0.5),
            Margin = new Thickness(8),
        };
        popover.SetResourceReference(Border.BackgroundProperty, "Mac.SheetBackground");
        popover.SetResourceReference(Border.BorderBrushProperty, "Mac.SheetGroupBorder");
        popover.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.3 };

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            Child = popover,
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
        };
        button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

        var host = new Grid { Name = "SyncSshProposalInfoHost" };
        host.Children.Add(button);
        host.Children.Add(popup);
        return host;
    }

    /// <summary>
    /// The license decides the content of the group: setup buttons when licensed, otherwise a note
    /// and a button leading to the license offer.
    /// </summary>
    private void BuildSyncIntro(SyncController sync)
    {
        var g = Group(L.T("Synchroniser entre mes ordinateurs"), SyncInfoButton());

        // A license shows the setup buttons; without one, the Priritro+ pitch is shown.
        if (sync.IsLicensed)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var activate = PushButton(L.T("Activer la synchronisation…"), "SyncActivateButton");
            activate.Click += (_, _) =>
                OpenSyncSheet(new SyncSetupSheet(this, sync, create: true));
            var join = PushButton(L.T("J'ai déjà activé la synchro…"), "SyncJoinButton");
            join.Margin = new Thickness(8, 0, 0, 0);
            join.Click += (_, _) =>
                OpenSyncSheet(new SyncSetupSheet(this, sync, create: false));
            buttons.Children.Add(activate);
            buttons.Children.Add(join);
            g.Add(buttons);
        }
        else
        {
            var note = new TextBlock
            {
                Text = L.T("La synchronisation entre vos ordinateurs fait partie d'Priritro+."),
                Name = "SyncPlusNote",
                TextWrapping = TextWrapping.Wrap,
                Foreground = AppTheme.Brush("Mac.SheetSecondary"),
                FontSize = Typo.Body,
            };
            var discover = PushButton(L.T("Découvrir Priritro+"), "SyncDiscoverPlus");
            discover.HorizontalAlignment = HorizontalAlignment.Left;
            discover.Margin = new Thickness(0, 8, 0, 0);
            // Does nothing when the owner is not a MainWindow.
            discover.Click += (_, _) => (Owner as MainWindow)?.OpenPlus();
            var panel = new StackPanel();
            panel.Children.Add(note);
            panel.Children.Add(discover);
            g.Add(panel);
        }
    }

    /// <summary>
    /// The flag stops a second sheet from opening while one is shown, for example after a double
    /// click. It is reset in finally, so a failing sheet does not leave the setup buttons inert.
    /// </summary>
    private async void OpenSyncSheet(SheetContent sheet)
    {
        if (_syncSheetOpen) return;
        _syncSheetOpen = true;
        _lastSyncSheet = sheet;
        try
        {
            await sheet.ShowAsync();
        }
        finally
        {
            _syncSheetOpen = false;
        }
    }

    // MARK: – Enabled

    private TextBlock Warning(string text, bool small = false) => new()
    {
        Text = text,
        Foreground = AppTheme.Brush("WarningBrush"),
        FontSize = small ? Typo.Subheadline : Typo.Callout,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Maps the controller's status to an icon or coloured dot and a text, all rebuilt on each page
    /// refresh. The relative time of the last sync is computed once at build time against the
    /// current UTC clock, so it does not age on screen until the next change rebuilds the page.
    /// </summary>
    private FrameworkElement StatusLabel(SyncController sync)
    {
        FrameworkElement Dot(string brushKey) => new System.Windows.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = AppTheme.Brush(brushKey),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 7, 0),
        };

        TextBlock Text(string text, string brushKey) => new()
        {
            Text = text,
            Foreground = AppTheme.Brush(brushKey),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "SyncStatus",
        };

        // Any status not listed, including one added later, is shown as disabled.
        switch (sync.Status)
        {
            case SyncStatusKind.Pushing:
                // Pushing uses a symbol instead of a dot, with its own margins to keep the text
                // aligned with the other states.
                row.Children.Add(new SfSymbol
                {
                    Symbol = "arrow.triangle.2.circlepath",
                    Width = 12,
                    Height = 12,
                    Fill = AppTheme.Brush("Mac.SheetSecondary"),
                    Margin = new Thickness(0, 0, 7, 0),
                });
                row.Children.Add(Text(L.T("Synchronisation…"), "Mac.SheetLabel"));
                break;
            case SyncStatusKind.Idle:
                row.Children.Add(Dot("Sys.GreenBrush"));
                row.Children.Add(Text(
                    sync.LastSync is { } last
                        ? L.F("À jour · %@", SyncController.AgoText(last, DateTimeOffset.UtcNow))
                        : L.T("À jour"),
                    "Sys.GreenBrush"));
                break;
            case SyncStatusKind.Waiting:
                row.Children.Add(Dot("Mac.SheetSecondary"));
                row.Children.Add(Text(L.T("En attente du serveur…"), "Mac.SheetSecondary"));
                break;
            case SyncStatusKind.Failed:
                row.Children.Add(new SfSymbol
                {
                    Symbol = "exclamationmark.triangle.fill",
                    Width = 13,
                    Height = 13,
                    Fill = AppTheme.Brush("WarningBrush"),
                    Margin = new Thickness(0, 0, 7, 1),
                });
                row.Children.Add(Text(L.T("Synchronisation interrompue"), "WarningBrush"));
                break;
            default:
                row.Children.Add(Dot("Mac.SheetTertiary"));
                row.Children.Add(Text(L.T("Désactivée"), "Mac.SheetSecondary"));
                break;
        }
        return row;
    }
}
