using System.Globalization;
using System.Text;
using Priritro.Core.Localization;

namespace PriritroCore.Tests.Localization;

public class LTests
{
    private static StringsTable English(string text) => StringsTable.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void FrenchKeysAreTranslatedOnlyOutsideFrenchAndStandWithoutATable()
    {
        var table = English("/* menu */\n\"Ouvrir\" = \"Open\";\n// compte\n\"%lld sessions sur %@\" = \"%2$@ has %1$lld \\\"sessions\\\"\";\n");
        try
        {
            L.Configure(table, new CultureInfo("en-US"));
            Assert.Equal("Open", L.T("Ouvrir"));
            Assert.Equal("Fermer", L.T("Fermer"));
            Assert.Equal("hôte has 3 \"sessions\"", L.F("%lld sessions sur %@", 3, "hôte"));

            L.Configure(StringsTable.Empty, new CultureInfo("en-US"));
            Assert.Equal("Ouvrir", L.T("Ouvrir"));
            Assert.Equal("3 sessions sur hôte", L.F("%lld sessions sur %@", 3, "hôte"));

            L.Configure(table, new CultureInfo("fr-CA"));
            Assert.Equal("Ouvrir", L.T("Ouvrir"));
        }
        finally
        {
            L.Configure(StringsTable.Empty, new CultureInfo("fr-FR"));
        }
    }

    [Theory]
    [InlineData("%d%% %x %", "5% %x %")]
    [InlineData("%d et %d", "5 et ")]
    public void FormatKeepsWhatItDoesNotUnderstand(string pattern, string expected)
        => Assert.Equal(expected, L.Format(pattern, 5));
}
