/*
 * Negotiates the opening of an RFB session between a client stream and a server it connects to
 * itself, so that TLS can be set up with the server when it offers VeNCrypt. RunCoreAsync swaps
 * version banners and reads the server's security types. It then either passes the client's choice
 * straight through, or runs VeNCryptAsync, which wraps the server stream in an SslStream and shows
 * the client an ordinary single-type list. Every server read goes through ReadServerAsync, so a
 * silent server ends in a Timeout failure instead of a hang. The returned record holds the stream
 * the caller keeps talking to, whether TLS is active, a log summary and the server's banner text.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Priritro.Core.Localization;
using Priritro.Core.Net;

namespace Priritro.Core.Vnc;

/// <summary>
/// Server is the stream to relay from now on: the SslStream when Tls is true, otherwise the raw
/// server connection.
/// </summary>
public sealed record RfbHandshakeResult(Stream Server, bool Tls, string Summary)
{
    /// <summary>
    /// Set only by RunAsync through a with expression, so results built inside RunCoreAsync carry
    /// null here.
    /// </summary>
    public string? ServerVersion { get; init; }

    public bool IsApple => IsAppleVersion(ServerVersion);

    /// <summary>
    /// Compares the trimmed banner text against one fixed string; a null version gives false.
    /// </summary>
    public static bool IsAppleVersion(string? version) => version?.Trim() == "RFB 003.889";
}

public static class RfbHandshake
{
    /// <summary>
    /// The RFB security type number this relay answers itself instead of showing it to the client.
    /// </summary>
    const byte VeNCrypt = 19;

    /// <summary>
    /// Security type numbers the client may negotiate directly; VeNCryptAsync also uses them to
    /// pick a non-TLS subtype. Every value is below 256, so the byte casts on a chosen subtype lose
    /// nothing.
    /// </summary>
    static readonly HashSet<uint> ClientTypes =
    [
        1u, 2u, 6u, 16u, 22u, 30u, 113u
    ];

    public static async Task<RfbHandshakeResult> RunAsync(
        Stream client, Func<CancellationToken, Task<Stream>> connect,
        RfbHandshakeOptions options, CancellationToken token)
    {
        // The banner is reported through a callback because RunCoreAsync returns before the record
        // could otherwise carry it; only the first connection's banner is recorded.
        string? version = null;
        var result = await RunCoreAsync(client, connect, options, token,
            onVersion: v => version = v).ConfigureAwait(false);
        return result with { ServerVersion = version };
    }

    static async Task<RfbHandshakeResult> RunCoreAsync(
        Stream client, Func<CancellationToken, Task<Stream>> connect,
        RfbHandshakeOptions options, CancellationToken token, Action<string> onVersion)
    {
        // Requiring TLS while forbidding it can never succeed, so this is refused before any
        // connection is opened.
        if (options.RequireTls && !options.AllowTls)
            throw VncRelayException.EncryptionRequired(options.Host);
        // This method owns the server stream until it returns it; the catch at the bottom disposes
        // it on any failure.
        var server = await connect(token).ConfigureAwait(false);
        try
        {
            var serverVersion = await ReadServerAsync(server, 12, options, token).ConfigureAwait(false);
            if (!IsVersion(serverVersion))
                throw VncRelayException.NotRfb(options.Host, options.Port);
            onVersion(Text(serverVersion));
            // The server banner is forwarded unchanged so that the client answers with the version
            // it wants.
            await WriteAsync(client, serverVersion, token).ConfigureAwait(false);
            // The client read has no server timeout; only the caller's token can stop it.
            var clientVersion = await ReadExactAsync(client, 12, token).ConfigureAwait(false);
            if (!IsVersion(clientVersion))
                throw new VncRelayException(VncFailure.Other, L.T("La page a envoyé une version RFB invalide."));
            options.Log?.Invoke($"version RFB : serveur « {Text(serverVersion)} », client « {Text(clientVersion)} »");
            // Minor turns "RFB 003.003\n" into 3, which takes this path; "003.889" becomes 8 and
            // goes on to the security list.
            if (Minor(clientVersion) < 7)
            {
                // Below minor 7 the server decides the security type alone, so no VeNCrypt choice
                // can be made and required encryption is refused.
                if (options.RequireTls)
                    throw VncRelayException.EncryptionRequired(options.Host);
                // Past this point the rest of the exchange is left to the caller's relay over the
                // raw server stream.
                await WriteAsync(server, clientVersion, token).ConfigureAwait(false);
                return new RfbHandshakeResult(server, false, $"RFB 3.3, sans interposition");
            }
            // There are at most two passes: VeNCrypt is tried only on attempt 0, and attempt 1
            // either returns or throws.
            for (var attempt = 0; ; attempt++)
            {
                // The VeNCrypt byte has already been sent on the first connection, so a fallback
                // needs a fresh connection and a fresh banner; the client already has its banner,
                // so this one is not forwarded.
                if (attempt > 0)
                {
                    await server.DisposeAsync().ConfigureAwait(false);
                    server = await connect(token).ConfigureAwait(false);
                    var banner = await ReadServerAsync(server, 12, options, token).ConfigureAwait(false);
                    if (!IsVersion(banner))
                        throw VncRelayException.NotRfb(options.Host, options.Port);
                }
                await WriteAsync(server, clientVersion, token).ConfigureAwait(false);
                var count = (await ReadServerAsync(server, 1, options, token).ConfigureAwait(false))[0];
                // A count of zero is the server refusing; the empty list is passed on and whatever
                // the server sends next is left unread here.
                if (count == 0)
                {
                    await WriteAsync(client, new byte[] { 0 }, token).ConfigureAwait(false);
                    return new RfbHandshakeResult(server, false, "le serveur refuse la connexion");
                }
                var types = await ReadServerAsync(server, count, options, token).ConfigureAwait(false);
                options.Log?.Invoke("types de sécurité proposés : " + string.Join(", ", types));

                // The fallback below continues only on AnonymousTlsOnly, without required TLS, and
                // when the server offered some other type in ClientTypes.
                if (options.AllowTls && attempt == 0 && types.Contains(VeNCrypt))
                {
                    try
                    {
                        return await VeNCryptAsync(client, server, options, token).ConfigureAwait(false);
                    }
                    catch (VncRelayException fail) when (fail.Kind == VncFailure.AnonymousTlsOnly
                        && !options.RequireTls && types.Any(t => t != VeNCrypt && ClientTypes.Contains(t)))
                    {
                        options.Log?.Invoke("VeNCrypt sans certificat utilisable : repli sur les types simples du serveur");
                        continue;
                    }
                }
                // With RequireTls set, the earlier check guarantees AllowTls, and no fallback is
                // allowed, so reaching here means VeNCrypt was not offered.
                if (options.RequireTls)
                {
                    options.Log?.Invoke("chiffrement exigé : VeNCrypt absent des types proposés, connexion refusée");
                    throw VncRelayException.EncryptionRequired(options.Host);
                }
                // VeNCrypt is removed from the client's list because only this relay may negotiate
                // it.
                var shown = types.Where(t => t != VeNCrypt).ToArray();
                if (shown.Length == 0)
                    throw options.AllowTls
                        ? VncRelayException.NoSecurity(types.Select(t => (int)t))
                        : VncRelayException.AnonymousTlsOnly();
                await PresentAsync(client, shown, token).ConfigureAwait(false);
                var choice = (await ReadExactAsync(client, 1, token).ConfigureAwait(false))[0];
                // The choice is checked against the list shown to the client, then forwarded as
                // the client's own pick.
                if (!shown.Contains(choice))
                    throw new VncRelayException(VncFailure.Other,
                        L.T("La page a choisi un mode d'identification que le serveur n'a pas proposé."));
                await WriteAsync(server, new[] { choice }, token).ConfigureAwait(false);
                return new RfbHandshakeResult(server, false, $"sécurité {choice}, sans TLS");
            }
        }
        catch
        {
            // Covers every exception thrown after connecting, including those from VeNCryptAsync.
            await server.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<RfbHandshakeResult> VeNCryptAsync(
        Stream client, Stream server, RfbHandshakeOptions o, CancellationToken tk)
    {
        // Selects VeNCrypt, then agrees on version 0.2: the server must offer major 0 and minor 2
        // or higher, and must answer our 0.2 with a zero byte.
        await WriteAsync(server, new[] { VeNCrypt }, tk).ConfigureAwait(false);
        var version = await ReadServerAsync(server, 2, o, tk).ConfigureAwait(false);
        if (version[0] != 0 || version[1] < 2)
            throw new VncRelayException(VncFailure.Other, L.T("Version de VeNCrypt non prise en charge par l'app."));
        await WriteAsync(server, new byte[] { 0, 2 }, tk).ConfigureAwait(false);
        if ((await ReadServerAsync(server, 1, o, tk).ConfigureAwait(false))[0] != 0)
            throw VncRelayException.ServerClosed();
        var count = (await ReadServerAsync(server, 1, o, tk).ConfigureAwait(false))[0];
        // Each subtype is a 4-byte big-endian number, so a count of 3 reads 12 bytes.
        var raw = await ReadServerAsync(server, count * 4, o, tk).ConfigureAwait(false);
        var offered = new List<uint>(count);
        for (var i = 0; i < count; i++)
            offered.Add(BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(i * 4)));
        o.Log?.Invoke("sous-types VeNCrypt proposés : " + string.Join(", ", offered));

        // FirstOrDefault yields 0 when nothing matches, which serves as "no choice". Subtypes from
        // 260 to 262 are preferred, and they are the only ones that take the TLS branch.
        var chosen = offered.FirstOrDefault(s => s is >= 260 and <= 262);
        if (chosen == 0 && !o.RequireTls)
            chosen = offered.FirstOrDefault(s => ClientTypes.Contains(s));
        if (chosen == 0)
        {
            // The AnonymousTlsOnly exception is the one RunCoreAsync catches to retry on a fresh
            // connection with plain types.
            if (offered.Any(s => s is >= 257 and <= 259))
                throw VncRelayException.AnonymousTlsOnly();
            throw o.RequireTls
                ? VncRelayException.EncryptionRequired(o.Host)
                : VncRelayException.NoSecurity(offered.Select(s => (int)s));
        }
        var pick = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(pick, chosen);
        await WriteAsync(server, pick, tk).ConfigureAwait(false);

        Stream secured = server;
        var tls = chosen is >= 260 and <= 262;
        if (tls)
        {
            // After a TLS subtype the server sends one byte, and only 1 lets the handshake go on.
            if ((await ReadServerAsync(server, 1, o, tk).ConfigureAwait(false))[0] != 1)
                throw VncRelayException.TlsRefused(o.Host);
            // Without configured pins, an in-memory store is used, so any acceptance made here is
            // not kept beyond this object.
            var pins = o.Pins ?? new MemoryCertificatePins();
            // leaveInnerStreamOpen is false, so disposing ssl also disposes the server stream.
            var ssl = new SslStream(server, leaveInnerStreamOpen: false,
                delegate (object? _, X509Certificate? certificate, X509Chain? _, SslPolicyErrors errors)
                {
                    // Certificate acceptance is decided entirely by CertificateTrust.Validate,
                    // with this host, port and pin store.
                    return CertificateTrust.Validate(certificate, errors, o.Host, o.Port, pins, o.AskCertificate);
                });
            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = o.Host }, tk)
                    .ConfigureAwait(false);
            }
            catch (Exception err) when (err is System.Security.Authentication.AuthenticationException or IOException)
            {
                await ssl.DisposeAsync().ConfigureAwait(false);
                throw VncRelayException.TlsRefused(o.Host, err);
            }
            secured = ssl;
            o.Log?.Invoke($"TLS établi ({ssl.SslProtocol})");
        }
        // The client side stays unencrypted and sees a one-entry list: 260 is shown as type 1, 261
        // as type 2, 262 through a plain VeNCrypt exchange, and any other subtype as its own
        // number.
        switch (chosen)
        {
            case 260:
                await PresentAsync(client, new byte[] { 1 }, tk).ConfigureAwait(false);
                await ExpectAsync(client, 1, tk).ConfigureAwait(false);
                break;
            case 261:
                await PresentAsync(client, new byte[] { 2 }, tk).ConfigureAwait(false);
                await ExpectAsync(client, 2, tk).ConfigureAwait(false);
                break;
            case 262:
                await PlainThroughVeNCryptAsync(client, tk).ConfigureAwait(false);
                break;
            default:
                await PresentAsync(client, new[] { (byte)chosen }, tk).ConfigureAwait(false);
                await ExpectAsync(client, (byte)chosen, tk).ConfigureAwait(false);
                break;
        }
        return new RfbHandshakeResult(secured, tls,
            tls ? $"VeNCrypt, sous-type {chosen}, TLS" : $"VeNCrypt, sous-type {chosen}, sans TLS");
    }

    /// <summary>
    /// Plays a VeNCrypt server toward the client. It offers type 19, sends version 0.2 without
    /// checking the client's reply, and sends a zero ack. It then lists one subtype: bytes {1, 0,
    /// 0, 1, 0} are a count of 1 and the big-endian value 256. The client must pick that 256.
    /// </summary>
    static async Task PlainThroughVeNCryptAsync(Stream client, CancellationToken token)
    {
        await PresentAsync(client, new[] { VeNCrypt }, token).ConfigureAwait(false);
        await ExpectAsync(client, VeNCrypt, token).ConfigureAwait(false);
        await WriteAsync(client, new byte[] { 0, 2 }, token).ConfigureAwait(false);
        await ReadExactAsync(client, 2, token).ConfigureAwait(false);
        await WriteAsync(client, new byte[] { 0 }, token).ConfigureAwait(false);
        await WriteAsync(client, new byte[] { 1, 0, 0, 1, 0 }, token).ConfigureAwait(false);
        var picked = BinaryPrimitives.ReadUInt32BigEndian(await ReadExactAsync(client, 4, token).ConfigureAwait(false));
        if (picked != 256)
            throw new VncRelayException(VncFailure.Other,
                L.T("La page n'a pas choisi l'identification par utilisateur et mot de passe."));
    }

    /// <summary>
    /// Prefixes the list with its length: {2, 16} is written as {2, 2, 16}.
    /// </summary>
    static Task PresentAsync(Stream client, byte[] types, CancellationToken token)
        => WriteAsync(client, [(byte)types.Length, .. types], token);

    /// <summary>
    /// A one-entry list was presented, so any other byte from the client is a protocol error.
    /// </summary>
    static async Task ExpectAsync(Stream client, byte type, CancellationToken token)
    {
        if ((await ReadExactAsync(client, 1, token).ConfigureAwait(false))[0] != type)
            throw new VncRelayException(VncFailure.Other,
                L.T("La page a choisi un mode d'identification que le serveur n'a pas proposé."));
    }

    static async Task<byte[]> ReadServerAsync(Stream server, int count, RfbHandshakeOptions options,
        CancellationToken token)
    {
        // The linked source adds the server timeout on top of the caller's token. The filter lets
        // the caller's own cancellation pass through unchanged, so only the timer's cancellation
        // becomes a Timeout failure.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(options.ServerTimeout);
        try
        {
            return await ReadExactAsync(server, count, limit.Token, fromServer: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw VncRelayException.Timeout(options.Host, options.Port);
        }
    }

    internal static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken token, bool fromServer = false)
    {
        var buffer = new byte[count];
        var done = 0;
        // ReadAsync may return fewer bytes than asked, so this loops until the buffer is full; a
        // zero-byte read is end of stream.
        while (done < count)
        {
            int n;
            try
            {
                n = await stream.ReadAsync(buffer.AsMemory(done, count - done), token).ConfigureAwait(false);
            }
            catch (IOException) when (fromServer)
            {
                throw VncRelayException.ServerClosed();
            }
            if (n == 0)
                throw fromServer
                    ? VncRelayException.ServerClosed()
                    : new IOException("La page a fermé la connexion.");
            done += n;
        }
        return buffer;
    }

    static async Task WriteAsync(Stream stream, byte[] data, CancellationToken token)
    {
        await stream.WriteAsync(data, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts exactly "RFB ddd.ddd\n" with ASCII digits, as in "RFB 003.008\n".
    /// </summary>
    static bool IsVersion(byte[] v) =>
        v.Length == 12 && v[0] == 'R' && v[1] == 'F' && v[2] == 'B' && v[3] == ' ' && v[7] == '.' && v[11] == '\n'
        && v[4..7].All(b => b is >= 48 and <= 57)
        && v[8..11].All(b => b is >= 48 and <= 57);

    static int Minor(byte[] v)
    {
        var minor = (v[8] - '0') * 100 + (v[9] - '0') * 10 + (v[10] - '0');
        // Minors of 800 or more fold to 8: "003.889" gives 889, which returns 8.
        return minor < 800 ? minor : 8;
    }

    /// <summary>
    /// "RFB 003.008\n" becomes "RFB 003.008".
    /// </summary>
    static string Text(byte[] v) => System.Text.Encoding.ASCII.GetString(v).TrimEnd('\n');
}
