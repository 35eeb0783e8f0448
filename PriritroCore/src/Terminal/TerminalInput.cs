using System.Text;

namespace Priritro.Core.Terminal;

/// <summary>
/// Folds win32-input-mode key sequences (<c>ESC [ Vk;Sc;Uc;Kd;Cs;Rc _</c>)
/// back into the plain characters they stand for. Key-ups and bare modifier
/// and lock keys produce nothing; other non-text keys become a lone Escape.
/// </summary>
public static class TerminalInput
{
    /// <summary>What a pressed key without a character turns into.</summary>
    public const char OtherKey = (char)0x1B;

    public static string Decode(string data)
    {
        // Without both ESC [ and '_' no sequence can be complete, so the input comes back
        // unchanged.
        if (!data.Contains("\x1b[", StringComparison.Ordinal) || !data.Contains('_'))
        {
            return data;
        }
        var result = new StringBuilder(data.Length);
        for (var i = 0; i < data.Length;)
        {
            // Anything that does not parse passes through one char at a time, so other escape
            // sequences survive.
            if (data[i] == '\x1b' && i + 1 < data.Length && data[i + 1] == '['
                && TryParse(data, i + 2, out var end, out var key))
            {
                if (key.Down)
                {
                    if (key.Char != 0)
                    {
                        // A repeat count of 0 still types the character once.
                        result.Append((char)key.Char, Math.Max(1, key.Repeat));
                    }
                    else if (key.VirtualKey is not (0x10 or 0x11 or 0x12 // shift, control, alt
                        or 0x14 or 0x90 or 0x91       // caps, num and scroll lock
                        or 0x5B or 0x5C               // the Windows keys
                        or (>= 0xA0 and <= 0xA5)))    // left and right shift, control, alt
                    {
                        result.Append(OtherKey);
                    }
                }
                // Key-ups and modifier keys are consumed along with the rest.
                i = end;
            }
            else
            {
                result.Append(data[i]);
                i++;
            }
        }
        return result.ToString();
    }

    internal readonly record struct Key(int VirtualKey, int Char, bool Down, int Repeat,
                                        int ControlState = 0);

    /// <summary>Parses the parameters of a win32-input-mode sequence after its
    /// <c>ESC [</c>, up to the final <c>_</c>. False when anything else
    /// appears first, or when there are too many parameters.</summary>
    internal static bool TryParse(string data, int start, out int end, out Key key)
    {
        end = start;
        key = default;
        // Six slots: Vk, Sc, Uc, Kd, Cs, Rc.
        Span<int> parameters = stackalloc int[6];
        var count = 0;
        var value = 0;
        var gotDigits = false;
        // The scan stops after 40 chars; a longer run reads as not a sequence and is left as text.
        for (var i = start; i < data.Length && i < start + 40; i++)
        {
            var c = data[i];
            if (c is >= '0' and <= '9')
            {
                // The cap keeps a long run of digits from overflowing int.
                value = Math.Min(value * 10 + (c - '0'), 1_000_000);
                gotDigits = true;
            }
            else if (c is ';' or '_')
            {
                if (count >= 6)
                {
                    return false;
                }
                // An empty parameter counts as 0.
                parameters[count++] = gotDigits ? value : 0;
                value = 0;
                gotDigits = false;
                if (c == '_')
                {
                    end = i + 1;
                    // Missing fields default: "65;30;97;1_" gives char 97, down, repeat 1, control
                    // state 0; without a fourth field the key reads as up.
                    key = new Key(
                        parameters[0],
                        count > 2 ? parameters[2] : 0,
                        count > 3 && parameters[3] == 1,
                        count > 5 ? parameters[5] : 1,
                        count > 4 ? parameters[4] : 0);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        // Ran out of input or of the 40-char window before '_'.
        return false;
    }
}
