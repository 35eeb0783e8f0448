namespace Priritro.Core.Terminal;

/// <summary>Le dossier de travail lu pour un shell, avec la raison quand il manque.</summary>
public sealed record ShellDirectoryResult(ShellDirectoryStatus Status, string? Directory = null, bool AtPrompt = false, string? Detail = null);
