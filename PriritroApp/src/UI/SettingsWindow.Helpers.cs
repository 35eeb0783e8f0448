/*
 * Helpers for the preferences window: a debug entry point that sets one setting by a text key, a
 * tree walk that lists tooltip rows, and small builders for rows, centred text, placeholder fields
 * and RGB brushes. Nested action classes bind page controls to the window's `_settings`, to the
 * editor options, to the sync controller or to the agent probe. Most setters write straight into
 * the settings object; some also call `owner.Changed` or re-show a section so the page is rebuilt.
 * Because pages are rebuilt through `Show`, the editor actions check the current section and the
 * agent probe checks a generation number before they touch controls.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Priritro.App.Editor;
using Priritro.App.UI.Sheets;
using Priritro.Core.Editor;
using Priritro.Core.Localization;
using Priritro.Core.Relay;
using Priritro.Core.Settings;
using Priritro.Core.Sync;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

/// <summary>The preferences window: a tab rail and one page at a time.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Applies one setting by key. Numbers are parsed invariantly, and a flag is true only for
    /// exactly "1": ("size", "13.5") sets `FontSize` to 13.5, while ("reconnect", "true") sets
    /// `AutoReconnect` to false. The credits, expand and scroll keys act on the view and return
    /// before the normalise-and-redraw step. Unknown keys throw `ArgumentException`, and bad
    /// numbers throw from `Parse`.
    /// </summary>
    public void DebugSet(string key, string value)
    {
        // The invariant culture keeps "13.5" a decimal under a locale whose decimal separator is a
        // comma.
        var number = CultureInfo.InvariantCulture;
        switch (key)
        {
            // Stores the Id of the theme that `Find` returns, not the raw text that was passed in.
            case "theme": _settings.Theme = TerminalThemes.Find(value).Id; break;
            case "font": _settings.FontName = value; break;
            case "size": _settings.FontSize = double.Parse(value, number); break;
            case "reconnect": _settings.AutoReconnect = value == "1"; break;
            case "attempts": _settings.AutoReconnectAttempts = int.Parse(value, number); break;
            case "sftp": _settings.AutoOpenSftp = value == "1"; break;
            // The "confirm" and "confirm-close" keys both write `ConfirmOnCloseTab`.
            case "confirm": _settings.ConfirmOnCloseTab = value == "1"; break;
            case "user": _settings.DefaultUsername = value; break;
            // One key both switches the lock mode to idle minutes and sets the delay.
            case "idle":
                _settings.VaultLockMode = VaultLockMode.IdleMinutes;
                _settings.VaultIdleLockMinutes = int.Parse(value, number);
                break;
            case "lock": _settings.VaultLockModeValue = value; break;
            case "agent": _settings.AgentSocket = value; break;
            case "pipe": _settings.CustomAgentSocketPath = value; break;
            case "forward": _settings.DefaultAgentForwarding = value == "1"; break;
            case "autocomplete": _settings.AutocompleteEnabled = value == "1"; break;
            case "remember": _settings.RememberCommands = value == "1"; break;
            case "keywords": _settings.HighlightKeywords = value == "1"; break;
            case "send-ctrl-cv": _settings.SendCtrlCVToServer = value == "1"; break;
            case "copy-on-select": _settings.CopyOnSelect = value == "1"; break;
            case "right-click": _settings.TerminalRightClick = value; break;
            case "middle-click": _settings.MiddleClickPaste = value == "1"; break;
            case "confirm-paste": _settings.ConfirmMultilinePaste = value == "1"; break;
            // Appearance and sidebar background are stored and also applied live, the same way
            // `GeneralPageActions` does it.
            case "appearance": _settings.Appearance = value; AppTheme.Set(AppTheme.FromSetting(value)); break;
            case "sidebar-bg": _settings.SidebarBackground = value; SidebarBackground.Set(value); break;
            case "restore": _settings.RestoreTabs = value == "1"; break;
            case "confirm-close": _settings.ConfirmOnCloseTab = value == "1"; break;
            case "updates": _settings.AutoCheckUpdates = value == "1"; break;
            // The news flag is stored and also pushed to the shared news service.
            case "news": _settings.ReceiveNews = value == "1"; NewsService.Shared.SetEnabled(value == "1"); break;
            case "follow": _settings.FollowShellDirectory = value == "1"; break;
            case "monitoring": _settings.MonitoringByDefault = value == "1"; break;
            case "x11-launch": _settings.LaunchXServerForX11 = value == "1"; break;
            case "editor-theme": _settings.Editor.Theme = value; break;
            // The credits page name is matched case-insensitively; a name that matches no member
            // throws `ArgumentException`.
            case "credits": ShowCredits(Enum.Parse<CreditsPage>(value, true)); return;
            case "expand": DebugExpand(value); return;
            case "scroll":
                // If the page body is itself a `ScrollViewer` it scrolls directly; otherwise the
                // first one found below `Body` scrolls. When there is none, nothing happens.
                if (Body.Content is ScrollViewer page) { page.ScrollToVerticalOffset(double.Parse(value, number)); return; }
                var scroller = FindScroller(Body); if (scroller != null) scroller.ScrollToVerticalOffset(double.Parse(value, number)); return;
            default: throw new ArgumentException("réglage inconnu : " + key);
        }
        // After any stored change the settings are normalised, the current section is re-shown so
        // its controls reflect the new values, and the change is reported.
        _settings.Normalized(); Show(Current); Changed();
    }

    /// <summary>
    /// Lists every element under `Body` whose `ToolTip` is a string, as "label =&gt; hint". The
    /// label is the joined `TextBlock` texts of a `DockPanel` row, the string content of a
    /// `ContentControl`, or else the type name. Disabled elements get " [grisé]", and newlines in
    /// the hint become " / ". A row with the texts "Font" and "13" and the tooltip "a\nb" gives
    /// "Font 13 =&gt; a / b".
    /// </summary>
    public IEnumerable<string> DebugRows()
    {
        var found = new List<string>();
        void Walk(object? node)
        {
            if (node is FrameworkElement element && element.ToolTip is string hint)
                found.Add((element is DockPanel row ? string.Join(" ", row.Children.OfType<TextBlock>().Select(t => t.Text)) : element is ContentControl c && c.Content is string s ? s : element.GetType().Name)
                          + (element.IsEnabled ? "" : " [grisé]") + " => " + hint.Replace("\n", " / "));
            // The walk descends even after a match, so nested tooltips are listed too. It uses the
            // logical tree only, so elements that exist only through templates are not visited.
            if (node is DependencyObject parent) foreach (var child in LogicalTreeHelper.GetChildren(parent)) Walk(child);
        }
        Walk(Body);
        return found;
    }

    /// <summary>
    /// Depth-first search of the logical tree that returns the first `ScrollViewer` it meets,
    /// without looking inside it. The starting node itself is never tested, which is why `DebugSet`
    /// checks `Body.Content` first.
    /// </summary>
    static ScrollViewer? FindScroller(DependencyObject node)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is ScrollViewer scroller) return scroller;
            if (child is DependencyObject obj && FindScroller(obj) is { } found) return found;
        }
        return null;
    }

    /// <summary>A group of rows separated by hairlines.</summary>
    sealed class Card
    {
        public Card(StackPanel rows) { Rows = rows; }
        /// <summary>
        /// `Add` decides on the hairline from this panel's child count, so anything else placed in
        /// `Rows` also counts as a row.
        /// </summary>
        public StackPanel Rows { get; }

        /// <summary>Adds a row, with a hairline above it unless it is the first.</summary>
        public FrameworkElement Add(FrameworkElement content)
        {
            // Each row is a `DockPanel`, so the hairline can dock at the top while the content,
            // added last, fills the rest.
            var panel = new DockPanel();
            // Only rows after the first get a hairline, so lines appear between rows and never
            // above the first one.
            if (Rows.Children.Count > 0)
            {
                var line = new Border { Height = 1, Background = AppTheme.Brush("Settings.GroupLine"),
                                        Margin = new Thickness(RowPadding, 0, RowPadding, 0) };
                DockPanel.SetDock(line, Dock.Top);
                panel.Children.Add(line);
            }
            // The padding is 11 at the top and 9 at the bottom, and `MinHeight` keeps short rows
            // at a common height.
            panel.Children.Add(new Border { Child = content, Padding = new Thickness(RowPadding, 11, RowPadding, 9),
                                             MinHeight = RowMinHeight });
            Rows.Children.Add(panel);
            // Returns the wrapper rather than the content, so a caller that hides the returned
            // element hides the row's hairline with it.
            return panel;
        }
    }

    /// <summary>Marks the grid that holds a form field.</summary>
    sealed class FieldTag { }

    /// <summary>A centred body line.</summary>
    internal static TextBlock CenteredText(string text, double? size = null, FontWeight? weight = null, bool secondary = false)
    {
        // Defaults are body size and normal weight; `secondary` switches to the secondary text
        // brush. The 4-unit bottom margin spaces stacked lines.
        return new TextBlock { Text = text, FontSize = size ?? Typo.Body, FontWeight = weight ?? FontWeights.Normal,
                               HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
                               Foreground = AppTheme.Brush(secondary ? "SecondaryTextBrush" : "TextBrush"),
                               Margin = new Thickness(0, 0, 0, 4) };
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB value: 0x336699 gives R 0x33, G 0x66, B 0x99. Each byte cast keeps only
    /// the low eight bits after its shift, and bits above the 24th are ignored.
    /// </summary>
    internal static SolidColorBrush RgbBrush(uint c) => new(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));

    /// <summary>A text box with its placeholder laid over it - a TextBox has no prompt of its own.</summary>
    Grid WithPlaceholder(TextBox box, string text)
    {
        // The hint sits right-aligned in the same cell as the box. It is not hit-testable, so
        // clicks fall through to the box beneath.
        var hint = new TextBlock { Text = text, Foreground = AppTheme.Brush("Mac.SheetTertiary"), IsHitTestVisible = false,
                                   TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Right,
                                   VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 0) };
        // The hint shows only while the box is empty; whitespace counts as text and hides it.
        void Refresh() => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Refresh();
        // The first call covers a box that already holds text before this method is called.
        Refresh();
        // `FieldTag` marks this grid as a form field, and `MinWidth` stops the field from
        // collapsing. The hint is added after the box so it draws above it.
        var grid = new Grid { Tag = new FieldTag(), MinWidth = 120 };
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return grid;
    }

    /// <summary>Hands an address to the system browser. Only https: is a page to read; anything else is
    /// refused rather than passed on.</summary>
    static void OpenUrl(string url)
    {
        if (!url.StartsWith("https://", StringComparison.Ordinal)) return;
        // `UseShellExecute` lets the shell open the address with its default handler. The returned
        // process, which may be null, is disposed at once, and a missing handler surfaces as
        // `Win32Exception` and is swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { /* no browser configured - nothing to do */ }
    }

    /// <summary>A stepper: − value +. Applies through <paramref name="set"/> immediately; the minus and
    /// plus buttons stop at their limits and grey out there. Up and Down also move it.</summary>
    sealed class NumberStepper(SettingsWindow owner, Action<double> set, Func<double> get, double min, double max, TextBlock text, Func<string> label)
    {
        /// <summary>
        /// The builder assigns the buttons after construction. They stay null until then, and
        /// `Move` and `KeyDown` dereference them, so both must be set before first use.
        /// </summary>
        public RepeatButton Minus = null!, Plus = null!;
        /// <summary>
        /// Clamps the current value plus `delta` into [min, max]: with min 1 and max 10, `Move(+1)`
        /// at 10 stores 10 and disables plus. The enabled states re-read `get()`, so they reflect
        /// whatever the setter actually stored.
        /// </summary>
        public void Move(int delta)
        {
            set(Math.Clamp(get() + delta, min, max));
            text.Text = label();
            Minus.IsEnabled = get() > min;
            Plus.IsEnabled = get() < max;
            owner.Changed();
        }
        /// <summary>
        /// Up and Down act only while the matching button is enabled, and mark the key handled only
        /// then; at a limit the key passes on.
        /// </summary>
        public void KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up && Plus.IsEnabled) { Move(+1); e.Handled = true; }
            else if (e.Key == Key.Down && Minus.IsEnabled) { Move(-1); e.Handled = true; }
        }
    }

    sealed class EditorPageActions(SettingsWindow owner, FileOpenPolicy open, EditorOptions editor)
    {
        /// <summary>
        /// The rebuild is queued on the dispatcher, so it runs after the current event handler has
        /// finished instead of inside it.
        /// </summary>
        void Refresh() { owner.Dispatcher.BeginInvoke(Rebuild); }
        void Rebuild()
        {
            // A queued rebuild is skipped once another section is showing, so it never pulls the
            // window back to the editor page.
            if (owner.Current == Section.Editor) owner.Show(Section.Editor);
        }
        /// <summary>
        /// "builtIn" and "system" pick fixed rules, and any other value opens the program chooser.
        /// Cancelling the chooser leaves the policy as it was, but the page is still rebuilt from
        /// the stored policy.
        /// </summary>
        public void OpenWith(string v)
        {
            switch (v)
            {
                case "builtIn": FileOpenRules.Choose(open, FileOpenRules.BuiltIn); break;
                case "system":  FileOpenRules.Choose(open, FileOpenRules.SystemDefault); break;
                default:
                    if (EditorSheets.ChooseProgram(owner) is { } picked) FileOpenRules.Choose(open, FileOpenRules.App(picked));
                    break;
            }
            Refresh();
        }
        public void ChooseProgram(object sender, RoutedEventArgs e)
        {
            var picked = EditorSheets.ChooseProgram(owner);
            if (picked == null) return;
            FileOpenRules.Choose(open, FileOpenRules.App(picked));
            owner.Changed();
            Refresh();
        }
        public void ChangeTheme(string v) { editor.Theme = v; Refresh(); }
        public void ChangeFont(string v) { editor.FontName = v; Refresh(); }
        /// <summary>
        /// The size is truncated for the label, so 12.9 reads as 12; `%lld` is the placeholder that
        /// `L.F` fills.
        /// </summary>
        public string FontLabel() => L.F("Taille : %lld pt", (int)editor.FontSize);
        public double FontValue() => editor.FontSize;
        public void SetFont(double v) { editor.FontSize = v; Refresh(); }
        /// <summary>
        /// These setters store without rebuilding the page; only theme, font, size and syntax
        /// highlighting trigger `Refresh`.
        /// </summary>
        public void SetLineNumbers(bool v) { editor.LineNumbers = v; }
        public void SetHighlightLine(bool v) { editor.HighlightCurrentLine = v; }
        public void SetHighlight(bool v) { editor.SyntaxHighlighting = v; Refresh(); }
        /// <summary>
        /// Parsed invariantly; a value that is not a whole number throws.
        /// </summary>
        public void SetTabWidth(string v) { editor.TabWidth = int.Parse(v, CultureInfo.InvariantCulture); }
        public void SetSpaces(bool v) { editor.InsertSpaces = v; }
        public void SetAutoIndent(bool v) { editor.AutoIndent = v; }
        public void SetWordWrap(bool v) { editor.WordWrap = v; }
        public void SetTrim(bool v) { editor.TrimTrailingWhitespaceOnSave = v; }
        public void SetEnsureNewline(bool v) { editor.EnsureFinalNewlineOnSave = v; }
    }

    /// <summary>The live sample, a run per token coloured from the editor theme's palette.</summary>
    sealed class EditorPreview
    {
        readonly EditorOptions options;
        readonly TextBlock text;
        readonly string sample;
        /// <summary>
        /// `kinds` parallels `sample`, with one entry per character, and null means plain
        /// foreground. It must be at least as long as `sample`.
        /// </summary>
        readonly TokenKind?[] kinds;
        readonly Border border;
        readonly Border stroke;
        public EditorPreview(EditorOptions options, TextBlock text, string sample, TokenKind?[] kinds, Border border, Border stroke)
        {
            (this.options, this.text, this.sample, this.kinds, this.border, this.stroke) = (options, text, sample, kinds, border, stroke);
        }
        public void Refresh()
        {
            // The palette depends on both the editor theme and whether the app is in dark mode.
            var palette = EditorThemes.Palette(options.Theme, AppTheme.IsDark);
            // Clearing first lets `Refresh` run again without stacking duplicate runs.
            text.Inlines.Clear();
            text.Foreground = RgbBrush(palette.Foreground);
            // Merges consecutive characters of the same kind into one `Run`. For "ab cd" with
            // kinds [K, K, null, K, K] it yields three runs: "ab" and "cd" coloured K, and " " in
            // the foreground colour.
            for (int i = 0, j; i < sample.Length; i = j)
            {
                for (j = i + 1; j < sample.Length && kinds[j] == kinds[i]; j++) { }
                text.Inlines.Add(new Run(sample.Substring(i, j - i)) { Foreground = RgbBrush(kinds[i] is { } kind ? palette.Color(kind) : palette.Foreground) });
            }
            border.Background = RgbBrush(palette.Background);
            // The outline comes from the app theme, not from the editor palette.
            stroke.BorderBrush = AppTheme.Brush("Mac.PreviewStroke");
        }
    }

    /// <summary>The sync page's actions.</summary>
    sealed class SyncPageActions
    {
        /// <summary>
        /// `sync` and `owner` are internal so the per-row action holders can reach them through the
        /// page.
        /// </summary>
        internal readonly SyncController sync;
        internal readonly SettingsWindow owner;
        readonly WrapPanel keyButtons;
        public SyncPageActions(SyncController sync, SettingsWindow owner, WrapPanel keyButtons)
        {
            (this.sync, this.owner, this.keyButtons) = (sync, owner, keyButtons);
        }
        public void Now(object s, RoutedEventArgs e) { sync.SyncNow(); }
        public void ReviewChanges(object s, RoutedEventArgs e) { owner.OpenSyncSheet(new SyncApprovalSheet(owner, sync)); }
        public void ConfirmDeletions(object s, RoutedEventArgs e) { sync.ConfirmPendingDeletions(); }
        /// <summary>
        /// `StartNew`, `ImportKey` and `EnterKey` all open the same enter-key sheet.
        /// </summary>
        public void StartNew(object s, RoutedEventArgs e) { owner.OpenSyncSheet(new SyncEnterKeySheet(owner, sync)); }
        public void ImportKey(object s, RoutedEventArgs e) { owner.OpenSyncSheet(new SyncEnterKeySheet(owner, sync)); }
        public void Republish(object s, RoutedEventArgs e) { sync.RepublishHere(); }
        /// <summary>
        /// Each category setter copies the current categories with one flag changed and hands the
        /// whole set back to `SetCategories`.
        /// </summary>
        public void SetSessions(bool v) { sync.SetCategories(sync.Categories with { Sessions = v }); }
        public void SetCredentials(bool v) { sync.SetCategories(sync.Categories with { Credentials = v }); }
        public void SetPasswords(bool v) { sync.SetCategories(sync.Categories with { Passwords = v }); }
        public void SetMacros(bool v) { sync.SetCategories(sync.Categories with { Macros = v }); }
        public void SetTunnels(bool v) { sync.SetCategories(sync.Categories with { Tunnels = v }); }
        public void SetHostKeys(bool v) { sync.SetCategories(sync.Categories with { HostKeys = v }); }
        public void SetSettings(bool v) { sync.SetCategories(sync.Categories with { Settings = v }); }
        public void AddKeyButton(Button button)
        {
            // The right margin of 8 spaces out the buttons placed in the wrap panel.
            button.Margin = new Thickness(0, 0, 8, 0);
            keyButtons.Children.Add(button);
        }
        public void ChangeKey(object s, RoutedEventArgs e) { owner.OpenSyncSheet(new SyncChangeKeySheet(owner, sync)); }
        public void EnterKey(object s, RoutedEventArgs e) { owner.OpenSyncSheet(new SyncEnterKeySheet(owner, sync)); }
        public void Reveal(object s, RoutedEventArgs e) { owner.RevealSyncKey(sync); }
        public void Stop(object s, RoutedEventArgs e) { owner.StopSync(sync); }
    }

    sealed class RelayActionButton(RelayAction action, SyncPageActions page)
    {
        public void Begin(object s, RoutedEventArgs e)
        {
            // `Choose` opens `OpenPlus` on the owning window only when that window is a
            // `MainWindow`; otherwise nothing happens. Every other action opens the enter-key
            // sheet.
            if (action == RelayAction.Choose) { (page.owner.Owner as MainWindow)?.OpenPlus(); return; }
            page.owner.OpenSyncSheet(new SyncEnterKeySheet(page.owner, page.sync));
        }
    }

    sealed class SyncDeviceActions(SyncDeviceSummary device, SyncPageActions page)
    {
        /// <summary>
        /// Binds one device summary to its row's remove button.
        /// </summary>
        public void Remove(object s, RoutedEventArgs e) { page.owner.RemoveSyncDevice(page.sync, device); }
    }

    sealed class HostKeyActions(SyncKnownHosts.Entry entry, SyncPageActions page)
    {
        /// <summary>
        /// One instance per host key entry, so accept and dismiss act on that entry only.
        /// </summary>
        public void Accept(object s, RoutedEventArgs e) { page.sync.AcceptSshHostKey(entry); }
        public void Dismiss(object s, RoutedEventArgs e) { page.sync.DismissSshHostKey(entry); }
    }

    /// <summary>The SSH agent page: the agent choice, forwarding, and a probe of what the agent reports.</summary>
    sealed class AgentPage
    {
        /// <summary>
        /// Internal so `AgentPipeField` can reach the window's settings and report changes.
        /// </summary>
        internal readonly SettingsWindow _owner;
        readonly Button _test;
        readonly bool _isCustom;
        /// <summary>
        /// The window's generation when this page was built; `Probe` compares it after its await.
        /// </summary>
        readonly int _generation;
        readonly TextBlock _summary, _agentValue, _pipeValue;
        readonly FrameworkElement _agentLine, _pipeLine;
        readonly TextBox _fingerprints;
        readonly TextBlock _explanation;
        readonly StackPanel _details;
        readonly FrameworkElement _detailsLine;
        public AgentPage(SettingsWindow owner, Button test, bool isCustom, int generation, TextBlock summary, TextBlock agentValue, TextBlock pipeValue,
                         FrameworkElement agentLine, FrameworkElement pipeLine, TextBox fingerprints, TextBlock explanation, StackPanel details, FrameworkElement detailsLine)
        {
            (_owner, _test, _isCustom, _generation) = (owner, test, isCustom, generation);
            (_summary, _agentValue, _pipeValue, _agentLine, _pipeLine) = (summary, agentValue, pipeValue, agentLine, pipeLine);
            (_fingerprints, _explanation, _details, _detailsLine) = (fingerprints, explanation, details, detailsLine);
        }
        /// <summary>
        /// Re-shows the SSH section so rows that depend on the agent choice are rebuilt.
        /// </summary>
        public void SetAgentSocket(string v) { _owner._settings.AgentSocket = v; _owner.Show(Section.Ssh); }
        public void SetForwarding(bool v) { _owner._settings.DefaultAgentForwarding = v; }
        /// <summary>
        /// Disables the test button and runs the probe on a pool thread, then fills the page from
        /// the report. If the window's generation changed meanwhile, the result is dropped without
        /// touching any of these controls.
        /// </summary>
        public async void Probe()
        {
            _test.IsEnabled = false;
            // A pipe path is passed only for the custom choice; null lets the probe pick the pipe
            // itself.
            var explicitPipe = _isCustom ? _owner._settings.AgentPipePath : null;
            var report = await Task.Run(() => AgentProbe.Probe(explicitPipe));
            if (_generation != _owner._generation) return;
            _test.IsEnabled = true;
            _summary.Text = report.Summary;
            // With no agent name only the origin shows; otherwise it reads "Name - Origin".
            _agentValue.Text = report.Name.Length == 0 ? report.Origin : report.Name + " - " + report.Origin;
            _pipeValue.Text = report.Pipe;
            // The agent line is shown only when no explicit pipe was given; the pipe line always
            // shows.
            _agentLine.Visibility = explicitPipe == null ? Visibility.Visible : Visibility.Collapsed;
            _pipeLine.Visibility = Visibility.Visible;
            _fingerprints.Text = string.Join("\n", report.Fingerprints);
            // Fingerprints are listed one per line, and the box hides when there are none.
            _fingerprints.Visibility = report.Fingerprints.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            (_explanation.Text, _explanation.Foreground) = report.State switch
            {
                AgentProbe.State.NotRunning => (L.T("Démarrez le service « OpenSSH Authentication Agent » (Services de Windows), ou l'agent de Bitwarden ou 1Password."), AppTheme.Brush("WarningBrush")),
                AgentProbe.State.Unreachable => (L.F("Agent SSH injoignable : %@", report.Error), AppTheme.Brush("DangerBrush")),
                _ => ("", AppTheme.Brush("SecondaryTextBrush"))
            };
            // Only the not-running and unreachable states produce text; any other state leaves the
            // explanation hidden.
            _explanation.Visibility = _explanation.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The 8-unit top gap appears only when the fingerprint box sits above the explanation.
            _explanation.Margin = new Thickness(0, _fingerprints.Visibility == Visibility.Visible ? 8 : 0, 0, 0);
            _details.Visibility = Visibility.Visible;
            // The hairline above the details shows only when at least one detail is visible.
            _detailsLine.Visibility = _fingerprints.Visibility == Visibility.Visible || _explanation.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        }
        public void Test(object s, RoutedEventArgs e) { Probe(); }
    }

    /// <summary>The custom agent pipe box, with a warning while it does not name a local pipe.</summary>
    sealed class AgentPipeField(AgentPage page, TextBox path, TextBlock warning)
    {
        public void Validate()
        {
            // An empty or all-whitespace path counts as valid. Any other text must pass
            // `IsValidAgentPipe`, which receives the untrimmed text.
            var valid = path.Text.Trim().Length == 0 || AppSettings.IsValidAgentPipe(path.Text);
            warning.Text = valid ? "" : L.T("Le canal doit être un canal nommé local : \\\\.\\pipe\\nom.");
            warning.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        }
        public void PathChanged(object s, TextChangedEventArgs e)
        {
            // Stores the trimmed path on every keystroke, then updates the warning and reports the
            // change.
            page._owner._settings.CustomAgentSocketPath = path.Text.Trim();
            Validate();
            page._owner.Changed();
        }
    }

    /// <summary>The general page's actions.</summary>
    sealed partial class GeneralPageActions
    {
        readonly SettingsWindow owner;
        readonly TextBox user;
        readonly FrameworkElement attemptsLine;
        readonly CultureInfo inv;
        readonly WrapPanel helpButtons;
        public GeneralPageActions(SettingsWindow owner, TextBox user, FrameworkElement attemptsLine, CultureInfo inv, WrapPanel helpButtons)
        {
            (this.owner, this.user, this.attemptsLine, this.inv, this.helpButtons) = (owner, user, attemptsLine, inv, helpButtons);
        }
        /// <summary>
        /// Appearance and sidebar background are applied live as well as stored.
        /// </summary>
        public void ChangeAppearance(string v) { owner._settings.Appearance = v; AppTheme.Set(AppTheme.FromSetting(v)); }
        public void ChangeSidebarBackground(string v) { owner._settings.SidebarBackground = v; SidebarBackground.Set(v); }
        public void SetAutoUpdate(bool v) { owner._settings.AutoCheckUpdates = v; }
        public void SetReceiveNews(bool v) { owner._settings.ReceiveNews = v; NewsService.Shared.SetEnabled(v); }
        public void SetRestore(bool v) { owner._settings.RestoreTabs = v; }
        public void SetHighlight(bool v) { owner._settings.HighlightKeywords = v; }
        /// <summary>
        /// Stores the trimmed name on every keystroke and reports the change.
        /// </summary>
        public void DefaultUserChanged(object s, TextChangedEventArgs e) { owner._settings.DefaultUsername = user.Text.Trim(); owner.Changed(); }
        /// <summary>
        /// The attempts row is shown or hidden only when it exists, since `attemptsLine` may be
        /// null.
        /// </summary>
        public void SetAutoReconnect(bool v) { owner._settings.AutoReconnect = v; if (attemptsLine != null) attemptsLine.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
        public string ReconnectAttemptsLabel() => L.F("Essais avant d'abandonner : %lld", owner._settings.AutoReconnectAttempts);
        public double ReconnectAttempts() => owner._settings.AutoReconnectAttempts;
        /// <summary>
        /// The cast truncates, so 3.7 is stored as 3.
        /// </summary>
        public void ChangeReconnectAttempts(double v) { owner._settings.AutoReconnectAttempts = (int)v; }
        public void SetLaunchX11(bool v) { owner._settings.LaunchXServerForX11 = v; }
        public void SetAutoOpenSftp(bool v) { owner._settings.AutoOpenSftp = v; }
        public void SetFollowShell(bool v) { owner._settings.FollowShellDirectory = v; }
        public void SetMonitoring(bool v) { owner._settings.MonitoringByDefault = v; }
        public void SetConfirmClose(bool v) { owner._settings.ConfirmOnCloseTab = v; }
    }
}
