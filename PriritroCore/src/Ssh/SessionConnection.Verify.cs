using Microsoft.Extensions.Logging;
using Tmds.Ssh;

namespace Priritro.Core.Ssh;

public sealed partial class SessionConnection
{
    /// <summary>
    /// Checks a connection in question before it is used again: kept when the server answers<br/>
    /// within <see cref="SuspectProbeTimeout"/>, replaced by a new connection otherwise.
    /// </summary>
    private async Task<SshClient> VerifyThenConnectAsync(SshClient existing, CancellationToken token)
    {
        bool answered;
        try
        {
            answered = await existing.PingAsync(SuspectProbeTimeout, token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            answered = false;
        }
        if (answered)
        {
            lock (_gate)
                if (ReferenceEquals(_client, existing))
                    _distrusted = false;
            return existing;
        }
        Logging?.CreateLogger("Priritro.Ssh")
            .LogInformation("{Host} : la connexion ne répond plus, nouvelle connexion", _session.Host.Trim());
        // ConnectCoreAsync drops the silent connection before dialling the new one.
        return await ConnectCoreAsync(token).ConfigureAwait(false);
    }
}
