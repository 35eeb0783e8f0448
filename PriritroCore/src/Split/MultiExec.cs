using System.Text;
using Priritro.Core.Terminal;

namespace Priritro.Core.Split;

/// Sends what is typed in one terminal to the others too, as if each window
/// had been given the same keys.
public static class MultiExec
{
	private const string PasteStart = "\x1b[200~";
	private const string PasteEnd = "\x1b[201~";

	public static IReadOnlyList<T> Targets<T>(IEnumerable<T> terminals, T source, Func<T, bool> isRunning)
		where T : class
		=> [.. terminals.Where(t => !ReferenceEquals(t, source) && isRunning(t))];

	/// Whether the line the cursor is on, up to the cursor, asks for a secret.
	public static bool IsAtSecretPrompt(TerminalScreen screen)
	{
		if (screen.IsAlternate || screen.CursorX <= 0) return false;
		return TerminalPrompts.IsSecretPrompt(screen.ScreenText(screen.CursorY, 0, screen.CursorX, true));
	}

	/// What a window typed needs on the others: its bracketed-paste markers dropped,
	/// focus reports dropped, and its Win32 input-mode keys turned into plain input.
	public static string ForBroadcast(string data)
	{
		if (data.Length == 0) return "";
		// The paste markers go; the other windows get the pasted text as if typed.
		if (data.Contains("\x1b[20", StringComparison.Ordinal))
			data = data.Replace(PasteStart, "").Replace(PasteEnd, "");
		if (data.Length == 0) return "";
		// A focus-in or focus-out report is dropped only when it is the whole input.
		if (data is "\x1b[I" or "\x1b[O") return "";
		// No Win32 input-mode key in it: it goes on as it is.
		if (!data.Contains("\x1b[", StringComparison.Ordinal) || !data.Contains('_')) return data;

		var sb = new StringBuilder(data.Length);
		for (var i = 0; i < data.Length; )
		{
			// An escape outside any key goes on verbatim: mouse reports and the
			// sequences a terminal already understands.
			if (data[i] == '\x1b' && i + 1 < data.Length && data[i + 1] == '['
				&& TryParseKey(data, i + 2, out var end, out var key))
			{
				// Key-up events send nothing, but their sequence is consumed either way.
				if (key.Down) AppendKey(sb, key);
				i = end;
			}
			else { sb.Append(data[i]); i++; }
		}
		return sb.ToString();
	}

	private static void AppendKey(StringBuilder sb, Key key)
	{
		// A repeat of 0 still sends the key once, and repeats above 64 are capped.
		var count = Math.Clamp(key.Repeat, 1, 64);
		var text = KeyText(key);
		if (text == null) return;
		for (var i = 0; i < count; i++) sb.Append(text);
	}

