/*
 * Holds the HTTP invoker, license lookup, API base URL, app version and clock that team relay
 * calls share, with defaults for any omitted dependency.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Plus;
using Priritro.Core.Relay;
using Priritro.Core.Updates;

namespace Priritro.Core.Team;

internal sealed class TeamRelayLink : IDisposable
{
    public TeamRelayLink(HttpMessageHandler? handler, Func<string?> license,
        Func<Uri>? baseUrl, string? version, TimeProvider? clock)
    {
        // The invoker owns the handler, so Dispose also disposes a handler supplied by the caller.
        Http = new HttpMessageInvoker(handler ?? UpdateChecker.CreateHandler(), disposeHandler: true);
        License = license;
        // The default delegate reads UpdateConfig.ApiBaseUrl each time it is called.
        BaseUrl = baseUrl ?? (() => UpdateConfig.ApiBaseUrl);
        Version = version ?? LicenseConfig.AppVersion;
        Clock = clock ?? TimeProvider.System;
    }

    public HttpMessageInvoker Http { get; }
    public Func<string?> License { get; }
    public Func<Uri> BaseUrl { get; }
    public string Version { get; }
    public TimeProvider Clock { get; }
    public void Dispose() => Http.Dispose();
}
