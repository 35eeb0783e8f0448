namespace Priritro.Core.News;

/// <summary>
/// une nouvelle : identifiant, texte et lien optionnel.
/// </summary>
public sealed record NewsItem(string Id, string Text, Uri? Link);
