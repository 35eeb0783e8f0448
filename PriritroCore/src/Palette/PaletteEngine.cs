using System.Globalization;
using Priritro.Core.Localization;
using Priritro.Core.Split;

namespace Priritro.Core.Palette;

/// <summary>le classement du panneau de commande.</summary>
public static class PaletteEngine
{
    /// <summary>les éléments récents affichés avant toute recherche.</summary>
    public const int RecentLimit = 5;

    /// <summary>les actions affichées pour une recherche vide.</summary>
    public const int EmptyActionLimit = 6;

    /// <summary>les sessions affichées après recherche.</summary>
    public const int SessionLimit = 8;

    /// <summary>les actions affichées après recherche.</summary>
    public const int ActionLimit = 8;

    /// <summary>les actions affichées quand la recherche se limite aux actions.</summary>
    public const int ActionsOnlyLimit = 14;

    /// <summary>les préréglages affichés après recherche.</summary>
    public const int SettingsLimit = 5;

    /// <summary>
    /// les sections à afficher pour ce texte. Sommaire vide : sessions
    /// récentes ; recherche vide : actions représentatives ; sinon résultats
    /// dans leur ordre de pertinence. En mode "actions seules", recherche
    /// vide ou non : uniquement les actions (plus nombreuses).
    /// </summary>
    public static IReadOnlyList<PaletteSection> Sections(
        string raw, PaletteCatalog catalog)
    {
        var query = new PaletteQuery(raw);
        var sections = new List<PaletteSection>();

        if (query.Term.Length == 0)
        {
            if (!query.ActionsOnly)
            {
                // Only sessions with a LastUsed value count as recent, newest first. Empty term
                // means nothing to highlight, hence no indices.
                var recent = catalog.Sessions
                    .Where(s => s.LastUsed != null)
                    .OrderByDescending(s => s.LastUsed)
                    .Take(RecentLimit)
                    .Select(s => new PaletteRow(s, Array.Empty<int>()))
                    .ToList();
                sections.Add(new PaletteSection(PaletteGroup.Sessions, recent));
            }

            // In actions-only mode an empty term lists up to 42 actions; ActionsOnlyLimit applies
            // only once a term is typed.
            var emptyLimit = query.ActionsOnly ? 42 : EmptyActionLimit;
            sections.Add(new PaletteSection(PaletteGroup.Actions,
                catalog.Actions.Take(emptyLimit)
                    .Select(a => new PaletteRow(a, Array.Empty<int>()))
                    .ToList()));
            // Sections without rows are dropped, so an empty catalog gives an empty list rather
            // than bare headers.
            return sections.Where(s => s.Rows.Count > 0).ToList();
        }

        var extra = new List<Ranked>();
        if (!query.ActionsOnly)
        {
            // The full ranked list is kept because the mosaic offer counts every terminal match,
            // not just the SessionLimit shown.
            var sessions = Rank(catalog.Sessions, query.Term);
            var sessionRows = sessions.Take(SessionLimit)
                .Select(r => r.Row)
                .ToList();

            // Connexion rapide : la saisie « user@hôte » (ou un hôte nu) est
            // proposée comme une session déjà connue. Un utilisateur explicite
            // est une intention franche, classée en tête ; un hôte nu moins
            // sûr est posé en bas, sans quoi « papa » shadowerait une session
            // que l'utilisateur a déjà.
            if (QuickConnectTarget.Parse(query.Term) is { } target)
            {
                // The row is added after the Take, so this section can hold SessionLimit + 1 rows.
                var row = QuickConnectRow(target);
                if (target.User != null)
                {
                    sessionRows.Insert(0, row);
                }
                else
                {
                    sessionRows.Add(row);
                }
            }

            sections.Add(new PaletteSection(PaletteGroup.Sessions, sessionRows));

            // Proposer une nouvelle mosaïque sur les sessions trouvées quand il
            // y en a plusieurs et que la
            // recherche a plus de 1 caractère — sinon une seule lettre
            // déclencherait un montage précipité pour n'importe quelle frappe.
            var terminals = sessions.Where(i => i.Row.Item.UsesTerminal).ToList();
            if (query.Term.Length >= 2 && terminals.Count >= 2)
            {
                // With 6 terminal matches and a grid capacity of 4, count is 4 and the "first
                // sessions" title is used. With 3 matches, count is 3 and the plain title is used.
                var count = Math.Min(terminals.Count,
                    MosaicLayouts.Capacity(MosaicLayout.Grid));
                // Only OpenSession commands contribute an id.
                var ids = terminals.Take(count)
                    .Select(i => i.Row.Item.Command)
                    .OfType<PaletteCommand.OpenSession>()
                    .Select(c => c.Id)
                    .ToList();

                var title = terminals.Count > count
                    ? L.F("Ouvrir les %lld premières sessions « %@ » en mosaïque", new object[] { count, query.Term })
                    : L.F("Ouvrir les %lld sessions « %@ » en mosaïque", new object[] { count, query.Term });
                var item = new PaletteItem(
                    "mosaic", PaletteGroup.Actions,
                    new PaletteCommand.OpenInMosaic(ids),
                    title,
                    "rectangle.split.2x2.fill")
                {
                    Trailing = L.T("Split"),
                    TintKey = "Sys.Purple",
                };
                // The fixed score 1000 places the offer above any action whose title score, 100 +
                // match score, is lower.
                extra.Add(new Ranked(new PaletteRow(item, Array.Empty<int>()), 1000));
            }
        }

        var actions = Rank(catalog.Actions, query.Term);
        // OrderByDescending is stable. On equal scores the Rank order is kept, and the mosaic
        // offer comes after the actions because it is concatenated last.
        var rankedAll = actions.Concat(extra).OrderByDescending(r => r.Score);
        sections.Add(new PaletteSection(PaletteGroup.Actions,
            rankedAll.Take(query.ActionsOnly ? ActionsOnlyLimit : ActionLimit)
                .Select(r => r.Row)
                .ToList()));

        if (!query.ActionsOnly)
        {
            var settings = Rank(catalog.Settings, query.Term).Take(SettingsLimit);
            sections.Add(new PaletteSection(PaletteGroup.Settings,
                settings.Select(r => r.Row).ToList()));
        }

        return sections.Where(s => s.Rows.Count > 0).ToList();
    }

