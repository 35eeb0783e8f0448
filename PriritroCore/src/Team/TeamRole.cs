namespace Priritro.Core.Team;

/// <summary>Capacités d'une clé de compte dans une équipe. Ce n'est pas un droit produit.</summary>
public enum TeamRole
{
	/// <summary>
	/// Raw maps any value outside these five to connect-hidden.
	/// </summary>
	Owner = 0,
	Admin = 1,

	/// <summary>Utilisateur ordinaire : ses droits sont dans le dossier.</summary>
	Member = 2,

	/// <summary>Profil fixe hérité : se connecter et voir les mots de passe.</summary>
	Connect = 3,

	/// <summary>Idem, sans mot de passe.</summary>
	ConnectHidden = 4,

	/// <summary>Noms des mêmes profils fixes sous lesquels les règles de retrait les citent.</summary>
	Viewer = Connect,
	Reader = Connect,
	Monitor = ConnectHidden
}
