using System.Text;

namespace Priritro.Core.Telnet;

/// <summary>
/// Option negotiation only (RFC 854/858/1073/1091/1572). Everything the terminal sees is
/// the raw stream this class passed through untouched apart from IAC sequences and the NUL
/// after a CR; the options that shape the session are ECHO, SUPPRESS-GO-AHEAD, NAWS, TTYPE
/// and NEW-ENVIRON.
/// Pure: bytes in, bytes out, so the state machine is exercised without a socket.
/// </summary>
public sealed class TelnetProtocol
{
    #region TelnetProtocol

    #region commands, RFC 854
    public const byte Se = 240, Nop = 241;
    public const byte Sb = 250, Will = 251, Wont = 252, Do = 253, Dont = 254, Iac = 255;
    #endregion

    #region options
    public const byte OptEcho = 1;
    public const byte OptSuppressGoAhead = 3;   // RFC 858
    public const byte OptTerminalType = 24;     // RFC 1091
    public const byte OptNaws = 31;             // RFC 1073
    public const byte OptNewEnviron = 39;       // RFC 1572
    #endregion
    #region environment sub-negotiation verbs/types
    private const byte Is = 0, Send = 1, EnvVar = 0, EnvValue = 1;
    #endregion
    #region limits

    /// <summary>
    /// Longest sub-negotiation we accept. IAC is doubled when data, so anything legitimate
    /// is shorter; without a cap a server that opens SB and never closes grows memory.
    /// </summary>
    public const int MaxSubnegotiation = 512;

    /// <summary>No server has a legitimate reason to provoke this many negotiations.</summary>
    public const int MaxReplies = 1000;
    #endregion
    #region state
    /// <summary>What the remote end terminal is told we are.</summary>
    public const string TerminalType = "xterm-256color";

    private State _state;
    private byte _verb;
    /// <summary>
    /// Indexed by option byte, so 256 entries cover every possible option.
    /// </summary>
    private readonly bool[] _remote = new bool[256];
    private readonly bool[] _local = new bool[256];
    private readonly List<byte> _sub = new(MaxSubnegotiation);
    private bool _subOverflow;
    /// <summary>
    /// The 80x24 defaults are what a first DO NAWS reports if no resize came before it.
    /// </summary>
    private int _columns = 80, _rows = 24, _replies;
    private readonly string _user;
    #endregion
    #endregion

    /// <summary>A user name fit for USER, empty when none is configured or it is unfit to send.</summary>
    public TelnetProtocol(string user = "") => _user =
        user.Length > 0 && user.All(c => c >= ' ' && c != 127) && Encoding.UTF8.GetByteCount(user) <= 255
            ? user : "";

    /// <summary>The remote end echoes, so ours must not.</summary>
    public bool RemoteEcho => _remote[OptEcho];

    /// <summary>The size goes out as a negotiation; afterwards every resize is a command.</summary>
    public bool SendsWindowSize => _local[OptNaws];

    /// <summary>Negotiation replies sent this session, counted against <see cref="MaxReplies" />.</summary>
    public int Replies => _replies;

