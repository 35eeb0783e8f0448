using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Updates;

namespace Priritro.Core.News;

/// <summary>
/// interroge le même hôte que les mises à jour. Erreurs réseau et contenu
/// invalide gardent les dernières nouvelles valides.
/// </summary>
public sealed partial class NewsClient
{
    /// <summary>aucune requête plus d'une fois toutes les six heures.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly HttpMessageInvoker _http;
    private readonly string _version;
    private readonly Func<Uri> _baseUrl;
    private readonly Func<bool> _isFrench;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Null means no attempt yet, so IsDue is true until the first request.
    /// </summary>
    private DateTimeOffset? _lastAttempt;
    private readonly object _lock = new();
    private IReadOnlyList<NewsItem> _items = Array.Empty<NewsItem>();

    public NewsClient(
        string version,
        HttpMessageHandler? handler = null,
        Func<Uri>? baseUrl = null,
        Func<bool>? isFrench = null,
        TimeProvider? clock = null)
    {
        _version = version;
        // le handler est injectable pour les tests ; par défaut il est celui
        // des mises à jour.
        _http = new HttpMessageInvoker(handler ?? UpdateChecker.CreateHandler());
        // The delegates are evaluated on every request, so a changed server or language applies
        // without a new client.
        _baseUrl = baseUrl ?? (() => UpdateConfig.ApiBaseUrl);
        _isFrench = isFrench ?? (() => L.IsFrench);
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// dernières nouvelles valides reçues.
    /// </summary>
    public IReadOnlyList<NewsItem> Items
    {
        get
        {
            lock (_lock)
            {
                return _items;
            }
        }
    }

    /// <summary>signalé quand <see cref="Items"/> change.</summary>
    public event Action? Changed;

    /// <summary>
    /// un aller-retour aurait-il lieu maintenant ? Compté depuis la tentative
    /// de requête, pas seulement la dernière réponse valide : sans quoi un
    /// serveur injoignable ou lent ferait retenter une requête réseau
    /// complète (jusqu'au délai du gestionnaire) à chaque ouverture du
    /// panneau — <see cref="Interval"/> ne s'appliquerait jamais faute de
    /// réponse.
    /// </summary>
    public bool IsDue
    {
        get
        {
            lock (_lock)
            {
                // The comparison is >=, so exactly six hours counts as due. An attempt at 09:00
                // makes the next one due from 15:00.
                return _lastAttempt is not { } last
                    || _clock.GetUtcNow() - last >= Interval;
            }
        }
    }

    /// <summary>url de la requête, ou null si aucun serveur n'est configuré :
    /// même portée de désactivation que les mises à jour.</summary>
    public Uri? RequestUrl()
    {
        var baseUrl = _baseUrl();
        // A null base URL means no request is built.
        return baseUrl is null
            ? null
            : new Uri(baseUrl, "api/v1/news?platform=windows&lang=" + NewsFeed.LanguageCode(_isFrench()));
    }

    /// <summary>efface le cache ; <see cref="Changed"/> passe à vide.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Returning early keeps Changed from firing when the cache is already empty.
            if (_items.Count == 0)
            {
                return;
            }

            _items = Array.Empty<NewsItem>();
        }

        // The event is raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    /// <summary>
    /// une requête, seulement si (<see cref="IsDue"/>) l'intervalle avec la
    /// dernière tentative est écoulé.
    /// </summary>
    public async Task<bool> RefreshIfDueAsync(CancellationToken cancel = default)
    {
        // The && short-circuits: when not due, no request is made and the result is false.
        return IsDue && await RefreshAsync(cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// le contenu est-il un objet JSON portant un tableau « items » ?
    /// </summary>
    private static bool IsJsonObject(byte[] body)
    {
        try
        {
            // Documents nested deeper than 8 levels throw JsonException and are reported as
            // invalid.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
