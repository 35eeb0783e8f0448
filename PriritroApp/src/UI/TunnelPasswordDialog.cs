using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

/// <summary>
/// The password a starting tunnel asks for when its credential is not in the vault: typed once,
/// optionally kept in the vault for the next start. The question goes away by itself when the
/// tunnel stops asking (<paramref name="token"/>).
/// </summary>
public static class TunnelPasswordDialog
{
    /// <summary>The typed password (the caller disposes it) and whether to keep it; null when cancelled.</summary>
    public static (SecretBuffer? Password, bool Save) Ask(Window owner, string name, string target, CancellationToken token)
    {
        var password = new PasswordBox { Name = "TunnelPassword", MinWidth = 240 };
        password.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.FormPasswordBox");
        var sheet = new AlertSheet(owner, L.F("Mot de passe du tunnel « %@ »", name), L.F("Mot de passe de %@ :", target),
            [L.T("Se connecter"), L.T("Annuler")], 1, L.T("Enregistrer dans le coffre"), false, "TunnelSavePassword", password)
        {
            InitialFocus = password,
        };
        using var cancel = token.Register(() => sheet.Dispatcher.BeginInvoke(() => sheet.Close(false)));
        if (sheet.ShowDialog() != true || token.IsCancellationRequested) return (null, false);
        var secret = SecureInput.PasswordBytes(password);
        password.Clear();
        return (secret, sheet.Checked);
    }
}
