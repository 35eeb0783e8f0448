using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Controls;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

/// <summary> Moves edit-box secrets out as UTF-8 bytes, never as an immutable string. </summary>
/// <remarks>
/// <c>PasswordBox</c> keeps the real secret in a <c>SecureString</c>. Reading its
/// <c>Password</c> property hands back a string the garbage collector owns, whose bytes
/// no one scrubs — which is how secrets end up living longer than anyone wanted.
///
/// Here the characters live only inside one deterministic block. A pinned global
/// allocation receives the <c>SecureString</c> contents, the object <c>Encoding.UTF8.GetBytes</c>
/// would have returned becomes a <see cref="SecretBuffer"/> wiped on disposal, and the scratch
/// block is zero-freed in the <c>finally</c> that always runs.
///
/// </remarks>
public static class SecureInput
{
    /// <summary> Account passphrase: one line, no trimming — a password may end in spaces. </summary>
    public static SecretBuffer PasswordBytes(PasswordBox box) =>
        WithChars(box, chars => Priritro.Core.Vault.PasswordBytes.FromChars(chars));

    /// <summary> Recovery key: dashes, line breaks and stray spaces are formatting, not key text. </summary>
    public static SecretBuffer RecoveryKeyBytes(PasswordBox box) =>
        WithChars(box, chars => RecoveryKey.Decode(chars));

    /// <summary> Character count without materialising one, for enabling submit buttons. </summary>
    public static int VisibleLength(PasswordBox box) =>
        WithChars(box, chars => Priritro.Core.Vault.PasswordBytes.VisibleLength(chars));

    /// <summary> Counts a recovery key's characters only after removing every caller-facing grouping character. </summary>
    public static int RecoveryKeyLength(PasswordBox box) =>
        WithChars(box, chars =>
        {
            int count = 0;
            foreach (char character in chars)
            {
                // Grouping characters are skipped, so "ab-cd\r\n" counts 4.
                bool ignored = character is '-' or ' ' or '\t' or '\r' or '\n';
                if (!ignored)
                    count++;
            }
            return count;
        });

    /// <summary> True if two boxes hold the same text, without forming a string on the heap. </summary>
    public static bool SameText(PasswordBox a, PasswordBox b)
    {
        // Both buffers are disposed on every exit, including when reading the second box throws.
        using var first = PasswordBytes(a);
        using var second = PasswordBytes(b);
        // Different lengths give false; for equal lengths the time does not depend on where the
        // bytes differ.
        return CryptographicOperations.FixedTimeEquals(first.ReadOnlySpan, second.ReadOnlySpan);
    }

    private static unsafe T WithChars<T>(PasswordBox box, CharsFunc<T> use)
    {
        using System.Security.SecureString secure = box.SecurePassword;
        // The characters go to unmanaged memory the collector never moves or copies, so they can
        // be zeroed.
        nint pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            // The span points into that block, which is freed on return, so the result must not
            // refer to it. secure.Length counts chars without the terminator.
            return use(new ReadOnlySpan<char>((void*)pointer, secure.Length));
        }
        finally
        {
            // Zeroes the block before freeing it, even when use throws.
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }

    private delegate T CharsFunc<out T>(ReadOnlySpan<char> chars);
}