    /// <summary>la ligne d'une connexion rapide, déjà dépouillée.</summary>
    public static PaletteRow QuickConnectRow(QuickConnectTarget target)
    {
        var item = new PaletteItem(
            "quick", PaletteGroup.Sessions,
            new PaletteCommand.QuickConnectTo(target.Text),
            target.Display, "bolt.fill")
        {
            Subtitle = L.T("Connexion rapide, sans créer de session"),
            TintKey = "Sys.Yellow",
        };
        return new PaletteRow(item, Array.Empty<int>());
    }

    /// <summary>un élément retenu avec son score (plus haut = plus pertinent).</summary>
    public sealed record Ranked(PaletteRow Row, int Score);

    /// <summary>
    /// classe un groupe : la correspondance du titre pèse toujours plus que
    /// le sous-titre ou les mots-clés.
    /// </summary>
    public static IReadOnlyList<Ranked> Rank(
        IReadOnlyList<PaletteItem> items, string term)
    {
        var scored = new List<Ranked>();

        foreach (var item in items)
        {
            if (FuzzySearch.Match(term, item.Title) is { } match)
            {
                // A title hit starts at 100, a subtitle hit scores 20 and a keyword hit 10.
                // Keywords are tried only when the subtitle misses, and items matching nothing are
                // left out.
                scored.Add(new Ranked(new PaletteRow(item, match.Indices), 100 + match.Score));
                continue;
            }

            if (item.Subtitle is { } sub && FuzzySearch.Contains(term, sub))
            {
                scored.Add(new Ranked(new PaletteRow(item, Array.Empty<int>()), 20));
            }
            else if (item.Keywords.Any(k => FuzzySearch.Contains(term, k)))
            {
                scored.Add(new Ranked(new PaletteRow(item, Array.Empty<int>()), 10));
            }
        }

        // The original position is captured because List.Sort is not stable. The last tiebreak on
        // it makes equal items keep their catalog order.
        var ordered = scored
            .Select((r, offset) => (r, offset))
            .ToList();

        ordered.Sort((a, b) =>
        {
            if (a.r.Score != b.r.Score)
            {
                return b.r.Score.CompareTo(a.r.Score);
            }

            // A missing LastUsed counts as MinValue, so among equal scores never-used items follow
            // used ones, most recent first.
            var usedA = a.r.Row.Item.LastUsed ?? DateTimeOffset.MinValue;
            var usedB = b.r.Row.Item.LastUsed ?? DateTimeOffset.MinValue;
            if (usedA != usedB)
            {
                return usedB.CompareTo(usedA);
            }

            // Titles equal under these options, for example differing only in case, fall back to
            // catalog position.
            var byTitle = StandardCompare(a.r.Row.Item.Title, b.r.Row.Item.Title);
            return byTitle != 0 ? byTitle : a.offset.CompareTo(b.offset);
        });

        return ordered.Select(p => p.r).ToList();
    }

    /// <summary>
    /// comparaison de titres qui départage les scores égaux : sans casse,
    /// sans accents ni largeur, les nombres dans leur ordre numérique.
    /// </summary>
    private static int StandardCompare(string a, string b)
        => string.Compare(a, b, CultureInfo.InvariantCulture,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace
            | CompareOptions.IgnoreWidth | CompareOptions.NumericOrdering);
}
