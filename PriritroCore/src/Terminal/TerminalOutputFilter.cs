using System;
using System.Linq;
using System.Text;

namespace Priritro.Core.Terminal;

/// <summary>
/// Parser state lives in fields and carries over between calls, so one instance serves one output
/// stream and a sequence split across two chunks is finished by the next call. Header bytes still
/// being classified when a chunk ends are emitted by a later call.
/// </summary>
public sealed class TerminalOutputFilter
{
    // ECMA-48 string sequences (OSC, DCS, APC, PM, SOS) can carry any number
    // of parameter bytes, which would make them unbounded to hold. Every
    // target this filter names fits within this window.
    public const int HeaderLimit = 32;

    private const char Esc = '\x1b';
    private const char Bel = '\x07';
    private const char Can = '\x18';
    private const char Sub = '\x1a';
    private const char St8 = '\x9c';

    /// <summary>
    /// Ground is plain text, Esc follows an ESC, Header holds a string's opening, Drop swallows a
    /// string, and Control and String pass a sequence through to its end.
    /// </summary>
    private enum Mode { Ground, Esc, Header, Drop, Control, String }
    private enum Kind { Dcs, Apc, Osc, Sos }
    private enum Verdict { Drop, Pass, Undecided }

    /// <summary>
    /// Compared with the OSC body after controls and leading zeros are removed; a body starting
    /// with any entry is dropped.
    /// </summary>
    private static readonly string[] OscTargets = { "1337;File", "1337;MultipartFile", "52;" };

    private static readonly char[] Introducers = { Esc, '\x90', '\x98', '\x9d', '\x9e', '\x9f' };

    private Mode _mode;
    private readonly StringBuilder _held = new();
    private Kind _kind;
    private bool _sawEsc;
    private bool _csi;

    public string Filter(string input)
    {
        var output = new StringBuilder(input.Length);
        var i = 0;
        while (i < input.Length)
        {
            if (_mode == Mode.Ground)
            {
                // Everything between two ESC characters or raw C1 introducers is emitted
                // unchanged, so output cost is linear in input length.
                var esc = input.IndexOfAny(Introducers, i);
                if (esc < 0)
                {
                    output.Append(input, i, input.Length - i);
                    break;
                }
                output.Append(input, i, esc - i);
                if (input[esc] != Esc)
                {
                    // Step's Ground case opens the string a raw C1 introducer starts.
                    Step(input[esc], output);
                    i = esc + 1;
                    continue;
                }
                // The ESC is not written yet; the Esc case emits it with the next character once
                // that character shows what the sequence is, even if it arrives in the next call.
                _mode = Mode.Esc;
                i = esc + 1;
                continue;
            }

            Step(input[i], output);
            i++;
        }
        return output.ToString();
    }

    // An 8-bit C1 code arriving raw acts as its own introducer and opens a
    // string.
    private static bool IsC1Introducer(char c)
    {
        return c is '\x90' or '\x98' or '\x9d' or '\x9e' or '\x9f';
    }

