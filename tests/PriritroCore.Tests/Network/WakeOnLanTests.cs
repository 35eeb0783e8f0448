using System.Net;
using System.Net.Sockets;
using Priritro.Core.Network;

namespace Priritro.Core.Tests.Network;

public class WakeOnLanTests
{
    [Fact]
    public async Task TheMagicPacketReachesAListenerAtTheSetAddress()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = (ushort)((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        var mac = WakeOnLan.ParseMac("AA-BB-CC-00-11-22")!;

        // The target's broadcast setting is the route, whatever the interfaces are.
        var routes = WakeOnLan.Routes(" 127.0.0.1 ", LocalNetwork.Networks());
        var outcome = WakeOnLan.Send(mac, routes, port);

        Assert.Equal((1, 0), (outcome.Sent, outcome.Failures.Count));
        var received = await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(102, received.Buffer.Length);
        Assert.All(received.Buffer[..6], b => Assert.Equal(0xFF, b));
        Assert.All(received.Buffer[6..].Chunk(6), chunk => Assert.Equal(mac, chunk));
    }

    [Fact]
    public void ATargetThatIsNotADottedQuadIsAFailureNotASend()
    {
        var outcome = WakeOnLan.Send(new byte[6], [new WakeOnLan.Route(null, "10.1")], 9);

        Assert.Equal(0, outcome.Sent);
        Assert.Equal(["10.1 : adresse invalide"], outcome.Failures);
    }
}