    /// <summary>
    /// One received span: terminal data on <paramref name="data" />, negotiation answers on
    /// <paramref name="reply" />. A negotiation split across reads is carried into the next
    /// call by the state machine rather than half-answered here.
    /// </summary>
    public void Receive(ReadOnlySpan<byte> input, List<byte> data, List<byte> reply)
    {
        foreach (var b in input)
        {
            switch (_state)
            {
                case State.Data:
                    if (b == Iac)
                        _state = State.Iac;
                    else
                    {
                        data.Add(b);
                        // A CR moves to the Cr state so that a NUL following it is dropped rather
                        // than passed to the terminal.
                        if (b == '\r')
                            _state = State.Cr;
                    }
                    break;
                case State.Cr:
                    // RFC 854: CR is only ever followed by LF or NUL.
                    _state = State.Data;
                    // Any byte other than NUL, IAC included, is handled as ordinary data. The
                    // state is already reset so the goto sees Data.
                    if (b != 0)
                        goto case State.Data;
                    break;
                case State.Iac:
                    switch (b)
                    {
                        case Iac:
                            data.Add(Iac);
                            _state = State.Data;
                            break;
                        case Will or Wont or Do or Dont:
                            _verb = b;
                            _state = State.Option;
                            break;
                        case Sb:
                            _sub.Clear();
                            _subOverflow = false;
                            // A sub-negotiation takes its option from the first byte collected,
                            // not from _verb.
                            _verb = 0;
                            _state = State.Sub;
                            break;
                        default:
                            // NOP, GA and the other two-byte commands carry nothing the user sees.
                            _state = State.Data;
                            break;
                    }
                    break;
                case State.Option:
                    Negotiate(_verb, b, reply);
                    _state = State.Data;
                    break;
                case State.Sub:
                    if (b == Iac)
                        _state = State.SubIac;
                    else
                        AddSub(b);
                    break;
                case State.SubIac:
                    if (b == Iac)
                    {
                        AddSub(Iac);
                        _state = State.Sub;
                    }
                    else if (b == Se)
                    {
                        Subnegotiation(reply);
                        _state = State.Data;
                    }
                    else
                        _state = State.Sub;   // a malformed byte; keep going rather than desync
                    break;
            }
        }
    }

    private void AddSub(byte b)
    {
        // Past 512 bytes, further bytes are dropped and the flag is set. The whole sub-negotiation
        // is then ignored, yet parsing stays in step until IAC SE.
        if (_sub.Count < MaxSubnegotiation)
            _sub.Add(b);
        else
            _subOverflow = true;
    }

    /// <summary>The options we agree to enable, on our side or the remote end's.</summary>
    private bool Accepts(byte option, bool local) =>
        local
            ? option is OptSuppressGoAhead or OptTerminalType or OptNaws || (option == OptNewEnviron && _user.Length > 0)
            : option is OptEcho or OptSuppressGoAhead;

    /// <summary>
    /// RFC 1143, the part that matters: agree only when the state changes and only to
    /// something we support; refuse the rest.
    /// </summary>
    private void Negotiate(byte verb, byte option, List<byte> reply)
    {
        switch (verb)
        {
            case Will:
                if (!Accepts(option, local: false))
                    Reply(reply, Dont, option);
                else if (!_remote[option])
                {
                    _remote[option] = true;
                    Reply(reply, Do, option);
                }
                break;
            case Wont:
                // WONT for an option that is already off, including any unsupported one, gets no
                // answer.
                if (_remote[option])
                {
                    _remote[option] = false;
                    Reply(reply, Dont, option);
                }
                break;
            case Do:
                if (!Accepts(option, local: true))
                    Reply(reply, Wont, option);
                else if (!_local[option])
                {
                    _local[option] = true;
                    // The size follows WILL NAWS only if the WILL was actually sent. The size
                    // bytes themselves are not counted as a reply.
                    if (Reply(reply, Will, option) && option == OptNaws)
                        AppendWindowSize(reply);
                }
                break;
            case Dont:
                if (_local[option])
                {
                    _local[option] = false;
                    Reply(reply, Wont, option);
                }
                break;
        }
    }

    private bool Reply(List<byte> reply, byte verb, byte option)
    {
        // Once the cap is reached nothing more is sent. Callers have already updated their option
        // flags by then.
        if (_replies >= MaxReplies)
            return false;
        _replies++;
        reply.Add(Iac);
        reply.Add(verb);
        reply.Add(option);
        return true;
    }

    private void Subnegotiation(List<byte> reply)
    {
        // _sub[0] is the option and _sub[1] its verb. Anything shorter than two bytes, or
        // overflowed, gets no answer.
        if (_subOverflow || _sub.Count < 2 || _sub[1] != Send || _replies >= MaxReplies)
            return;   // only SEND is a request; IS from a server is theirs to keep
        switch (_sub[0])
        {
            case OptTerminalType:
                if (!_local[OptTerminalType])
                    break;
                // A whole sub-negotiation answer counts as one reply against the cap.
                _replies++;
                reply.AddRange([Iac, Sb, OptTerminalType, Is]);
                reply.AddRange(Encoding.ASCII.GetBytes(TerminalType));
                reply.AddRange([Iac, Se]);
                break;
            case OptNewEnviron:
                if (_local[OptNewEnviron] && _user.Length > 0)
                {
                    _replies++;
                    // The layout is IS, VAR "USER", VALUE, then the name. USER is the only
                    // variable ever sent.
                    reply.AddRange([Iac, Sb, OptNewEnviron, Is, EnvVar]);
                    reply.AddRange("USER"u8.ToArray());
                    reply.Add(EnvValue);
                    // The constructor limits the name to 255 UTF-8 bytes before escaping, and any
                    // 0xFF byte is doubled here.
                    AppendEscaped(reply, Encoding.UTF8.GetBytes(_user));
                    reply.AddRange([Iac, Se]);
                }
                break;
        }
    }

