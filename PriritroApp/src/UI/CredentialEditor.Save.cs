using System.IO;
using System.Windows;
using Priritro.Core.Localization;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

public sealed partial class CredentialEditor
{
    /// <summary>
    /// Writes the fields into the store. The password is written for a new credential or when it was
    /// edited; otherwise the stored one stays. On success <see cref="Saved"/> holds the credential.
    /// </summary>
    private void Save()
    {
        _credential.Name = _name.Text.Trim();
        _credential.Username = _user.Text.Trim();
        _credential.Domain = _domain.Text.Trim();
        _credential.Notes = _notes.Text;
        bool setPassword = _isNew || _passwordChanged;
        try
        {
            using SecretBuffer password = _revealed
                ? SecretBuffer.CopyOf(System.Text.Encoding.UTF8.GetBytes(_revealedBox.Text))
                : CredentialsWindow.PasswordUtf8(_password);
            _store.Upsert(_credential, password.ReadOnlySpan, setPassword);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _failure.Text = L.F("Enregistrement impossible : %@", SystemMessage.For(ex));
            _failure.Visibility = Visibility.Visible;
            return;
        }
        Saved = _credential;
        Forget();
        Close(true);
    }
}
