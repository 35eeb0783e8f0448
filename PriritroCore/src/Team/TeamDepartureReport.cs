namespace Priritro.Core.Team;

/// <summary>Les mots de passe d'un membre qui s'en va, pour les changer.</summary>
public sealed record TeamDepartureReport(string MemberName, TeamRole Role,
    List<TeamPasswordToChange> Passwords, bool UsedButNotShown);
