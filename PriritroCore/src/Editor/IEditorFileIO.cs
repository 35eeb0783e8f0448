namespace Priritro.Core.Editor;

/// <summary>Canal de lecture et d'écriture d'un fichier ouvert dans l'éditeur, local ou distant.</summary>
public interface IEditorFileIO
{
    /// <summary>Contenu et date de modification ; au-delà de <paramref name="limit"/> octets, <see cref="FileTooLargeException"/>.</summary>
    Task<(byte[] Data, DateTimeOffset? Modified)> ReadAsync(long limit, CancellationToken token = default);

    /// <summary>Écrit le contenu et rend la nouvelle date de modification.</summary>
    Task<DateTimeOffset?> WriteAsync(byte[] data, CancellationToken token = default);

    /// <summary>Date de modification actuelle, null si le fichier n'existe pas.</summary>
    Task<DateTimeOffset?> ModifiedAsync(CancellationToken token = default);
}