	private static string? KeyText(Key key)
	{
		// xterm's modifier parameter for the navigation keys and F1-F12 (1 plus shift,
		// alt and control), so ^Left still jumps a word in the windows that broadcast too.
		var modifier = 1 + (key.ShiftDown ? 1 : 0) + (key.Alt ? 2 : 0) + (key.Ctrl ? 4 : 0);
		// Example: Ctrl+Shift gives modifier 6, so Final('D') becomes ESC [1;6D and Code(3)
		// becomes ESC [3;6~.
		string Final(char final) => modifier == 1 ? $"\x1b[{final}" : $"\x1b[1;{modifier}{final}";
		string Code(int code) => modifier == 1 ? $"\x1b[{code}~" : $"\x1b[{code};{modifier}~";
		// Under a modifier the application-cursor alternative (SS3) is left behind.
		string SS3(char final) => modifier == 1 ? $"\x1bO{final}" : $"\x1b[1;{modifier}{final}";

		switch (key.VirtualKey)
		{
			case 0x26: return Final('A');
			case 0x28: return Final('B');
			case 0x27: return Final('C');
			case 0x25: return Final('D');
			case 0x24: return Final('H');
			case 0x23: return Final('F');
			case 0x2D: return Code(2);
			case 0x2E: return Code(3);
			case 0x21: return Code(5);
			case 0x22: return Code(6);
			default:
				// The first four of this range go as SS3 P to S. The other eight go as ESC [n~
				// with n from the table, which skips 16 and 22. Example: 0x74 with Ctrl gives ESC
				// [15;5~.
				if (key.VirtualKey is >= 0x70 and <= 0x7B) return key.VirtualKey <= 0x73 ? SS3((char)('P' + key.VirtualKey - 0x70)) : Code(new[] { 15, 17, 18, 19, 20, 21, 23, 24 }[key.VirtualKey - 0x74]);
				// Shift+Tab: reverse-tab, not a Tab with Shift in it.
				if (key.VirtualKey == 0x09 && key.ShiftDown && !key.Ctrl && !key.Alt) return "\x1b[Z";
				// Control+Space: the NUL a tty reads.
				if (key.VirtualKey == 0x20 && key.Ctrl && !key.Alt) return "\0";
				if (TerminalKeyRouting.IsDeleteWordKey(key.VirtualKey, key.Ctrl, key.ShiftDown, key.Alt))
					return TerminalKeyRouting.DeleteWordInput(false);
				if (key.Char == 0) return null;
				// Backspace goes as DEL, as a terminal sends it.
				if (key.VirtualKey == 0x08 && key.Char == 0x08 && !key.Ctrl) return key.Alt ? "\x1b\x7f" : "\x7f";
				// ConvertFromUtf32 throws on surrogates and on values outside 0..0x10FFFF. So a
				// lone surrogate goes as that one UTF-16 unit, and anything out of range goes as
				// '?'.
				var text = key.Char is >= 0xD800 and <= 0xDFFF ? ((char)key.Char).ToString()
					: char.ConvertFromUtf32(key.Char is >= 0 and <= 0x10FFFF ? key.Char : '?');
				// Alt alone prefixes ESC; with Ctrl too it is AltGr, and the character goes on as it is.
				return key.Alt && !key.Ctrl ? "\x1b" + text : text;
		}
	}

	/// Win32-input-mode control-state bits.
	private const int RightAlt = 0x0001, LeftAlt = 0x0002, RightCtrl = 0x0004, LeftCtrl = 0x0008, Shift = 0x0010;

	private readonly record struct Key(int VirtualKey, int Char, bool Down, int State, int Repeat)
	{
		public bool Ctrl => (State & (LeftCtrl | RightCtrl)) != 0;
		public bool Alt => (State & (LeftAlt | RightAlt)) != 0;
		public bool ShiftDown => (State & Shift) != 0;
	}

	/// "ESC [ Vk ; Sc ; Uc ; Kd ; Cs ; Rc _".
	private static bool TryParseKey(string data, int start, out int end, out Key key)
	{
		end = start;
		key = default;
		Span<int> fields = stackalloc int[6];
		var count = 0;
		var value = 0;
		var has = false;
		// A key is sought only within 40 characters. An ESC [ that reaches no '_' by then is
		// passed on as ordinary text.
		for (var i = start; i < data.Length && i < start + 40; i++)
		{
			var ch = data[i];
			// The cap at 1,000,000 keeps a long run of digits from overflowing int.
			if (ch is >= '0' and <= '9') { value = Math.Min(value * 10 + ch - '0', 1000000); has = true; continue; }
			// Any other character, such as the final letter of another CSI sequence, means this is
			// not a key.
			if (ch is not ';' and not '_') return false;
			if (count >= 6) return false;
			fields[count++] = has ? value : 0;
			value = 0; has = false;
			if (ch != '_') continue;
			end = i + 1;
			// Missing fields default to no character, key up (so the key is dropped), no modifiers
			// and a repeat of 1. The second field is never read. Example: ESC [65;30;97;1;0;1_ is
			// one key-down of 'a'.
			key = new Key(fields[0], count > 2 ? fields[2] : 0, count > 3 && fields[3] == 1, count > 4 ? fields[4] : 0, count > 5 ? fields[5] : 1);
			return true;
		}
		return false;
	}
}
