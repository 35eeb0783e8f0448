namespace Priritro.Core.Import;

/// <summary>Where imported sessions come from.</summary>
public enum ImportSource
{
    MobaXterm,
    Termius,
    Rdp,
    Vnc,
    /// <summary>A <c>.priritro</c> archive written by export.</summary>
    Archive,
}

/// <summary>What an import asks the user before it goes on.</summary>
public enum ImportPromptKind
{
    /// <summary>Confirm that the archive is trusted.</summary>
    ConfirmArchive,
    /// <summary>Keep or drop the risky options the sessions carry.</summary>
    KeepRiskyOptions,
}
