namespace Priritro.Core.Launch;

/// <summary>Un lancement qui ne peut pas se préparer ; le message est montré tel quel dans l'onglet.</summary>
public sealed class LaunchException(string message) : Exception(message);