    /// <summary>
    /// A window-size command for the current size when one changed mid-session;
    /// null before we have agreed to send sizes at all.
    /// </summary>
    public byte[]? Resize(int columns, int rows)
    {
        // NAWS carries each dimension in 16 bits, hence 1 to 65535.
        columns = Math.Clamp(columns, 1, 0xFFFF);
        rows = Math.Clamp(rows, 1, 0xFFFF);
        // The size is stored even before NAWS is agreed, so a later DO NAWS sends the latest size.
        // An unchanged size returns null.
        if (columns == _columns && rows == _rows)
            return null;
        _columns = columns;
        _rows = rows;
        if (!_local[OptNaws])
            return null;
        var reply = new List<byte>(9);
        AppendWindowSize(reply);
        return [.. reply];
    }

    private void AppendWindowSize(List<byte> reply)
    {
        reply.AddRange([Iac, Sb, OptNaws]);
        // The values are big-endian: 300 columns gives 0x01 0x2C. A 255 becomes 0xFF and is
        // doubled when escaped.
        Span<byte> size = [(byte)(_columns >> 8), (byte)_columns, (byte)(_rows >> 8), (byte)_rows];
        AppendEscaped(reply, size);
        reply.AddRange([Iac, Se]);
    }

    /// <summary>IAC is doubled whenever it is data rather than a command.</summary>
    private static void AppendEscaped(List<byte> output, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            output.Add(b);
            if (b == Iac)
                output.Add(Iac);
        }
    }

    /// <summary>
    /// Keystrokes onto the wire. Keystrokes are data, so IAC doubles (it is otherwise a
    /// command introducer, RFC 854). A CR typed on its own is followed by a NUL while the
    /// remote end echoes and by an LF otherwise; a CRLF, as from a paste, keeps its LF.
    /// </summary>
    public byte[] Encode(ReadOnlySpan<byte> typed)
    {
        var output = new List<byte>(typed.Length + 4);
        for (var i = 0; i < typed.Length; i++)
        {
            var b = typed[i];
            if (b == Iac)
            {
                output.Add(Iac);
                output.Add(Iac);
            }
            else
            {
                output.Add(b);
                if (b != '\r')
                    continue;
                // A CRLF pair is sent as is and its LF is skipped, so a paste does not gain an
                // extra byte.
                if (i + 1 < typed.Length && typed[i + 1] is (byte)'\n')
                {
                    output.Add((byte)'\n');
                    i++;
                }
                else
                    output.Add(RemoteEcho ? (byte)0 : (byte)'\n');
            }
        }
        return [.. output];
    }

    /// <summary>
    /// What typing looks like echoed locally. Narrow on purpose: input holding an ESC is
    /// dropped whole, so a control sequence never writes into the transcript; CR echoes as
    /// CRLF, backspace and DEL erase one cell, other control characters are dropped and
    /// everything printable echoes as typed.
    /// </summary>
    public static string LocalEcho(string typed)
    {
        // Any ESC drops the whole input, not just the sequence it starts.
        if (typed.Contains('\u001b'))
            return "";
        var output = new System.Text.StringBuilder(typed.Length);
        foreach (var ch in typed)
        {
            if (ch == '\r')
                output.Append("\r\n");
            else if (ch is '\b' or '\u007f')
                output.Append("\b \b");
            else if (ch >= ' ')
                output.Append(ch);
        }
        return output.ToString();
    }

    private enum State
    {
        Data,
        Cr,
        Iac,
        Option,
        Sub,
        SubIac,
    }
}
