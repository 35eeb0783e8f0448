using Priritro.Core.Palette;

namespace Priritro.Core.Tests.Palette;

public class PaletteEngineTests
{
    private static readonly Guid Web1 = Guid.NewGuid(), Web2 = Guid.NewGuid(), Files = Guid.NewGuid();

    private static PaletteItem Session(Guid id, string title, string host, bool terminal, int daysAgo) =>
        new($"session:{id}", PaletteGroup.Sessions, new PaletteCommand.OpenSession(id), title, "terminal")
        {
            Subtitle = "root@" + host, Keywords = [host], UsesTerminal = terminal,
            LastUsed = DateTimeOffset.UnixEpoch.AddDays(100 - daysAgo),
        };

    private static readonly PaletteCatalog Catalog = new()
    {
        Sessions = [Session(Web1, "Web front", "web1.lan", true, 3), Session(Web2, "Web back", "web2.lan", true, 1),
                    Session(Files, "Web files", "web3.lan", false, 2)],
        Actions = PaletteCatalogBuilder.ActionItems(new PaletteActionState { Macros = [new PaletteMacro(Guid.NewGuid(), "Deploy")] }),
        Settings = PaletteCatalogBuilder.SettingsItems(),
    };

    private static string[] Ids(IReadOnlyList<PaletteSection> sections, PaletteGroup group) =>
        [.. sections.Single(s => s.Group == group).Rows.Select(r => r.Id!)];

    [Fact]
    public void SearchesSessionsActionsAndSettingsWithFuzzyQueries()
    {
        var empty = PaletteEngine.Sections("", Catalog);
        Assert.Equal([$"session:{Web2}", $"session:{Files}", $"session:{Web1}"], Ids(empty, PaletteGroup.Sessions));
        Assert.Equal(PaletteEngine.EmptyActionLimit, Ids(empty, PaletteGroup.Actions).Length);

        var web = PaletteEngine.Sections("web", Catalog);
        Assert.Equal($"session:{Web2}", Ids(web, PaletteGroup.Sessions)[0]);
        // Two terminal sessions match: a mosaic of both is offered first among the actions.
        var mosaic = web.Single(s => s.Group == PaletteGroup.Actions).Rows[0].Item;
        Assert.Equal(new PaletteCommand.OpenInMosaic([Web2, Web1]), mosaic.Command);

        // "user@host" is offered as a quick connection; ">" keeps the actions alone.
        Assert.Contains("quick", Ids(PaletteEngine.Sections("ann@db9", Catalog), PaletteGroup.Sessions)[0]);
        Assert.Equal(["action:importMobaXterm"], Ids(PaletteEngine.Sections(">moba", Catalog), PaletteGroup.Actions));
        Assert.Single(PaletteEngine.Sections(">moba", Catalog));
        Assert.Contains("settings:license", Ids(PaletteEngine.Sections("licence", Catalog), PaletteGroup.Settings));
        Assert.Contains("macro:", Ids(PaletteEngine.Sections("depl", Catalog), PaletteGroup.Actions)[0]);
    }

    [Fact]
    public void SettingsRowsNumberTheirPagesInTheSettingsWindowsOrder()
    {
        // The settings window's sections: General, Terminal, Ssh, Editor, Shortcuts.
        var tabs = PaletteCatalogBuilder.SettingsItems().ToDictionary(i => i.Id, i => ((PaletteCommand.Settings)i.Command).Page.Tab);
        Assert.Equal<int?>([0, 1, 2, 3, 4], new[] { "general", "terminal", "ssh", "editor", "shortcuts" }.Select(id => tabs["settings:" + id]));
    }
}
