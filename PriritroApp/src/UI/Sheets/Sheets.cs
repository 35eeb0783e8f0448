using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Priritro.App.UI.Sheets;

/// <summary>
/// Dimensions propres à chaque feuille (pt) — S.6.3.
/// <para/>
/// La hauteur absente (<c>double.NaN</c>) laisse la feuille prendre celle de son
/// contenu. Hauteur-fixe évite que la feuille saute d'une taille à l'autre selon
/// ses états ; les listes prennent alors un espace disponible constant.
/// </summary>
public static class SheetSizes
{
    /// <summary>Largeur large (860×480) : les tunnels SSH.</summary>
    public static readonly Size Tunnels = new(860, 480);

    /// <summary>Largeur moyenne (560, hauteur ajustée au contenu) : l'édition d'un tunnel.</summary>
    public static readonly Size TunnelEditor = new(560, double.NaN);

    /// <summary>Hauteur fixe (560×420) : les identifiants.</summary>
    public static readonly Size Credentials = new(560, 420);

    /// <summary>Largeur intermédiaire (460, ajustée au contenu) : l'édition d'un identifiant.</summary>
    public static readonly Size CredentialEditor = new(460, double.NaN);
    /// <summary>Largeur large (760×700) : l'éditeur de session SSH.</summary>
    public static readonly Size SessionEditor = new(760, 700);

    /// <summary>Largeur large (860×560) : les clés SSH.</summary>
    public static readonly Size SshKeys = new(860, 560);
    /// <summary>Largeur moyenne (620×560) : le Wake-on-LAN.</summary>
    public static readonly Size WakeOnLan = new(620, 560);
    /// <summary>Tableau large des hôtes scannés.</summary>
    public static readonly Size NetworkScanner = new(900, 560);
    /// <summary>Largeur large (1020×700) : la capture de paquets.</summary>
    public static readonly Size PacketCapture = new(1020, 700);
    /// <summary>Largeur moyenne (560×520) : les macros.</summary>
    public static readonly Size MacroEditor = new(560, 520);
    /// <summary>
    /// These two sizes follow the same width × height rule. A NaN height fits the content.
    /// </summary>
    public static readonly Size Welcome = new(560, 680);
    public static readonly Size Vault = new(560, double.NaN);
}

/// <summary>
/// Contenu posé dans une feuille d'<see cref="SheetHost"/> (S.7.2) — les
/// feuilles sont posées par-dessus la fenêtre hôte, jamais des dialogues.
/// <para/>
/// Jouait auparavant le rôle de <c>Window</c> ; les appelants gardent l'accès
/// aux contrôles par <c>x:Name</c>, les classes héritent de <c>SheetContent</c>.
/// </summary>
public class SheetContent : UserControl
{
    /// <summary>
    /// This is non-null exactly while the sheet is shown. `IsOpen`, re-entry in `ShowAsync` and the
    /// no-op in `Close` all depend on it.
    /// </summary>
    private TaskCompletionSource<bool?>? _done;

    /// <summary>Dimensions propres (S.6.3) ; défaut : comportement d'un sheet standard.</summary>
    public Size SheetSize { get; set; } = new Size(560, double.NaN);

    /// <summary>
    /// Clé de ressource du fond de la feuille (S.6.3).
    /// </summary>
    public string BackgroundKey { get; set; } = "Mac.SheetBackground";
    public string Title { get; set; } = "";

    /// <summary>Offset vertical défini par la feuille, en px logiques (S.8.1) ;
    /// NaN garde la position ancrée sur le titre de la fenêtre.</summary>
    public double TopOffset { get; set; } = double.NaN;

    /// <summary>Rayon des quatre coins (S.8.2) ; 0 pour une feuille rectangulaire.</summary>
    public double FrameRadius { get; set; } = SheetHost.CornerRadius;

    public SheetContent()
    {
        Background = Brushes.Transparent;
        SetResourceReference(ForegroundProperty, "Mac.SheetLabel");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        FontSize = Typo.Body;
        // The control itself never takes keyboard focus, so focus lands on its contents, such as
        // `InitialFocus`.
        Focusable = false;
    }

    /// <summary>
    /// Fenêtre parente (S.7.2) — remplace <c>Window.Owner</c> et conserve le
    /// rôle modal des appelants ; jamais affichée comme dialog.
    /// </summary>
    public Window? Owner { get; set; }

    /// <summary>
    /// Ombre portée autour de la vitre (S.8.2).
    /// </summary>
    public bool HasShadow { get; set; }

    public string? RimKey { get; set; }

    /// <summary>
    /// Un clic hors de la feuille la referme en annulant (S.8.1). Réservé aux
    /// feuilles qui se posent en réaction à un geste (clic droit) — celles qui
    /// attendent une réponse explicite (chiffrement, revue des clés) restent ouvertes.
    /// </summary>
    public bool DismissOnOutsideClick { get; set; }

