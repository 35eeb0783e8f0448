using System.Buffers.Binary;
using System.Net;
using System.Text;
using Priritro.Core.Capture;

namespace Priritro.Core.Tests.Capture;

public class CaptureFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("priritro-capture-test").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static readonly byte[] Mac1 = [2, 0, 0, 0, 0, 1], Mac2 = [2, 0, 0, 0, 0, 2];

    private static byte[] Ethernet(ushort type, byte[] payload) =>
        [.. Mac2, .. Mac1, (byte)(type >> 8), (byte)type, .. payload];

    private static byte[] IPv4(byte protocol, string source, string destination, byte[] payload)
    {
        var header = new byte[20];
        header[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(20 + payload.Length));
        header[8] = 64;
        header[9] = protocol;
        IPAddress.Parse(source).GetAddressBytes().CopyTo(header, 12);
        IPAddress.Parse(destination).GetAddressBytes().CopyTo(header, 16);
        return [.. header, .. payload];
    }

    private static byte[] IPv6(byte next, string source, string destination, byte[] payload)
    {
        var header = new byte[40];
        header[0] = 0x60;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)payload.Length);
        header[6] = next;
        header[7] = 64;
        IPAddress.Parse(source).GetAddressBytes().CopyTo(header, 8);
        IPAddress.Parse(destination).GetAddressBytes().CopyTo(header, 24);
        return [.. header, .. payload];
    }

    private static byte[] Ports(ushort source, ushort destination) =>
        [(byte)(source >> 8), (byte)source, (byte)(destination >> 8), (byte)destination];

    private static byte[] Udp(ushort source, ushort destination, byte[] payload) =>
        [.. Ports(source, destination), (byte)((8 + payload.Length) >> 8), (byte)(8 + payload.Length), 0, 0, .. payload];

    private static byte[] Tcp(ushort source, ushort destination, byte flags, byte[] payload) =>
        [.. Ports(source, destination), 0, 0, 0, 1, 0, 0, 0, 0, 0x50, flags, 0xFF, 0xFF, 0, 0, 0, 0, .. payload];

    /// <summary>A DNS message for example.test (type A): the query, or the answer with one address.</summary>
    private static byte[] Dns(bool response)
    {
        byte[] question = [7, .. "example"u8, 4, .. "test"u8, 0, 0, 1, 0, 1];
        byte[] header = [0x12, 0x34, (byte)(response ? 0x81 : 0x01), (byte)(response ? 0x80 : 0x00), 0, 1, 0, (byte)(response ? 1 : 0), 0, 0, 0, 0];
        byte[] answer = response ? [0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 93, 184, 216, 34] : [];
        return [.. header, .. question, .. answer];
    }

    /// <summary>The three frames written with the core's writer into a pcapng file.</summary>
    private string WriteCapture()
    {
        byte[][] frames =
        [
            Ethernet(0x0800, IPv4(6, "10.0.0.2", "93.184.216.34", Tcp(51000, 80, 0x18,
                Encoding.ASCII.GetBytes("GET /login?password=x HTTP/1.1\r\nHost: example.test\r\n\r\n")))),
            Ethernet(0x86DD, IPv6(17, "fd00::2", "fd00::1", Udp(53000, 53, Dns(false)))),
            Ethernet(0x0800, IPv4(17, "10.0.0.1", "10.0.0.2", Udp(53, 53001, Dns(true)))),
        ];
        var data = frames.SelectMany(f => f).ToArray();
        var records = new List<PacketRecord>();
        var offset = 0;
        foreach (var frame in frames)
        {
            records.Add(PacketRecord.At(1_700_000_000.25 + records.Count * 0.5, frame.Length, frame.Length, offset));
            offset += frame.Length;
        }
        var path = Path.Combine(_folder, "capture.pcapng");
        File.WriteAllBytes(path, PcapWriter.Write(data, records, out var count));
        Assert.Equal(3, count);
        return path;
    }

    private static CaptureSession NewSession() =>
        new(new CaptureSessionOptions { LocalAddresses = () => new HashSet<string> { "10.0.0.2" } });

    [Fact]
    public async Task AWrittenCaptureIsReadBackDecodedAndAnalysed()
    {
        using var session = NewSession();
        await session.OpenAsync(WriteCapture());

        Assert.Equal(CapturePhase.Finished, session.Phase);
        var packets = session.Packets;
        Assert.Equal(3, packets.Count);
        Assert.Equal((Transport.Tcp, (ushort?)80, true), (packets[0].Transport, packets[0].DestinationPort, packets[0].ExposesPassword));
        Assert.Equal("Requête web non chiffrée : GET example.test/login?password=x", packets[0].Info);
        Assert.Equal(("fd00::2", Transport.Udp, "Demande l'adresse de example.test"), (packets[1].Source, packets[1].Transport, packets[1].Info));
        Assert.Equal("example.test se trouve à 93.184.216.34", packets[2].Info);
        Assert.Equal(1.0, packets[2].Time, 6);

        var analysis = session.Analysis;
        Assert.Equal("example.test", analysis.Names["93.184.216.34"]);
        Assert.Equal(["password"], analysis.Findings.Select(f => f.Id));
        Assert.Contains("example.test", analysis.Findings[0].Text);
        Assert.Equal("Pendant 1 s, 3 paquets (" + CaptureFormat.Size(analysis.Bytes) + ") ont circulé, avec 4 autres machines.",
            CaptureDisplay.SummarySentence(analysis));

        // Saved again, the capture reads back the same.
        var copy = Path.Combine(_folder, "copie.pcapng");
        Assert.Equal(3, session.Save(copy));
        using var again = NewSession();
        await again.OpenAsync(copy);
        Assert.Equal(packets.Select(p => p.Info), again.Packets.Select(p => p.Info));
    }

    [Fact]
    public async Task ADamagedOrForeignFileIsRefused()
    {
        var bytes = File.ReadAllBytes(WriteCapture());
        // The last block's trailing length no longer matches its leading one.
        bytes[^1] ^= 0x40;
        var damaged = Path.Combine(_folder, "abime.pcapng");
        File.WriteAllBytes(damaged, bytes);
        var foreign = Path.Combine(_folder, "texte.pcap");
        File.WriteAllText(foreign, "ceci n'est pas une capture");

        using var session = NewSession();
        await session.OpenAsync(damaged);
        Assert.Equal((CapturePhase.Ready, true, 0), (session.Phase, session.MessageIsError, session.Packets.Count));
        Assert.Equal(new PcapReadException(PcapErrorKind.Corrupt).Message, session.Message);

        await session.OpenAsync(foreign);
        Assert.Equal(new PcapReadException(PcapErrorKind.NotPcap).Message, session.Message);
    }
}