    private void Step(char c, StringBuilder output)
    {
        switch (_mode)
        {
            case Mode.Ground:
                if (c == Esc)
                {
                    _mode = Mode.Esc;
                    break;
                }
                // A raw C1 introducer opens the same string as ESC and its 7-bit final (0x9D as
                // ESC ]), and is passed on as it came.
                switch (c)
                {
                    case '\x90':
                        Begin(Kind.Dcs, c);
                        return;
                    case '\x9f':
                        Begin(Kind.Apc, c);
                        return;
                    case '\x9d':
                        Begin(Kind.Osc, c);
                        return;
                    case '\x98':
                    case '\x9e':
                        output.Append(c);
                        _mode = Mode.String;
                        _kind = Kind.Sos;
                        return;
                }
                output.Append(c);
                break;

            case Mode.Esc:
                // ECMA-48 intermediates span 0x20-0x2F, which includes the
                // SPACE reached by ESC SP ST.
                switch (c)
                {
                    case Esc:
                        // ESC ESC follows no introducer this filter knows.
                        output.Append(Esc);
                        break;
                    case Can:
                    case Sub:
                        // CAN and SUB abort: the ESC that began the sequence is
                        // flushed rather than filtered as though a final byte had
                        // arrived.
                        output.Append(Esc).Append(c);
                        _mode = Mode.Ground;
                        break;
                    case 'P':
                        Begin(Kind.Dcs, c);
                        break;
                    case '_':
                        Begin(Kind.Apc, c);
                        break;
                    case ']':
                        Begin(Kind.Osc, c);
                        break;
                    case 'X':
                    case '^':
                        // SOS and PM pass without being held or classified; only DCS, APC and OSC
                        // are checked.
                        output.Append(Esc).Append(c);
                        _mode = Mode.String;
                        _kind = Kind.Sos;
                        break;
                    case '[':
                        output.Append(Esc).Append(c);
                        _mode = Mode.Control;
                        _csi = true;
                        break;
                    case >= ' ' and <= '/':
                        output.Append(Esc).Append(c);
                        _mode = Mode.Control;
                        _csi = false;
                        break;
                    default:
                        if (IsC1Introducer(c))
                        {
                            _mode = Mode.Ground;
                            break;
                        }
                        if (c < ' ')
                        {
                            // Other C0 controls act in place and leave the
                            // sequence open.
                            output.Append(c);
                            break;
                        }
                        // DEL is discarded and the ESC stays pending.
                        if (c == '\x7f') break;
                        // Any other byte is the final of a two-character escape and passes with
                        // its ESC.
                        output.Append(Esc).Append(c);
                        _mode = Mode.Ground;
                        break;
                }
                break;

            case Mode.Header:
                Header(c, output);
                break;

            case Mode.Drop:
                // A 7-bit tunnel presents the terminator as ESC \, which
                // arrives in two steps rather than the one its 8-bit form takes.
                if (_sawEsc)
                {
                    _sawEsc = false;
                    if (c == '\\')
                    {
                        _mode = Mode.Ground;
                    }
                    else
                    {
                        // Any other byte ends the dropped string and is read as following a fresh
                        // ESC, so a new sequence can start at once.
                        _mode = Mode.Esc;
                        Step(c, output);
                    }
                    break;
                }
                if (c == Esc)
                {
                    _sawEsc = true;
                    break;
                }
                // BEL ends the string for every kind except DCS. Nothing of a dropped string is
                // emitted, its terminator included.
                if (c is St8 or Can or Sub || (c == Bel && _kind != Kind.Dcs))
                {
                    _mode = Mode.Ground;
                }
                break;

            case Mode.Control:
                // The ESC is withheld and starts a new sequence; what this one emitted so far
                // stays in the output.
                if (c == Esc)
                {
                    _mode = Mode.Esc;
                    break;
                }
                if (c is Can or Sub or St8)
                {
                    output.Append(c);
                    _mode = Mode.Ground;
                    break;
                }
                if (IsC1Introducer(c))
                {
                    break;
                }
                // CSI ends on a final byte 0x40-0x7E, an escape with intermediates on 0x30-0x7E;
                // other bytes are parameters or intermediates and pass. In ESC [ 3 1 m, '3' and
                // '1' pass and 'm' ends it.
                if (_csi && c is >= '@' and <= '~')
                {
                    output.Append(c);
                    _mode = Mode.Ground;
                    break;
                }
                if (!_csi && c is >= '0' and <= '~')
                {
                    output.Append(c);
                    _mode = Mode.Ground;
                    break;
                }
                output.Append(c);
                break;

            case Mode.String:
                // ESC \ closing a passed string is written by the Esc case's two-character branch,
                // which also returns to Ground.
                if (c == Esc)
                {
                    _mode = Mode.Esc;
                    break;
                }
                if (c is Can or Sub or St8)
                {
                    output.Append(c);
                    _mode = Mode.Ground;
                    break;
                }
                if (c == Bel && _kind != Kind.Dcs)
                {
                    output.Append(c);
                    _mode = Mode.Ground;
                    break;
                }
                if (IsC1Introducer(c))
                {
                    break;
                }
                output.Append(c);
                break;
        }
    }

    // The string's opening bytes are held and classified before anything is
    // passed, because the answer can still be Drop at the last byte.
    private void Begin(Kind kind, char introducer)
    {
        // ESC and the introducer, or a raw C1 introducer alone, are kept so Flush can emit the
        // sequence exactly as received.
        _held.Clear();
        if (introducer < '\x80') _held.Append(Esc);
        _held.Append(introducer);
        _kind = kind;
        _mode = Mode.Header;
    }

