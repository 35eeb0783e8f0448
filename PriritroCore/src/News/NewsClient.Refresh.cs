using System.Net;
using System.Net.Http.Headers;
using Priritro.Core.Updates;

namespace Priritro.Core.News;

public sealed partial class NewsClient
{
    /// <summary>
    /// une requête maintenant ; vrai si un flux valide a été reçu. Un serveur
    /// absent, injoignable ou un contenu invalide gardent les dernières
    /// nouvelles et rendent faux. <see cref="Changed"/> n'est signalé que si
    /// la liste change.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken cancel = default)
    {
        lock (_lock)
        {
            _lastAttempt = _clock.GetUtcNow();
        }
        var url = RequestUrl();
        if (url is null || !UpdateConfig.IsAllowed(url))
        {
            return false;
        }
        var language = NewsFeed.LanguageCode(_isFrench());
        byte[]? body;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            timeout.CancelAfter(UpdateChecker.Timeout);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd(UpdateChecker.UserAgent(_version));
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }
                body = await UpdateChecker.ReadLimitedAsync(response.Content, NewsFeed.MaximumSize, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception e) when (e is HttpRequestException or IOException)
            {
                return false;
            }
        }
        if (body is null || !IsJsonObject(body))
        {
            return false;
        }
        var items = NewsFeed.Parse(body, language, DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime));
        lock (_lock)
        {
            if (items.SequenceEqual(_items))
            {
                return true;
            }
            _items = items;
        }
        // hors du verrou, comme dans Clear.
        Changed?.Invoke();
        return true;
    }
}
