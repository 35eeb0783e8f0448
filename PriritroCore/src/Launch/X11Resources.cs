using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Priritro.Core.Launch;

/// <summary>
/// The X resources the bundled server starts with (the screen's dpi for Xft clients), set as the
/// root window's RESOURCE_MANAGER property, which is what <c>xrdb</c> does.
/// </summary>
public static class X11Resources
{
    private const uint ResourceManagerAtom = 23;   // predefined atoms of the core protocol
    private const uint StringAtom = 31;

    public static string ResourceText(int dpi) =>
        "Xft.dpi:\t" + Math.Clamp(dpi, 72, 480).ToString(CultureInfo.InvariantCulture) + "\n"
        + "Xft.antialias:\t1\nXft.hinting:\t1\nXft.hintstyle:\thintslight\nXft.rgba:\trgb\n";

    /// <summary>
    /// Connects to 127.0.0.1:<paramref name="port"/> with the cookie, replaces the property, and
    /// waits for the server's answer to a round trip so the change is in place on return. False
    /// when the server refuses the connection or the request.
    /// </summary>
    public static async Task<bool> PublishAsync(int port, byte[] cookie, string resources, CancellationToken cancel)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port, cancel).ConfigureAwait(false);
        var stream = client.GetStream();

        // Connection setup, little-endian: byte order, protocol 11.0, authorisation name and data.
        var name = Encoding.ASCII.GetBytes(X11Authority.CookieName);
        var setup = new byte[12 + Pad(name.Length) + Pad(cookie.Length)];
        setup[0] = (byte)'l';
        BinaryPrimitives.WriteUInt16LittleEndian(setup.AsSpan(2), 11);
        BinaryPrimitives.WriteUInt16LittleEndian(setup.AsSpan(6), (ushort)name.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(setup.AsSpan(8), (ushort)cookie.Length);
        name.CopyTo(setup, 12);
        cookie.CopyTo(setup, 12 + Pad(name.Length));
        try { await stream.WriteAsync(setup, cancel).ConfigureAwait(false); }
        finally { Array.Clear(setup); }

        var head = new byte[8];
        await stream.ReadExactlyAsync(head, cancel).ConfigureAwait(false);
        var more = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(6)) * 4];
        await stream.ReadExactlyAsync(more, cancel).ConfigureAwait(false);
        if (head[0] != 1 || more.Length < 32) return false;
        // After 32 fixed bytes: the vendor string (padded) and 8 bytes per pixmap format, then
        // the first screen, whose first field is its root window.
        var vendor = BinaryPrimitives.ReadUInt16LittleEndian(more.AsSpan(16));
        var screen = 32 + Pad(vendor) + 8 * more[21];
        if (more.Length < screen + 4) return false;
        var root = BinaryPrimitives.ReadUInt32LittleEndian(more.AsSpan(screen));

        // ChangeProperty (18), Replace, 8-bit STRING; then GetInputFocus (43) for a round trip.
        var data = Encoding.UTF8.GetBytes(resources);
        var request = new byte[24 + Pad(data.Length) + 4];
        request[0] = 18;
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(2), (ushort)(6 + Pad(data.Length) / 4));
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(4), root);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(8), ResourceManagerAtom);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(12), StringAtom);
        request[16] = 8;
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(20), (uint)data.Length);
        data.CopyTo(request, 24);
        request[^4] = 43;
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(request.Length - 2), 1);
        await stream.WriteAsync(request, cancel).ConfigureAwait(false);

        // An error (0) for the property comes before the reply (1) to the round trip.
        var answer = new byte[32];
        await stream.ReadExactlyAsync(answer, cancel).ConfigureAwait(false);
        return answer[0] == 1;
    }

    private static int Pad(int length) => (length + 3) & ~3;
}
