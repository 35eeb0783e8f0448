namespace Priritro.Core.Palette;

/// <summary>Une action de la palette, exécutée par la fenêtre principale ; <see cref="PaletteCatalogBuilder.ActionId"/> donne son identifiant stable.</summary>
public enum PaletteAction
{
    NewSession,
    ImportMobaXterm,
    ImportTermius,
    ImportRdp,
    ImportArchive,
    ExportSessions,
    ToggleSplit,
    ToggleSidebar,
    ShowHome,
    LockVault,
    ShortcutsHelp,
    Welcome,
    About,
    CheckForUpdates,
    PlusPage,
}

/// <summary>Page des crédits que la palette peut ouvrir dans les réglages.</summary>
public enum PaletteCreditsPage
{
    About,
    License,
    Security,
    Components,
}

/// <summary>Section de la palette ; son titre vient de <see cref="PaletteGroups.Title"/>.</summary>
public enum PaletteGroup
{
    Sessions,
    Actions,
    Settings,
}