    /// <summary>
    /// Lu par la fenêtre hôte avant d'appliquer ses raccourcis : une feuille ne
    /// gère que les siens (S.7.2).
    /// </summary>
    internal virtual bool OnWindowKey(Key key, ModifierKeys modifiers) => false;

    /// <summary>Bouton porté par Entrée (S.8.5) ; réservé à l'état *valide* de la feuille.</summary>
    public Button? DefaultButton { get; set; }

    /// <summary>Annulation par Échap et par clic hors feuille.</summary>
    public Button? CancelButton { get; set; }

    /// <summary>Donné au contenu à l'ouverture — ex. le champ de mot de passe.</summary>
    public IInputElement? InitialFocus { get; set; }

    /// <summary>Résultat de la feuille.</summary>
    public bool? DialogResult { get; private set; }

    /// <summary>Vrai tant que la feuille est posée.</summary>
    public bool IsOpen => _done is not null;

    public event EventHandler? Closed;

    /// <summary>Pose la feuille (non bloquant, S.7.2). Signatures conservées d'un Window.</summary>
    public void Show() => _ = ShowAsync();

    public Task<bool?> ShowAsync()
    {
        // A second call while the sheet is open returns the pending task and does not present the
        // sheet twice.
        if (_done is not null)
        {
            return _done.Task;
        }
        // Without an owner the main window hosts the sheet. It is stored back so `Close` dismisses
        // from the same host.
        Window host = Owner ?? Application.Current.MainWindow
            ?? throw new InvalidOperationException("Aucune fenêtre pour poser la feuille.");
        Owner = host;
        // Clears the result of an earlier showing, so `ShowDialog` never returns a stale answer.
        DialogResult = null;
        _done = new TaskCompletionSource<bool?>();
        SheetHost.For(host).Present(this);
        return _done.Task;
    }

    /// <summary>
    /// Attente synchrone (S.8.5) — remplace <c>Window.ShowDialog</c> pour les
    /// confirmations qui doivent bloquer l'appelant (saisir-ou-renoncer).
    /// </summary>
    public bool? ShowDialog()
    {
        Task<bool?> task = ShowAsync();
        // A nested dispatcher frame keeps the UI pumping while the caller waits. The continuation
        // ends the frame on the UI thread, so this must be called from a thread with a
        // synchronization context.
        if (!task.IsCompleted)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            _ = task.ContinueWith(_ => frame.Continue = false,
                TaskScheduler.FromCurrentSynchronizationContext());
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        return DialogResult;
    }

    /// <summary>
    /// Ramène le focus dans la feuille (S.8.4) — remplace <c>Window.Activate</c>.
    /// </summary>
    public void Activate() => SheetHost.FocusInside(this);

    /// <summary>Ferme sans modifier le résultat — protocole Window (S.7.2).</summary>
    public void Close() => Close(DialogResult);

    /// <summary>Referme la feuille; un résultat nul reste exposé à l'API publique.</summary>
    public void Close(bool? result)
    {
        // Closing a sheet that is not shown does nothing, so a repeated click or key has no
        // further effect.
        TaskCompletionSource<bool?>? done = _done;
        if (done is null)
        {
            return;
        }
        // A vetoed close leaves the sheet shown and its task pending.
        if (!OnClosing())
        {
            return;
        }
        DialogResult = result;
        // Cleared before `Dismiss` and `Closed` run, so their handlers already see `IsOpen` as
        // false and can show the sheet again.
        _done = null;
        if (Owner is not null)
        {
            SheetHost.For(Owner).Dismiss(this);
        }
        Closed?.Invoke(this, EventArgs.Empty);
        // Awaiters resume only after the sheet is dismissed and `Closed` has been raised.
        done.TrySetResult(result);
    }

    /// <summary>Bloque la fermeture tant qu'une écriture est en cours.</summary>
    protected virtual bool OnClosing() => true;

    /// <summary>Échap / clic hors feuille (S.8.1, S.8.5).</summary>
    internal void CancelFromKeyboard()
    {
        // A disabled or hidden Cancel button makes Escape do nothing. Only a sheet with no Cancel
        // button at all closes directly with false.
        if (CancelButton is { IsEnabled: true, IsVisible: true } b)
        {
            SheetHost.Press(b);
        }
        else if (CancelButton is null)
        {
            Close(false);
        }
    }

    /// <summary>
    /// Entrée (S.8.5) ; n'agit que si le bouton par défaut est *utilisable* —
    /// une feuille invalide grise sa confirmation et Entrée ne passe pas outre.
    /// </summary>
    internal bool DefaultFromKeyboard()
    {
        // Returns false so the host knows Enter was not consumed.
        if (DefaultButton is not { IsEnabled: true, IsVisible: true } b)
        {
            return false;
        }
        SheetHost.Press(b);
        return true;
    }
}
