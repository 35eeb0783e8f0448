/*
 * Shows a sheet listing the items that `SyncController.PendingApprovals` still holds, with one
 * card per item showing its reasons and two buttons. The buttons pass that item's id to
 * `ApproveAsync` or `DismissAsync`. `Rebuild` throws the whole list away and redraws it, once at
 * construction and again each time the controller raises `Changed`. Those refreshes are sent to
 * the UI thread, and the subscription is dropped on `Unloaded`. The sheet itself has a single
 * Close button that is the default, cancel and initially focused button at once.
 */
using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Sync;

namespace Priritro.App.UI.Sheets;

// Les éléments qu'un autre appareil nous a envoyés et qui ont été désactivés avant d'être écrits
// localement : une macro, un tunnel, une session. Chacun fonctionne déjà ; seules les options qui
// agiraient sur la machine ou sur le serveur attendent l'accord explicite de l'utilisateur.
public sealed class SyncApprovalSheet : SheetContent
{
    private readonly SyncController _sync;
    /// <summary>
    /// `Rebuild` empties and refills this panel. It is the scroller's content, so the list scrolls
    /// once it grows past 320 pixels.
    /// </summary>
    private readonly StackPanel _list = new() { Name = "SyncApprovalList" };

    public SyncApprovalSheet(Window? owner, SyncController sync)
    {
        Owner = owner;
        _sync = sync;
        // The width is fixed at 540, and a NaN height lets the sheet size itself to its content.
        SheetSize = new Size(540, double.NaN);
        Title = L.T("Éléments reçus qui demandent votre accord");

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock
        {
            Text = Title, FontSize = Typo.Body, FontWeight = FontWeights.Bold,
            Foreground = SheetParts.Label, TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(SyncSheetParts.Note(L.T(
            "Un autre de vos appareils a envoyé ces éléments. Ils fonctionnent déjà ici, mais sans les options ci-dessous, qui agiraient sur ce PC ou chez le serveur sans autre question. Ne les réactivez que si c'est bien vous qui les avez réglées.")));
        var scroller = new ScrollViewer
        {
            Content = _list, MaxHeight = 320, Margin = new Thickness(0, 12, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
        };
        // Setting the style through a resource reference makes it follow later changes to that
        // resource.
        scroller.SetResourceReference(StyleProperty, "Sheet.ScrollViewer");
        root.Children.Add(scroller);

        var close = SheetParts.Button(L.T("Fermer"), primary: true, name: "SyncApprovalClose");
        // Enter, Escape and this click all end here with `true`, because the same button is the
        // default and the cancel button.
        close.Click += (_, _) => Close(true);
        root.Children.Add(SyncSheetParts.ButtonRow(close));
        Content = root;
        DefaultButton = close;
        CancelButton = close;
        InitialFocus = close;

        // `Rebuild` runs once before subscribing, so the current state appears at once; from here
        // on only `Changed` redraws the list.
        Rebuild();
        sync.Changed += OnChanged;
        // Unsubscribing on `Unloaded` stops the controller's event from holding on to this sheet
        // after it leaves the screen.
        Unloaded += (_, _) => sync.Changed -= OnChanged;
    }

    // Changed peut arriver depuis un fil de fond : les contrôles ne se touchent que sur le fil de
    // l'interface.
    private void OnChanged() => Dispatcher.BeginInvoke(Rebuild);

    /// <summary>
    /// Any type other than "macro" or "tunnel", including an unknown one, is labelled as a session.
    /// </summary>
    private static string Kind(string type) => type switch
    {
        "macro" => L.T("Macro"),
        "tunnel" => L.T("Tunnel"),
        _ => L.T("Session")
    };

    private void Rebuild()
    {
        // Every card is rebuilt from scratch, so the old ones and their click handlers are dropped
        // first.
        _list.Children.Clear();
        // An empty list shows a centred message instead of cards and stops there.
        if (_sync.PendingApprovals.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = L.T("Plus rien n'attend votre accord."), Foreground = SheetParts.Secondary,
                FontSize = Typo.Body, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 28, 0, 28)
            });
            return;
        }
        foreach (var approval in _sync.PendingApprovals)
        {
            var stack = new StackPanel { Margin = new Thickness(10) };
            stack.Children.Add(new TextBlock
            {
                Text = Kind(approval.Type) + " : " + approval.Title,
                FontWeight = FontWeights.Bold, FontSize = Typo.Callout, Foreground = SheetParts.Label,
                TextWrapping = TextWrapping.Wrap
            });
            // Une raison par ligne : un élément peut en cumuler plusieurs, et chacune dit pourquoi
            // l'accord est demandé.
            foreach (var reason in approval.Reasons)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "⚠ " + reason, FontSize = Typo.Callout,
                    Foreground = AppTheme.Brush("WarningBrush"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
                });
            }

            var reactivate = SheetParts.Button(L.T("Réactiver"), name: "SyncApprove");
            // Each handler captures its own `approval` and sends a one-element array with its id.
            // The card stays on screen until the controller raises `Changed` and `Rebuild` runs.
            reactivate.Click += async (_, _) => await _sync.ApproveAsync([approval.Id]);
            var dismiss = SheetParts.Button(L.T("Laisser désactivé"), name: "SyncDismiss");
            dismiss.Margin = new Thickness(8, 0, 0, 0);
            dismiss.Click += async (_, _) => await _sync.DismissAsync([approval.Id]);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            row.Children.Add(reactivate);
            row.Children.Add(dismiss);
            stack.Children.Add(row);

            var card = new Border { Child = stack, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 10) };
            // The card background comes from a resource reference, so it follows that resource if
            // it changes.
            card.SetResourceReference(Border.BackgroundProperty, "Mac.SheetGroup");
            _list.Children.Add(card);
        }
    }
}
