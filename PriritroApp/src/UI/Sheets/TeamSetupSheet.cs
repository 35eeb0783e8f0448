/*
 * Builds the sheet that creates a team or joins one, and the locked panel shown in its place when
 * the team is not allowed. In Join mode, once the request is posted, the sheet follows the
 * matching pending join in the controller through both its Changed event and a one-second timer.
 * It closes when that join leaves the pending list, and reopens the form with an explanation when
 * the join is refused or expires. The main button is enabled only while the input is valid, no
 * call is running and no join is awaited.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Priritro.Core.Localization;
using Priritro.Core.Team;
using Orientation = System.Windows.Controls.Orientation;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;

namespace Priritro.App.UI.Sheets;

/// <summary>What appears instead of the form when the dashboard is not Team.</summary>
internal static class TeamLocked
{
    /// <summary>Explains what will be there, and what the user can do in the meantime.</summary>
    public static StackPanel Build(Window owner, Action? opened = null)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 10) };

        var icon = SheetParts.Symbol("person.2", 38, AppTheme.Brush("AccentBrush"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(icon);

        var title = SheetParts.Text(L.T("Le coffre d'équipe fait partie d'Priritro+"), Typo.Title3, weight: FontWeights.SemiBold);
        title.Margin = new Thickness(0, 14, 0, 0);
        title.TextWrapping = TextWrapping.Wrap;
        title.TextAlignment = TextAlignment.Center;
        panel.Children.Add(title);

        var description = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        description.Children.Add(new TextBlock { Text = L.T("Partagez des sessions et des identifiants avec votre équipe."), FontSize = Typo.Callout, Foreground = SheetParts.Secondary, VerticalAlignment = VerticalAlignment.Center });
        description.Children.Add(new InfoBubble(
            L.T("Comment fonctionne le coffre d'équipe"),
            [("lock.fill", L.T("Tout est chiffré sur votre PC avant de partir : le serveur d'Priritro ne peut rien lire.")),
             ("person.badge.key.fill", L.T("Chaque membre active Priritro+ sur son propre ordinateur : la licence est personnelle."))],
            true)
            { Margin = new Thickness(6, 0, 0, 0) });
        panel.Children.Add(description);

        var discover = SheetParts.Button(L.T("Découvrir Priritro+"), automationId: "TeamDiscoverPlus", accent: true);
        discover.Margin = new Thickness(0, 16, 0, 0);
        discover.HorizontalAlignment = HorizontalAlignment.Center;
        // The callback runs before the upgrade sheet opens; the setup sheet passes one that closes
        // itself, so the two sheets never stack.
        discover.Click += (_, _) =>
        {
            opened?.Invoke();
            PlusSheet.Open(owner);
        };
        panel.Children.Add(discover);
        return panel;
    }
}

/// <summary>Create a team, or join one from the link the admin sent. One sheet, two buttons.</summary>
internal sealed class TeamSetupSheet : SheetContent
{
    private readonly TeamController _team;
    private readonly TeamSetupMode _mode;
    private readonly TextBox _teamName;
    private readonly TextBox _code;
    private readonly TextBox _member;
    private readonly TextBlock _error;
    private readonly Button _go;
    private readonly Button _cancel;
    /// <summary>
    /// Filled and added to the layout only in Join mode; it stays collapsed until a join request
    /// has been posted.
    /// </summary>
    private readonly StackPanel _waiting = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 14, 0, 0) };
    /// <summary>
    /// Polling matters because expiry depends only on the clock, and no Changed event has to fire
    /// for a join to expire.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Non-null only while a posted join is awaited; CanGo treats it as a lock on the main button.
    /// </summary>
    private TeamPendingJoin? _join;
    /// <summary>
    /// True for the whole of a Go call, so a second click or Enter cannot start a parallel request.
    /// </summary>
    private bool _working;

    public TeamSetupSheet(Window owner, TeamController team, TeamSetupMode mode, string? code = null)
    {
        _error = TeamSheetKit.Error();
        Owner = owner;
        _team = team;
        _mode = mode;
        SheetSize = new Size(440, double.NaN);
        Title = mode == TeamSetupMode.Create ? L.T("Créer une équipe") : L.T("Rejoindre une équipe");

        var root = TeamSheetKit.Root();
        root.Children.Add(TeamSheetKit.TitleRow(Title, InfoBubble.Team()));

        Grid teamName, codeField, member;
        (teamName, _teamName) = TeamSheetKit.Field(L.T("Nom de l'équipe"), name: "TeamName");
        (codeField, _code) = TeamSheetKit.Field(L.T("Lien ou code"), name: "TeamCode", mono: true);
        (member, _member) = TeamSheetKit.Field(L.T("Votre prénom"), name: "TeamMemberName");

        _cancel = SheetParts.Button(L.T("Annuler"), automationId: "TeamCancel");
        _cancel.Click += (_, _) => Close(false);
        _go = SheetParts.Button(mode == TeamSetupMode.Create ? L.T("Créer") : L.T("Rejoindre"), automationId: "TeamGo", accent: true);
        _go.Click += async (_, _) => await Go();

        // When the team is not allowed, no field is added and Go stays disabled, whatever the
        // mode; CanGo also checks IsAllowed.
        if (!team.IsAllowed)
        {
            root.Children.Add(TeamLocked.Build(owner, () => Close(false)));
            _go.IsEnabled = false;
        }
        else if (mode == TeamSetupMode.Create)
        {
            root.Children.Add(teamName);
            _teamName.TextChanged += (_, _) => UpdateEnabled();
            InitialFocus = _teamName;
        }
        else
        {
            root.Children.Add(TeamSheetKit.Caption(L.T("Collez le lien ou le code que l'on vous a transmis."), top: 0));
            codeField.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(codeField);

            var names = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            names.ColumnDefinitions.Add(new ColumnDefinition());
            names.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            names.Children.Add(member);
            var memberInfo = new InfoBubble(
                L.T("Que se passe-t-il ensuite ?"),
                [("person.crop.circle", L.T("L'administrateur vous ajoute tout seul, si son app est ouverte : il n'y a rien d'autre à faire.")),
                 ("ticket", L.T("Un code vaut 5 minutes et une seule personne : s'il est inconnu, expiré ou déjà utilisé, demandez-en un nouveau."))],
                false)
            { Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(memberInfo, 1);
            names.Children.Add(memberInfo);
            root.Children.Add(names);

            var waitingText = SheetParts.Text(L.T("Connexion à l'équipe…"), Typo.Body, weight: FontWeights.SemiBold);
            waitingText.Name = "TeamWaiting";
            _waiting.Children.Add(waitingText);
            _waiting.Children.Add(TeamSheetKit.Caption(TeamPresentation.PendingJoinHelp(false, false), top: 4));
            root.Children.Add(_waiting);

            // Both sources of updates end in CheckJoin, which ignores them unless a join is
            // awaited and the sheet is open.
            _timer.Tick += (_, _) => CheckJoin();
            // Stopping on both Closed and Unloaded keeps the timer and the controller's event from
            // holding this sheet after it leaves the screen.
            Closed += (_, _) => StopWaiting();
            Unloaded += (_, _) => StopWaiting();

            _member.Text = team.Identity?.Name ?? "";
            _code.TextChanged += (_, _) => UpdateEnabled();
            _member.TextChanged += (_, _) => UpdateEnabled();
            InitialFocus = _code;
            // Runs after the name is filled in, so Prefill can send focus to the name field only
            // when it is still empty.
            if (code is not null) Prefill(code);
        }

        root.Children.Add(_error);
        root.Children.Add(TeamSheetKit.Buttons([], [_cancel, _go]));
        Content = root;
        DefaultButton = _go;
        CancelButton = _cancel;
        // Sets the button's first state; before this it keeps the default enabled state even with
        // empty fields.
        UpdateEnabled();
    }

    /// <summary>Paste a link dragged onto the window while this sheet is open.</summary>
    internal void Prefill(string code)
    {
        // Codes dropped in Create mode or while locked are ignored, as there is no code field on
        // screen.
        if (_mode != TeamSetupMode.Join || !_team.IsAllowed) return;
        _code.Text = code;
        InitialFocus = _member.Text.Length == 0 ? _member : _code;
    }

    internal bool IsJoin => _mode == TeamSetupMode.Join;

    /// <summary>
    /// For example, a code of "  ab " trims to length 2 and passes, but an empty name, or one that
    /// CleanName rejects, keeps Go disabled.
    /// </summary>
    private bool CanGo() => _team.IsAllowed && _join is null && (_mode == TeamSetupMode.Create
        ? TeamPublicIdentity.CleanName(_teamName.Text) is not null
        : _code.Text.Trim().Length > 0 && TeamPublicIdentity.CleanName(_member.Text) is not null);

    private void UpdateEnabled() => _go.IsEnabled = CanGo() && !_working;

    private async System.Threading.Tasks.Task Go()
    {
        _working = true;
        UpdateEnabled();
        try
        {
            if (_mode == TeamSetupMode.Create)
            {
                // Keep the form open until the folder is really there, so a refusal
                // is shown on this sheet.
                var selection = await _team.CreateTeamAsync(_teamName.Text);
                // Runs only after CreateTeamAsync succeeds, so a thrown refusal skips it and
                // reaches the error line on this sheet.
                Close(true);
                if (Owner is MainWindow host) host.ShowTeamFolder(selection);
            }
            else
            {
                // Returning means the request was posted, not that the team is joined;
                // BeginWaiting follows its answer.
                await _team.JoinTeamAsync(_code.Text, _member.Text);
                BeginWaiting();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Translate turns the exception into a message for the user; cancellation is rethrown
            // instead of being shown.
            TeamSheetKit.Show(_error, TeamBackend.Translate(ex).Message);
        }
        finally
        {
            _working = false;
            // The sheet may already be closed here, as on a successful create or when BeginWaiting
            // closes it.
            if (IsOpen) UpdateEnabled();
        }
    }

    /// <summary>
    /// The request has been posted, but the team only opens once the administrator
    /// has collected it: this is not something the user can wait for elsewhere, so
    /// the sheet stays open and follows it until then.
    /// </summary>
    private void BeginWaiting()
    {
        // The pending join stores the parsed symbols, so the raw text, which may be a whole link,
        // is parsed again before matching.
        var symbols = TeamInviteCode.Parse(_code.Text).Symbols;
        // The most recent matching join is taken, and refused ones are skipped, so an earlier
        // refusal with the same code is not followed.
        _join = _team.PendingJoins.LastOrDefault(j => j.Code == symbols && !j.Refused);
        if (_join is null)
        {
            // Answered before the sheet could even show it.
            Close(true);
            return;
        }
        _error.Visibility = Visibility.Collapsed;
        // Fields are frozen while waiting, so the text can no longer differ from the request being
        // followed.
        _code.IsEnabled = _member.IsEnabled = false;
        _waiting.Visibility = Visibility.Visible;
        _cancel.Content = L.T("Fermer");
        // Subscribed only after _join is set, because CheckJoin returns early while it is null.
        _team.Changed += OnTeamChanged;
        _timer.Start();
        UpdateEnabled();
    }

    /// <summary>May be raised from other threads; the check runs on the UI thread.</summary>
    private void OnTeamChanged() => Dispatcher.BeginInvoke(CheckJoin);

    private void StopWaiting()
    {
        _timer.Stop();
        _team.Changed -= OnTeamChanged;
    }

    private void CheckJoin()
    {
        if (_join is null || !IsOpen) return;
        // Matched by Id rather than by code, so a newer request with the same code does not
        // replace the one being followed.
        var current = _team.PendingJoins.FirstOrDefault(j => j.Id == _join.Id);
        // A join that has left the pending list is taken as answered, and the sheet closes.
        if (current is null)
        {
            Close(true);
            return;
        }
        // An expiry equal to the current time already counts as expired.
        var expired = _team.Clock.GetUtcNow() >= current.Expires;
        if (!current.Refused && !expired) return;

        // On refusal or expiry the waiting state is undone step by step, and clearing _join lets
        // Go be clicked again.
        StopWaiting();
        _join = null;
        _waiting.Visibility = Visibility.Collapsed;
        _code.IsEnabled = _member.IsEnabled = true;
        _cancel.Content = L.T("Annuler");
        TeamSheetKit.Show(_error, TeamPresentation.PendingJoinHelp(current.Refused, expired));
        UpdateEnabled();
    }
}
