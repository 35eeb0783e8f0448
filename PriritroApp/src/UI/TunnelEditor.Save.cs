using System.IO;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

public sealed partial class TunnelEditor
{
	/// <summary>
	/// Ends the edit: a newly typed password goes into the vault as a credential that the tunnel then
	/// points at, and the sheet closes with true. The caller stores <see cref="Result"/>.
	/// </summary>
	private void Save()
	{
		if (_passwordMode && _newPassword)
		{
			try
			{
				var credential = new Credential { Name = L.F("Tunnel « %@ »", _tunnel.DisplayName), Username = EffectiveUser };
				using (var password = SecureInput.PasswordBytes(_password))
					_credentials.Upsert(credential, password.ReadOnlySpan, true);
				_password.Clear();
				_tunnel.CredentialId = credential.Id;
				_newPassword = false;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// The sheet stays open with the reason; the next edit clears it.
				_saveError = L.F("Enregistrement du mot de passe impossible : %@", SystemMessage.For(ex));
				ShowProblem();
				return;
			}
		}
		Close(true);
	}
}
