using Priritro.Core.Import;
using Priritro.Core.Localization;

namespace Priritro.Core.Browser;

/// <summary>L'adresse qu'ouvre une session Web : http(s), avec ou sans son schéma.</summary>
public static class WebAddress
{
    /// <summary>L'adresse à ouvrir, <c>https://</c> quand le schéma manque ; null si ce n'est pas
    /// une adresse web (voir <see cref="ImportSafety.IsWebAddress"/>).</summary>
    public static Uri? Parse(string text)
    {
        if (!ImportSafety.IsWebAddress(text)) return null;
        var s = text.Trim();
        return Uri.TryCreate(s.Contains("://", StringComparison.Ordinal) ? s : "https://" + s, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static string InvalidMessage(string text) => text.Trim().Length == 0
        ? L.T("Aucune adresse n'est renseignée pour cette session.")
        : L.F("« %@ » n'est pas une adresse web (http ou https).", BrowserText.Clean(text, 200));
}

/// <summary>Textes venus du navigateur ou d'une page, rendus lisibles avant d'être montrés.</summary>
public static class BrowserText
{
    /// <summary>Une seule ligne, sans caractères de contrôle, coupée à <paramref name="max"/> caractères.</summary>
    public static string Clean(string? text, int max)
    {
        var line = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => new string(word.Where(c => !char.IsControl(c)).ToArray())));
        return line.Length <= max ? line : line[..(max - 1)] + "…";
    }
}
