using System.Windows;
using System.Windows.Controls;
using Priritro.App.Services;
using Priritro.Core.Localization;

namespace Priritro.App.UI.Sheets;

// ══════════════════════════════════════════════════════════════
//  Accès aux secrets du coffre — la feuille.
//
//  Aucune boîte de dialogue native : l'autorisation se demande sur place (S.8.4).
// ══════════════════════════════════════════════════════════════

/// <summary>
/// Déverrouille les secrets du coffre pour l'usage demandé (mot de passe SSH,
/// clé privée) — S.8.4.
///
/// Sur un coffre déjà ouvert, le mot de passe maître est redemandé *à chaud* ;
/// l'autorisation obtenue vaut <see cref="Validity"/> et tombe dès que le
/// coffre se verrouille.
/// </summary>
public static class CredentialAccess
{
    /// <summary>
    /// Durée de validité de l'autorisation (S.8.4).
    /// </summary>
    public static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

    private static VaultSession? _session;

    // volatile ne peut pas bénéficier aux DateTime — Interlocked non plus. Un
    // double-clic peut encore nous mettre ici deux fois, ce qui est inoffensif.
    private static DateTime _authorizedUntil = DateTime.MinValue;

    /// <summary>
    /// S'abonne au <c>Locked</c> du coffre courant et remet l'autorisation à
    /// zéro ; l'abonnement au coffre précédent est retiré. Au verrouillage,
    /// l'autorisation en cours est révoquée.
    /// </summary>
    public static void Attach(VaultSession session)
    {
        // Unhook the previous session first so that locking an earlier vault can no longer revoke
        // an approval granted against this one.
        if (_session is not null)
        {
            _session.Locked -= OnLocked;
        }
        _session = session;
        // Any approval from an earlier vault is dropped, so a new session always starts by asking
        // for the password.
        _authorizedUntil = DateTime.MinValue;
        session.Locked += OnLocked;
    }

    /// <summary>
    /// Every lock reason revokes the approval. `DateTime.UtcNow` is never earlier than `MinValue`,
    /// so `IsAuthorized` is false until the next success.
    /// </summary>
    private static void OnLocked(VaultSession.LockReason reason) => _authorizedUntil = DateTime.MinValue;

    /// <summary>
    /// Indique si une autorisation est encore en cours de validité — la feuille
    /// ne se repose pas à chaque utilisation successive (S.8.4).
    /// </summary>
    public static bool IsAuthorized => DateTime.UtcNow < _authorizedUntil;

    /// <summary>
    /// Demande l'accès aux secrets. <c>true</c> si le coffre peut être lu pour
    /// la prochaine utilisation, que ce soit parce qu'une autorisation court
    /// encore ou parce que le déverrouillage vient de réussir.
    /// </summary>
    public static async Task<bool> AuthorizeAsync(Window? owner, string reason)
    {
        // An approval granted at time t answers every call before t + 5 min without showing the
        // sheet.
        if (IsAuthorized)
        {
            return true;
        }
        VaultSession? session = _session;
        // This path only re-checks a vault that is already open. A missing or locked vault is
        // refused here and never offers to unlock.
        if (session is null || !session.IsUnlocked)
        {
            return false;
        }
        var sheet = new MasterPasswordSheet(owner, session, reason);
        // A null result, such as a close without an answer, counts as a refusal.
        if (!(await sheet.ShowAsync()).GetValueOrDefault())
        {
            return false;
        }
        // The five minutes start when verification succeeds, not when the sheet was opened.
        _authorizedUntil = DateTime.UtcNow + Validity;
        return true;
    }
}

/// <summary>
/// Demande le mot de passe maître *à chaud*, sans la fenêtre de déverrouillage
/// — utilisée pour les opérations privilégiées sur un coffre déjà ouvert.
/// Même temporisation partagée: un autre formulaire ne réinitialise pas les
/// garde-fous contre le mot de passe.
/// </summary>
public sealed class MasterPasswordSheet : SheetContent
{
    private readonly VaultSession _session;
    private readonly PasswordBox _password;
    private readonly TextBlock _error;
    private readonly Button _ok;
    private readonly Button _cancel;

