namespace Priritro.Core.News;

/// <summary>What an entry of the status bar rotation shows.</summary>
public enum StatusEntryKind
{
    News,
    /// <summary>The SSH agent's state.</summary>
    Agent,
    /// <summary>The name the status bar reads for <see cref="Agent"/>.</summary>
    AgentState = Agent,
}
