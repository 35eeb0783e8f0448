/*
 * Maps a host's OS identifier and its id_like list to a logo glyph from the font and a brand
 * colour. For tries each candidate from idChain in order (id first, then each id_like entry, all
 * lowercased), turns it into a canonical key through Aliases, and returns the first key found in
 * Glyphs. If nothing matches but some identifier was given, it falls back to the generic tux
 * entry. Only when both strings are empty is the result null.
 */
namespace Priritro.Core.Monitoring;

/// <summary>
/// Logo de la distribution d'un hôte, tiré de la police <c>font-logos</c>
/// (<c>Ressources/Fonts/LICENSE-font-logos.txt</c>). L'identité se lit avant toute lettre : un
/// hôte qui ne dit pas ce qu'il est reste une teinte sans visage.
/// </summary>
public static class DistroLogo
{
    /// <summary>Le nom de famille sous lequel la police est groupée dans l'app.</summary>
    public const string FontFamily = "font-logos";

    /// <summary>Glyphe et couleur de marque, code par code d'identification LSB.</summary>
    static readonly Dictionary<string, (int glyph, uint color)> Glyphs = new()
    {
        ["debian"] = (0xf306, 0xd70a53),
        ["ubuntu"] = (0xf31b, 0xe95420),
        ["fedora"] = (0xf30a, 0x51a2da),
        ["archlinux"] = (0xf303, 0x1793d1),
        ["centos"] = (0xf304, 0x9c4e9d),
        ["redhat"] = (0xf316, 0xee0000),
        ["rocky-linux"] = (0xf32b, 0x10b981),
        ["almalinux"] = (0xf31d, 0x2c8dd1),
        ["opensuse"] = (0xf314, 0x73ba25),
        ["leap"] = (0xf37e, 0x73ba25),
        ["tumbleweed"] = (0xf37d, 0x73ba25),
        ["alpine"] = (0xf300, 0x0d597f),
        ["raspberry-pi"] = (0xf315, 0xc51a4a),
        ["gentoo"] = (0xf30d, 0x9b8edb),
        ["manjaro"] = (0xf312, 0x35bf5c),
        ["linuxmint"] = (0xf30e, 0x87cf3e),
        ["kali-linux"] = (0xf327, 0x367bf0),
        ["nixos"] = (0xf313, 0x7ebae4),
        ["void"] = (0xf32e, 0x478061),
        ["slackware"] = (0xf318, 0x6a7cbf),
        ["mageia"] = (0xf310, 0x2397d4),
        ["elementary"] = (0xf309, 0x64baff),
        ["pop-os"] = (0xf32a, 0x48b9c7),
        ["zorin"] = (0xf32f, 0x15a6f0),
        ["deepin"] = (0xf321, 0x007cff),
        ["endeavour"] = (0xf322, 0x7f3fbf),
        ["garuda"] = (0xf337, 0x9d4edd),
        ["parrot"] = (0xf329, 0x20cbcb),
        ["qubesos"] = (0xf342, 0x3874d8),
        ["tails"] = (0xf343, 0x56347c),
        ["solus"] = (0xf32d, 0x5294e2),
        ["freebsd"] = (0xf30c, 0xab2b28),
        ["openbsd"] = (0xf328, 0xf2ca30),
        ["devuan"] = (0xf307, 0x9c9c9c),
        ["artix"] = (0xf31f, 0x10a0cc),
        ["mxlinux"] = (0xf33f, 0x9e9e9e),
        ["postmarketos"] = (0xf374, 0x00a86b),
        ["nobara"] = (0xf380, 0xb0a0f0),
        ["coreos"] = (0xf305, 0x53a3da),
        ["mandriva"] = (0xf311, 0xff6600),
        ["sabayon"] = (0xf317, 0x6a7cbf),
        ["kde-neon"] = (0xf331, 0x1d99f3),
        ["gnu-guix"] = (0xf325, 0xf2b824),
        ["aosc"] = (0xf301, 0x4fc3f7),
        ["illumos"] = (0xf326, 0xd04a28),
        ["trisquel"] = (0xf344, 0x4a90e2),
        ["parabola"] = (0xf340, 0x7a5cc1),
        ["hyperbola"] = (0xf33a, 0x9c9c9c),
        ["tux"] = (0xf31a, 0xe0e0e0),
        ["apple"] = (0xf302, 0xa3aaae),
    };

    /// <summary>
    /// Alternative identifiers mapped to keys of Glyphs. A candidate missing here is used as it
    /// stands. A target that is not a Glyphs key makes that candidate fail, and the search goes on
    /// to the next one.
    /// </summary>
    static readonly Dictionary<string, string> Aliases = new()
    {
        ["arch"] = "archlinux",
        ["archarm"] = "archlinux",
        ["rhel"] = "redhat",
        ["ol"] = "redhat",
        ["rocky"] = "rocky-linux",
        ["almalinux"] = "almalinux",
        ["opensuse-leap"] = "leap",
        ["opensuse-tumbleweed"] = "tumbleweed",
        ["sles"] = "opensuse",
        ["sled"] = "opensuse",
        ["suse"] = "opensuse",
        ["raspbian"] = "raspberry-pi",
        ["kali"] = "kali-linux",
        ["mint"] = "linuxmint",
        ["pop"] = "pop-os",
        ["endeavouros"] = "endeavour",
        ["qubes"] = "qubesos",
        ["mx"] = "mxlinux",
        ["neon"] = "kde-neon",
        ["guix"] = "gnu-guix",
        ["amzn"] = "centos",
        ["ubuntu-core"] = "ubuntu",
        ["macos"] = "apple",
        ["darwin"] = "apple",
    };

    /// <summary>Le logo pour cet hôte, identifié d'abord par <c>id</c> puis par les <c>id_like</c>.</summary>
    public static Logo? For(string id, string like)
    {
        // Candidate order sets priority. For example, id "pop" with like "ubuntu debian" gives
        // "pop", which becomes "pop-os" and returns the Pop logo before "ubuntu" is ever tried.
        foreach (var candidate in idChain(id, like))
        {
            // GetValueOrDefault returns the candidate itself when it has no alias, so "debian"
            // looks up "debian" directly.
            var name = Aliases.GetValueOrDefault(candidate, candidate);
            // Glyphs uses the default case-sensitive comparer, so this lookup only works because
            // idChain lowercases every candidate. The returned Name is the canonical key, not the
            // incoming id.
            if (Glyphs.TryGetValue(name, out var found))
                return new Logo(name, char.ConvertFromUtf32(found.glyph), found.color);
        }

        // An unknown id such as "foo" with an empty like gives tux. A like made only of spaces
        // also has a nonzero Length, so it gives tux and not null.
        return (id.Length is 0 && like.Length is 0) ? null
            : new Logo("tux", char.ConvertFromUtf32(Glyphs["tux"].glyph), Glyphs["tux"].color);
    }

    /// <summary>
    /// Splitting on single spaces with RemoveEmptyEntries turns "rhel  fedora" into two candidates.
    /// An empty id stays in the chain as an empty string, which matches nothing.
    /// </summary>
    static IEnumerable<string> idChain(string id, string like) =>
        new[] { id }.Concat(like.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(i => i.ToLowerInvariant());

    /// <summary>
    /// Glyph holds the code point already converted to a string, ready to draw with FontFamily.
    /// </summary>
    public sealed record Logo(string Name, string Glyph, uint Color);
}