    public MasterPasswordSheet(Window? owner, VaultSession session, string reason)
    {
        Owner = owner;
        _session = session;

        SheetSize = new Size(420, double.NaN);
        Title = L.T("Mot de passe maître");

        _password = new PasswordBox { Name = "MasterPassword",
                                      Style = (Style)FindResource("Sheet.PasswordBox"), Height = 22 };
        _password.PasswordChanged += (_, _) => _error.Visibility = Visibility.Collapsed;

        _error = new TextBlock
        {
            Foreground = AppTheme.Brush("Sys.Red"),
            FontSize = Typo.Subheadline,
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };

        _ok = SheetParts.Button(L.T("OK"), null, key: "MasterPasswordOk", isDefault: true);
        _ok.MinWidth = 70;
        _ok.Click += async (_, _) => await Verify();

        _cancel = SheetParts.Button(L.T("Annuler"), null, key: "MasterPasswordCancel");
        _cancel.MinWidth = 70;
        _cancel.Margin = new Thickness(0, 0, 8, 0);
        _cancel.Click += (_, _) => Close(false);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(_cancel);
        buttons.Children.Add(_ok);

        var info = new StackPanel { Orientation = Orientation.Horizontal };
        info.Children.Add(SheetParts.Symbol("lock.shield.fill", 15, SheetParts.Label));
        var infoText = SheetParts.Text(Title, Typo.Body, weight: FontWeights.Bold);
        infoText.Margin = new Thickness(7, 0, 0, 0);
        info.Children.Add(infoText);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(info);
        panel.Children.Add(new TextBlock
        {
            Text = L.F("Tapez le mot de passe maître du coffre pour %@.", reason),
            TextWrapping = TextWrapping.Wrap,
            Foreground = SheetParts.Secondary,
            FontSize = Typo.Callout,
            Margin = new Thickness(0, 8, 0, 12),
        });
        panel.Children.Add(_password);
        panel.Children.Add(_error);
        panel.Children.Add(buttons);
        Content = panel;

        DefaultButton = _ok;
        CancelButton = _cancel;
        InitialFocus = _password;
        // The throttle lives on the session, so a lockout from another form is shown as soon as
        // this sheet opens.
        RefreshThrottle();
    }

    /// <summary>
    /// Returns true while attempts are blocked and shows the wait. For example, 2.1 s remaining
    /// shows as 3 s, so the message never reads 0 while still blocked.
    /// </summary>
    private bool RefreshThrottle()
    {
        TimeSpan remaining = _session.Throttle.Remaining;
        if (remaining <= TimeSpan.Zero)
        {
            return false;
        }
        ShowError(L.F("Trop d'essais : nouvel essai possible dans %lld s.", (int)Math.Ceiling(remaining.TotalSeconds)));
        return true;
    }

    private void ShowError(string text)
    {
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
    }

    private async Task Verify()
    {
        // The vault may lock while the sheet is open. Both checks come before the password is
        // read, so nothing is copied when no check can happen.
        if (RefreshThrottle() || !_session.IsUnlocked)
        {
            return;
        }
        Priritro.Core.Vault.SecretBuffer password = SecureInput.PasswordBytes(_password);
        // The field is emptied at once, so the password remains only in the buffer, which is
        // disposed in the finally block.
        _password.Clear();
        // Disabling all three controls blocks a second verification or a cancel while the
        // background check is pending.
        _ok.IsEnabled = _cancel.IsEnabled = _password.IsEnabled = false;
        try
        {
            // The vault is captured on the UI thread so the background check uses the vault that
            // was current at click time.
            Priritro.Core.Vault.Vault vault = _session.Current;
            if (await Task.Run(() => vault.VerifyPassword(password.ReadOnlySpan)))
            {
                _session.Throttle.RecordSuccess();
                Close(true);
            }
            else
            {
                // The failure is recorded before the throttle is read. If this attempt starts a
                // lockout, the wait message replaces "incorrect password".
                _session.Throttle.RecordFailure();
                if (!RefreshThrottle())
                {
                    ShowError(L.T("Mot de passe incorrect."));
                }
            }
        }
        finally
        {
            password.Dispose();
            _ok.IsEnabled = _cancel.IsEnabled = _password.IsEnabled = true;
            // After a success the sheet is already closed, so focus is only restored while it is
            // still shown.
            if (IsOpen)
            {
                _password.Focus();
            }
        }
    }
}
