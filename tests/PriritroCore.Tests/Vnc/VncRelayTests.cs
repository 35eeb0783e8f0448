using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Priritro.Core.Ssh;
using Priritro.Core.Vnc;
using PriritroCore.Tests.Ssh;

namespace Priritro.Core.Tests.Vnc;

public class VncRelayTests(XvncFixture xvnc) : IClassFixture<XvncFixture>
{
    private const string Origin = "https://novnc.priritro.local";

    private VncRelay StartRelay(SessionConnection? gateway = null) => VncRelay.Start(new VncRelayOptions
    {
        Handshake = new RfbHandshakeOptions { Host = "127.0.0.1", Port = xvnc.Port },
        ConnectServer = gateway is null ? VncRelay.TcpConnector("127.0.0.1", xvnc.Port, TimeSpan.FromSeconds(5))
            : SshGatewayTunnel.Connector(gateway, "127.0.0.1", xvnc.Port),
        AllowedOrigin = Origin,
        ClientWait = TimeSpan.FromSeconds(20),
    });

    private static async Task<ClientWebSocket> OpenPage(VncRelay relay, string origin)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", origin);
        socket.Options.AddSubProtocol("binary");
        await socket.ConnectAsync(new Uri(relay.Url), CancellationToken.None);
        return socket;
    }

    [Theory]
    [InlineData(XvncFixture.Password, 0u, false)]
    [InlineData("wrong123", 1u, false)]
    [InlineData(XvncFixture.Password, 0u, true)]
    public async Task ThePageAuthenticatesToXvncThroughTheRelay(string password, uint expected, bool viaSshGateway)
    {
        // The session's « Passerelle SSH » is a local sshd: the relay reaches Xvnc through it.
        using var ssh = viaSshGateway ? new SshServer() : null;
        ssh?.TrustHostKey();
        await using var gateway = ssh is null ? null : await SshGatewayTunnel.ConnectAsync($"{SshServer.User}@127.0.0.1:{ssh.Port}",
            $"-o UserKnownHostsFile={ssh.KnownHostsPath} -o IdentityFile={ssh.UserKeyPath}", new NoAnswers(), CancellationToken.None);
        await using var relay = StartRelay(gateway);
        using var socket = await OpenPage(relay, Origin);
        var page = new Page(socket);

        Assert.StartsWith("RFB 003.", Encoding.ASCII.GetString(await page.Read(12)));
        await page.Write(Encoding.ASCII.GetBytes("RFB 003.008\n"));
        var count = (await page.Read(1))[0];
        Assert.Equal([2], await page.Read(count));
        await page.Write([2]);
        await page.Write(VncResponse(await page.Read(16), password));
        Assert.Equal(expected, BinaryPrimitives.ReadUInt32BigEndian(await page.Read(4)));
        if (expected == 0)
        {
            await page.Write([1]);
            var init = await page.Read(4);
            Assert.Equal((320, 240), (BinaryPrimitives.ReadUInt16BigEndian(init), BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2))));
            Assert.True(relay.Relaying);
        }
    }

    [Fact]
    public async Task APageFromAnotherOriginIsRefusedAndTheRelayKeepsWaiting()
    {
        await using var relay = StartRelay();

        await Assert.ThrowsAsync<WebSocketException>(() => OpenPage(relay, "https://evil.example"));

        Assert.Equal(1, relay.RefusedCount);
        Assert.False(relay.ClientConnected);
        using var socket = await OpenPage(relay, Origin);
        Assert.True(relay.ClientConnected);
    }

    private sealed class NoAnswers : ISshPrompts
    {
        public Task<string?> AskSecretAsync(string prompt, AskPassKind kind, CancellationToken token) => Task.FromResult<string?>(null);
        public Task<bool> ConfirmUnknownHostAsync(string host, int port, string keyType, string sha256Fingerprint, CancellationToken token) => Task.FromResult(false);
    }

    /// <summary>VNC authentication: the challenge encrypted with DES, keyed by the password with each byte's bits reversed.</summary>
    private static byte[] VncResponse(byte[] challenge, string password)
    {
        var key = new byte[8];
        Encoding.ASCII.GetBytes(password, 0, Math.Min(8, password.Length), key, 0);
        for (var i = 0; i < 8; i++)
        {
            key[i] = (byte)((key[i] * 0x0202020202UL & 0x010884422010UL) % 1023);
        }
        using var des = DES.Create();
        des.Key = key;
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    /// <summary>The page's end of the WebSocket, read as a byte stream.</summary>
    private sealed class Page(ClientWebSocket socket)
    {
        private readonly List<byte> _pending = [];

        public async Task<byte[]> Read(int count)
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var buffer = new byte[4096];
            while (_pending.Count < count)
            {
                var received = await socket.ReceiveAsync(buffer, limit.Token);
                if (received.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException();
                _pending.AddRange(buffer.AsSpan(0, received.Count));
            }
            var data = _pending.GetRange(0, count).ToArray();
            _pending.RemoveRange(0, count);
            return data;
        }

        public Task Write(byte[] data) =>
            socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);
    }
}
