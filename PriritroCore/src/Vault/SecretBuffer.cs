using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Priritro.Core.Vault;

/// <summary>
/// Octets secrets (clés, mots de passe, contenu déchiffré) dans un tableau épinglé, effacé à la
/// libération. Le contenu n'apparaît jamais dans <see cref="ToString"/>.
/// </summary>
public sealed class SecretBuffer : IDisposable
{
    private byte[]? _bytes;

    private SecretBuffer(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        // Pinned, so the GC never leaves a stray copy of the secret behind when it compacts.
        _bytes = GC.AllocateArray<byte>(length, pinned: true);
    }

    /// <summary>Un tampon de <paramref name="length"/> octets à zéro.</summary>
    public static SecretBuffer Allocate(int length) => new(length);

    /// <summary>Une copie de <paramref name="data"/>.</summary>
    public static SecretBuffer CopyOf(ReadOnlySpan<byte> data)
    {
        var buffer = new SecretBuffer(data.Length);
        data.CopyTo(buffer._bytes);
        return buffer;
    }

    /// <summary>Une copie de <paramref name="data"/>.</summary>
    public static SecretBuffer CopyOf(byte[] data) => CopyOf((ReadOnlySpan<byte>)data);

    /// <summary><paramref name="length"/> octets aléatoires cryptographiques.</summary>
    public static SecretBuffer Random(int length)
    {
        var buffer = new SecretBuffer(length);
        RandomNumberGenerator.Fill(buffer._bytes);
        return buffer;
    }

    public int Length => Bytes.Length;

    public Span<byte> Span => Bytes;

    public ReadOnlySpan<byte> ReadOnlySpan => Bytes;

    private byte[] Bytes => _bytes ?? throw new ObjectDisposedException(nameof(SecretBuffer));

    public void Dispose()
    {
        if (_bytes is { } bytes) CryptographicOperations.ZeroMemory(bytes);
        _bytes = null;
    }

    /// <summary>La longueur seule : le contenu ne s'affiche jamais.</summary>
    public override string ToString() => _bytes is null ? "SecretBuffer (libéré)" : $"SecretBuffer ({_bytes.Length} octets)";
}

/// <summary>
/// Un <see cref="IBufferWriter{T}"/> pour écrire du JSON sensible : chaque tampon abandonné en
/// grandissant est effacé, et le dernier l'est à la libération.
/// </summary>
public sealed class ZeroingBufferWriter : IBufferWriter<byte>, IDisposable
{
    private byte[] _buffer;
    private int _written;

    public ZeroingBufferWriter(int initialCapacity)
        => _buffer = GC.AllocateArray<byte>(Math.Max(initialCapacity, 16), pinned: true);

    public ReadOnlySpan<byte> WrittenSpan => _buffer.AsSpan(0, _written);

    public void Advance(int count)
    {
        if (count < 0 || _written + count > _buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));
        _written += count;
    }

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
        Grow(sizeHint);
        return _buffer.AsMemory(_written);
    }

    public Span<byte> GetSpan(int sizeHint = 0)
    {
        Grow(sizeHint);
        return _buffer.AsSpan(_written);
    }

    private void Grow(int sizeHint)
    {
        var needed = _written + Math.Max(sizeHint, 1);
        if (needed <= _buffer.Length) return;
        var next = GC.AllocateArray<byte>(Math.Max(needed, _buffer.Length * 2), pinned: true);
        _buffer.AsSpan(0, _written).CopyTo(next);
        CryptographicOperations.ZeroMemory(_buffer);
        _buffer = next;
    }

    /// <summary>Une copie de ce qui a été écrit, à libérer par l'appelant.</summary>
    public SecretBuffer ToSecretBuffer() => SecretBuffer.CopyOf(WrittenSpan);

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_buffer);
        _written = 0;
    }
}
