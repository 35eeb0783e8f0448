/*
 * Shows an invitation to the selected team folder as both a code and a link, with a countdown that
 * ticks every second, and a status line that turns into the arrival text once someone joins with
 * it. The constructor reuses the controller's current invitation for the folder and creates one
 * only when there is none. `Create`, also wired to the "Nouveau code" button, replaces the
 * invitation and forgets any recorded arrival. `Render` derives every visibility, opacity, enabled
 * state and status text from `_invitation`, `_arrival` and the controller's clock. It is called
 * after `Create`, on each `Tick` and from `OnJoined`. The timer and the `MemberJoined`
 * subscription start on `Loaded` and are stopped by `Stop` on `Closed` or `Unloaded`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Priritro.Core.Localization;
using Priritro.Core.Team;

namespace Priritro.App.UI.Sheets;

// Inviter, c'est un lien ET un code : les deux désignent la même invitation, on choisit l'un ou
// l'autre par commodité.
internal sealed class TeamAddMemberSheet : SheetContent
{
    private readonly TeamController _team;
    private readonly TeamSelection _selection;
    private readonly string _folder;
    private readonly TextBox _codeBox;
    private readonly TextBox _linkBox;
    private readonly Border _codeFrame;
    private readonly TextBlock _status;
    private readonly Button _copyLink;
    private readonly Button _copyCode;
    private readonly Button _newCode;
    private readonly Button _done;
    private readonly TextBlock _error = TeamSheetKit.Error();
    /// <summary>
    /// This is null when no invitation exists or when the last creation failed; `Render` then hides
    /// the code, link, copy buttons and status.
    /// </summary>
    private TeamInvitation? _invitation;
    /// <summary>
    /// This is only set for an arrival whose invitation id matches `_invitation`, either by
    /// `OnJoined` or by polling in `Tick`, and `Create` clears it.
    /// </summary>
    private TeamArrival? _arrival;

    // Une seconde suffit largement pour un compte à rebours.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public TeamAddMemberSheet(Window? owner, TeamController team, TeamSelection selection)
    {
        Owner = owner;
        _team = team;
        _selection = selection;
        SheetSize = new Size(460, double.NaN);
        // When the controller returns no folder for the selection, the caption shows an empty
        // name.
        _folder = team.Folder(selection)?.Meta.Name ?? "";
        Title = L.T("Ajouter un membre");

        var root = TeamSheetKit.Root();
        root.Children.Add(TeamSheetKit.TitleRow(Title, InfoBubble.Team()));
        var caption = TeamSheetKit.Caption(L.F("Envoyez ce lien ou ce code à la personne. Elle rejoint « %@ » dès qu'elle l'a saisi dans Priritro, si votre app reste ouverte.", _folder));
        caption.FontSize = Typo.Body;
        root.Children.Add(caption);
        _codeBox = Selectable("InviteCode", Typo.LargeTitle, FontWeights.Bold, "Mac.SheetLabel");
        _codeFrame = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 14, 0, 0), Child = _codeBox
        };
        _codeFrame.SetResourceReference(Border.BackgroundProperty, "Mac.SheetStripe");
        root.Children.Add(_codeFrame);
        _linkBox = Selectable("InviteLink", Typo.Callout, FontWeights.Normal, "Mac.SheetSecondary");
        _linkBox.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(_linkBox);
        _status = new TextBlock
        {
            FontSize = Typo.Callout, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0), Name = "InviteStatus"
        };
        root.Children.Add(_status);
        root.Children.Add(_error);

        _copyLink = SheetParts.Button(L.T("Copier le lien"), name: "InviteCopyLink");
        // With no invitation the text passed is null, and `Copy` then does nothing.
        _copyLink.Click += (_, _) => Copy(_copyLink, _invitation?.Link);
        _copyCode = SheetParts.Button(L.T("Copier le code"), name: "InviteCopyCode");
        _copyCode.Click += (_, _) => Copy(_copyCode, _invitation?.Display);
        var copies = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        };
        _copyLink.Margin = new Thickness(0, 0, 8, 0);
        copies.Children.Add(_copyLink);
        copies.Children.Add(_copyCode);
        root.Children.Add(copies);

        _newCode = SheetParts.Button(L.T("Nouveau code"), name: "InviteNew");
        _newCode.Click += (_, _) => Create();
        _done = SheetParts.Button(L.T("Terminé"), primary: true, name: "InviteDone");
        _done.Click += (_, _) => Close(true);
        root.Children.Add(TeamSheetKit.Buttons(_newCode, _done));
        Content = root;
        DefaultButton = _done;
        CancelButton = _done;
        InitialFocus = _done;

        // Reopening the sheet shows the folder's existing invitation; a new one is created only
        // when there is none.
        _invitation = team.CurrentInvitation(selection.Folder);
        if (_invitation is null)
        {
            Create();
        }
        else
        {
            Render();
        }
        // The timer and the event are hooked on `Loaded`, pairing with `Stop` on `Unloaded`.
        Loaded += (_, _) =>
        {
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
            _team.MemberJoined += OnJoined;
        };
        Closed += (_, _) => Stop();
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Both `Closed` and `Unloaded` call this method, so it can run twice for one sheet.
    /// </summary>
    private void Stop()
    {
        _timer.Stop();
        _team.MemberJoined -= OnJoined;
    }

    /// <summary>Un texte que l'on peut sélectionner : comme un <c>NSTextField</c> non éditable.</summary>
    private static TextBox Selectable(string name, double size, FontWeight weight, string brushKey)
    {
        // A read-only `TextBox` lets the user select and copy the code or link. Its template is
        // cut down to a `ScrollViewer` named `PART_ContentHost`, the part where a WPF `TextBox`
        // puts its text.
        var box = new TextBox
        {
            Name = name, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            FontSize = size, FontWeight = weight, TextAlignment = TextAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(0),
            // Sans modèle, le TextBox garde son encadré et ses marges : il y en a en WPF, pas en AppKit.
            Template = new ControlTemplate(typeof(TextBox)) { VisualTree = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" } }
        };
        // Both boxes use the monospaced font resource; only the size, weight and brush differ.
        box.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
        box.SetResourceReference(Control.ForegroundProperty, brushKey);
        return box;
    }

    private void Copy(Button button, string? text)
    {
        // A null text leaves the clipboard and the button label untouched.
        if (text is null) return;
        Terminal.TerminalClipboardAccess.SetText(text);
        // The label stays "Copié" until `ResetCopyLabels` runs, and only `Create` calls that.
        button.Content = L.T("Copié");
    }

    /// <summary>
    /// If creation fails, the invitation is set to null and the translated error is shown, so
    /// `Render` collapses everything tied to the code. The exception filter lets a cancellation
    /// escape instead of showing it as an error.
    /// </summary>
    private void Create()
    {
        try
        {
            _invitation = _team.CreateInvitation(_selection);
            // Un code neuf supprime l'arrivée du précédent : on n'attend personne pour un code ôté.
            _arrival = null;
            _error.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _invitation = null;
            TeamSheetKit.Show(_error, TeamBackend.Translate(ex).Message);
        }
        Render();
        ResetCopyLabels();
    }

    private void ResetCopyLabels()
    {
        _copyLink.Content = L.T("Copier le lien");
        _copyCode.Content = L.T("Copier le code");
    }

    /// <summary>L'arrivée peut être signalée hors du fil de l'interface : on y repasse avant d'afficher.</summary>
    private void OnJoined(TeamArrival arrival) => Dispatcher.BeginInvoke(() =>
    {
        // An arrival for any other invitation, for example one that `Create` has since replaced,
        // is ignored.
        if (_invitation is null || arrival.Invitation != _invitation.Id) return;
        _arrival = arrival;
        Render();
    });

    /// <summary>Le compte à rebours, et le refus visible d'un code qui ne vaut plus.</summary>
    private void Tick()
    {
        // L'arrivée a pu survenir après ouverture du panneau : on la rattrape au premier tour.
        if (_invitation is not null && _arrival is null)
        {
            var arrival = _team.ArrivalFor(_invitation.Id);
            if (arrival is not null) _arrival = arrival;
        }
        // `Render` runs on every tick, so the countdown moves forward and an invitation that stops
        // being active switches to the expired status without any other event.
        Render();
    }

    /// <summary>
    /// Rounds up to whole seconds and never goes below zero. For example, 90.2 s gives 91 and
    /// "1:31", 0.3 s gives "0:01", and a negative span gives "0:00".
    /// </summary>
    internal static string Countdown(TimeSpan remaining)
    {
        int seconds = (int)Math.Ceiling(Math.Max(0, remaining.TotalSeconds));
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    private void Render()
    {
        // The time is read once, so `IsActive` and `Remaining` judge the same instant.
        var now = _team.Clock.GetUtcNow();
        bool some = _invitation is not null;
        bool arrived = some && _arrival is not null;
        // An invitation that has already brought someone in counts as inactive even before it
        // expires: it is faded and its copy buttons are disabled.
        bool active = some && !arrived && _invitation!.IsActive(now);
        _codeFrame.Visibility = _linkBox.Visibility = some ? Visibility.Visible : Visibility.Collapsed;
        if (_invitation is not null)
        {
            _codeBox.Text = _invitation.Display;
            _linkBox.Text = _invitation.Link;
        }
        // The code and link drop to 40% opacity whenever the invitation is used or no longer
        // active.
        _codeFrame.Opacity = _linkBox.Opacity = active ? 1.0 : 0.4;
        _copyLink.IsEnabled = _copyCode.IsEnabled = active;
        _copyLink.Visibility = _copyCode.Visibility = some ? Visibility.Visible : Visibility.Collapsed;
        _status.Visibility = some ? Visibility.Visible : Visibility.Collapsed;
        // There are three cases: an arrival gives the arrival text in green, an active invitation
        // gives the countdown, and any other existing invitation is reported as expired in orange.
        // With no invitation the status is hidden and keeps its old text.
        if (arrived)
        {
            _status.Text = _arrival!.Text;
            _status.FontWeight = FontWeights.SemiBold;
            _status.SetResourceReference(TextBlock.ForegroundProperty, "Sys.GreenBrush");
        }
        else if (active)
        {
            _status.Text = L.F("Valable encore %@", Countdown(_invitation!.Remaining(now)));
            _status.FontWeight = FontWeights.Normal;
            _status.SetResourceReference(TextBlock.ForegroundProperty, "Mac.SheetSecondary");
        }
        else if (some)
        {
            _status.Text = L.T("Ce code a expiré.");
            _status.FontWeight = FontWeights.SemiBold;
            _status.SetResourceReference(TextBlock.ForegroundProperty, "Sys.OrangeBrush");
        }
    }
}
