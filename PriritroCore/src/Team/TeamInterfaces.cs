namespace Priritro.Core.Team;

/// <summary>Les préférences publiques d'équipe, par clé ; enregistrer null efface la clé.</summary>
public interface ITeamPreferences
{
    string? Load(string key);
    void Save(string key, string? value);
}

/// <summary>Les secrets d'équipe (identité, invitations), par compte.</summary>
public interface ITeamSecrets
{
    string? Secret(string account);
    bool Save(string text, string account);
    void Delete(string account);
}

/// <summary>Le relais : une boîte par secret de dossier, une par code d'invitation.</summary>
public interface ITeamRelay
{
    ITeamStorage OpenBox(byte[] relaySecret);
    ITeamStorage OpenInvitationBox(TeamInviteCode code);
    void Forget(TeamInviteCode code);
}
