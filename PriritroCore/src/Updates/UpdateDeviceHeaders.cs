using System.Net.Http;
using System.Net.Http.Headers;

namespace Priritro.Core.Updates;

/// <summary>
/// The headers a download from the update server carries, the same as the feed request's:
/// no stored copy, and the licence as a bearer token so that an early-access archive is served.
/// </summary>
public static class UpdateDeviceHeaders
{
    public static void Apply(HttpRequestMessage request, string? licenseToken)
    {
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // As for the feed, the Authorization header is sent only when a license token is supplied.
        if (licenseToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseToken);
        }
    }
}
