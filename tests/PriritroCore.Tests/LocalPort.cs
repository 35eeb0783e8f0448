using System.Net;
using System.Net.Sockets;

namespace Priritro.Core.Tests;

/// <summary>A port on 127.0.0.1 that nothing listens on once it is returned.</summary>
internal static class LocalPort
{
    public static int Free()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
