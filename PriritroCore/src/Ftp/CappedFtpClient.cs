using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Helpers;
using Priritro.Core.Localization;
using Priritro.Core.Sftp;

namespace Priritro.Core.Ftp;

/// <summary>
/// An FTP client that reports how many transactions its TLS session has used against the
/// configured limit, and reads listings with caps on their size and entry count.
/// </summary>
internal sealed class CappedFtpClient(string host, string user, string pass, int port, FtpConfig config) :
    AsyncFtpClient(host, user, pass, port, config, null)
{
    public const int MaximumListingBytes = 16 * 1024 * 1024;

    public int Transactions => m_stream?.SslSessionLength ?? 0;

    public bool NearSessionLimit(int margin = 60) =>
        Config.SslSessionLength > 0 && Transactions >= Config.SslSessionLength - margin;

    /// <summary>
    /// Reads one listing into memory, refusing more than MaximumListingBytes, and parses it
    /// line by line with the client's encoding.
    /// </summary>
    public async Task<List<FtpListItem>> CappedListingAsync(string path, int maximumEntries, CancellationToken token)
    {
        var machine = HasFeature(FtpCapability.MLST);
        var command = (machine ? "MLSD " : "LIST -a ") + path;
        await SetDataTypeNoLockAsync(Config.ListingDataType, token);
        var raw = new MemoryStream();
        var stream = await OpenDataStreamAsync(command, 0, token);
        var complete = false;
        try
        {
            var buffer = new byte[64 * 1024];
            for (; ; )
            {
                var read = await stream.ReadAsync(buffer, token);
                if (read == 0)
                {
                    break;
                }
                if (raw.Length + read > MaximumListingBytes)
                {
                    throw new SftpStatusException(SftpStatus.Failure, L.T("réponse du serveur FTP trop volumineuse (plus de 16 Mio) : ouvrez un sous-dossier"), path);
                }
                raw.Write(buffer, 0, read);
            }
            complete = true;
        }
        finally
        {
            if (complete)
            {
                await ((FtpSocketStream)stream).CloseAsync(token);
            }
            else
            {
                try
                {
                    await stream.DisposeAsync();
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or
                    TimeoutException or System.Net.Sockets.SocketException or FtpException)
                {
                }
            }
        }
        return Parse(path, raw.GetBuffer().AsSpan(0, (int)raw.Length), machine, maximumEntries);
    }

    private List<FtpListItem> Parse(string path, ReadOnlySpan<byte> data, bool machine, int maximumEntries)
    {
        var parser = new FtpListParser(this);
        parser.Init(ServerOS, Config.ListingParser);
        var items = new List<FtpListItem>();
        while (data.Length > 0)
        {
            var newline = data.IndexOf((byte)'\n');
            var line = newline < 0 ? data : data[..newline];
            data = newline < 0 ? [] : data[(newline + 1)..];
            if (line.Length > 0 && line[^1] == '\r')
            {
                line = line[..^1];
            }
            var decoded = Encoding.GetString(line);
            if (string.IsNullOrWhiteSpace(decoded))
            {
                continue;
            }
            if (parser.ParseSingleLine(path, decoded, Capabilities, machine) is { } item)
            {
                items.Add(item);
                if (items.Count > maximumEntries)
                {
                    throw new SftpStatusException(SftpStatus.Failure, L.F("plus de %lld éléments dans ce dossier : ouvrez un sous-dossier", maximumEntries), path);
                }
            }
        }
        return items;
    }
}
