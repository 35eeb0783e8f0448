using System.Text;
using Priritro.Core.Sftp;

namespace Priritro.Core.Terminal;

/// <summary>
/// Lit /proc par le canal SFTP de la connexion du shell : sftp-server (ou l'internal-sftp de sshd)
/// tourne sous le même sshd que les shells. Un chemin absent ou refusé rend null ; une connexion
/// fermée remonte telle quelle.
/// </summary>
public sealed class SftpProcReader(SftpClient client) : IProcReader
{
    /// <summary>Au-delà, un fichier de /proc n'est pas lu plus loin (une ligne stat en fait 300).</summary>
    public const int ReadLimit = 65536;

    public Task<IReadOnlyList<string>?> ListAsync(string path, CancellationToken token) =>
        OrNull<IReadOnlyList<string>>(async () => (await client.ListAsync(path, token)).Select(e => e.Name).ToList());

    public Task<string?> ReadLinkAsync(string path, CancellationToken token) =>
        OrNull(() => client.ReadLinkAsync(path, token));

    /// <summary>La taille annoncée d'un fichier de /proc est 0 : la lecture va jusqu'à la fin, bornée.</summary>
    public Task<string?> ReadTextAsync(string path, CancellationToken token) =>
        OrNull(async () => Encoding.UTF8.GetString(await client.ReadSmallFileAsync(path, ReadLimit, token)));

    private static async Task<T?> OrNull<T>(Func<Task<T>> read) where T : class
    {
        try { return await read(); }
        catch (Exception e) when (e is SftpStatusException or SftpProtocolException) { return null; }
    }
}
