using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Priritro.Core.Relay;

/// <summary>A request that never reached the relay : no internet, or unreachable with a detail.</summary>
public readonly record struct RelayNetworkFailure(bool NoInternet, string Detail)
{
    /// <summary>The machine has no internet.</summary>
    public static RelayNetworkFailure None => new(true, "no_internet");

    public static RelayNetworkFailure Unreachable(string detail) => new(false, detail);

    /// <summary>Walk the inner exceptions ; the first one that names the kind of failure wins.</summary>
    public static RelayNetworkFailure Classify(Exception error)
    {
        // Stays "http" when no exception in the chain names a kind.
        var detail = "http";
        for (var current = error; current != null; current = current.InnerException)
        {
            switch (current)
            {
                case SocketException socket:
                    var code = socket.SocketErrorCode;
                    // A down network or unreachable host ends the walk at once as no internet,
                    // without consulting NetworkAvailable.
                    if (code == SocketError.NetworkDown || code == SocketError.NetworkUnreachable
                        || code == SocketError.HostUnreachable)
                        return None;
                    // Any other socket error keeps its numeric code.
                    detail = "socket_" + (int)socket.SocketErrorCode;
                    // The walk goes on after a match, so a deeper socket, TLS or cancellation
                    // exception replaces whatever an outer one set.
                    break;
                case AuthenticationException:
                    detail = "tls";
                    break;
                // TaskCanceledException derives from OperationCanceledException, so it also counts
                // as a timeout.
                case OperationCanceledException:
                    detail = "timeout";
                    break;
                case IOException:
                    // io never overwrites a more specific detail found further out.
                    if (detail == "http")
                        detail = "io";
                    break;
            }
        }
        // Say no internet only when the machine is known to have none ; any other
        // failure must not be mislabelled offline.
        return NetworkAvailable() ? Unreachable(detail) : None;
    }

    /// <summary>The code written to the diagnostics trace.</summary>
    public string DebugCode => NoInternet ? "offline:no_internet" : "offline:" + Detail;

    /// <summary>Whether any network is available ; can be replaced.</summary>
    public static Func<bool> NetworkAvailable { get; set; } = NetworkInterface.GetIsNetworkAvailable;
}