    private void Header(char c, StringBuilder output)
    {
        if (c == Esc)
        {
            // A new sequence's ESC arrived before anything decided this one,
            // so the held bytes pass rather than waiting on a terminator.
            Flush(output);
            // Flush leaves the mode at String; this overrides it so the ESC is read as a new
            // introducer.
            _mode = Mode.Esc;
            return;
        }
        // A string ending while still undecided names no target, so it passes whole before its
        // terminator: ESC ] 5 BEL emits all four characters.
        if (c is Can or Sub or St8)
        {
            Flush(output);
            output.Append(c);
            _mode = Mode.Ground;
            return;
        }
        if (c == Bel && _kind != Kind.Dcs)
        {
            Flush(output);
            output.Append(c);
            _mode = Mode.Ground;
            return;
        }
        if (IsC1Introducer(c))
        {
            _held.Clear();
            _mode = Mode.Drop;
            // Drop reads this flag, so one left from an earlier string must not end this one at
            // once.
            _sawEsc = false;
            return;
        }

        _held.Append(c);
        // Classify sees only the body after ESC and the introducer (or the raw C1 introducer),
        // and rereads it whole after every added character.
        var opening = _held[0] == Esc ? 2 : 1;
        switch (Classify(_kind, _held.ToString(opening, _held.Length - opening)))
        {
            case Verdict.Drop:
                _held.Clear();
                _mode = Mode.Drop;
                _sawEsc = false;
                break;
            case Verdict.Pass:
                Flush(output);
                break;
            case Verdict.Undecided:
                // The held text counts ESC and the introducer, so a body still undecided at 31
                // characters (32 after a raw C1 introducer) is dropped. The longest target needs
                // 2 + 8 zeros + 18 = 28, within the limit.
                if (_held.Length > HeaderLimit)
                {
                    _held.Clear();
                    _mode = Mode.Drop;
                    _sawEsc = false;
                }
                break;
        }
    }

    private void Flush(StringBuilder output)
    {
        output.Append(_held);
        _held.Clear();
        _mode = Mode.String;
    }

    /// <summary>
    /// Pass and Drop are final; Undecided asks for another character.
    /// </summary>
    private static Verdict Classify(Kind kind, string body)
    {
        switch (kind)
        {
            case Kind.Dcs:
                foreach (var c in body)
                {
                    // Controls and parameter bytes 0x30-0x3F are skipped and the first other byte
                    // decides: "0;1;8q" is dropped, "$q" passes because '$' comes first.
                    if (c < ' ' || c == 127 || c is >= '0' and <= '?') continue;
                    return c is 'q' ? Verdict.Drop : Verdict.Pass;
                }
                return Verdict.Undecided;
            case Kind.Apc:
                foreach (var c in body)
                {
                    if (c < ' ' || c == 127) continue;
                    // Only 'G' as the first printable byte drops an APC, so "Gf=100" is dropped.
                    return c is 'G' ? Verdict.Drop : Verdict.Pass;
                }
                return Verdict.Undecided;
            case Kind.Osc:
                // NUL may be ignored anywhere in the string, so "\x1b]\x0052;"
                // opens the same clipboard write.
                var osc = new string(body.Where(c => c >= ' ' && c != 127).ToArray());
                // Leading zeros do not change the number, so "0052;" is the
                // same clipboard write; a long run of them is dropped outright.
                var zeros = osc.TakeWhile(c => c == '0').Count();
                if (zeros > 8) return Verdict.Drop;
                osc = osc[zeros..];
                // Nothing but zeros so far: the number is not complete yet.
                if (osc.Length == 0) return Verdict.Undecided;
                // Undecided while still a prefix of a target: "\x1b]133" is
                // not an image, "\x1b]13" is not yet one either. Deciding
                // before the numeral is complete would pass it.
                foreach (var target in OscTargets)
                {
                    if (osc.StartsWith(target, StringComparison.Ordinal)) return Verdict.Drop;
                    // A prefix of an earlier entry returns before later entries are tried; no
                    // entry is a prefix of another, so their order does not change the result.
                    if (target.StartsWith(osc, StringComparison.Ordinal)) return Verdict.Undecided;
                }
                return Verdict.Pass;
        }
        return Verdict.Pass;
    }
}
