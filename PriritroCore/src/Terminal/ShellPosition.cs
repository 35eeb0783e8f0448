namespace Priritro.Core.Terminal;

/// <summary>Position d'un shell : rang et nombre total.</summary>
public readonly record struct ShellPosition(int Rank, int Count);
