using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>Reads <c>MobaXterm.ini</c> without a write-back.
/// This reader owns the bookmark grammar only; stored credentials go through
/// <see cref="MobaXtermCredentials"/>.</summary>
public static partial class MobaXtermReader
{
    /// <summary>Reads the ini at <paramref name="path"/> and parses it.</summary>
    public static ParsedImport Read(
        string path,
        bool agentForwardingDefault,
        string rootFolder = "",
        string? sshDirectory = null,
        Func<string, string>? credentialLookup = null)
        => Parse(
            ImportText.Decode(ImportText.ReadFile(path, ImportText.MaxFileBytes)),
            agentForwardingDefault,
            rootFolder,
            sshDirectory,
            credentialLookup);

    /// <summary>Where MobaXterm keeps its settings on a Windows machine.
    /// <c>null</c> when the file does not exist — it is only written after a
    /// first launch.</summary>
    public static string? FindLocalIni()
    {
        // Only I/O, permission and path-argument failures mean "no file"; any other exception
        // still propagates.
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobaXterm", "MobaXterm.ini");
            return File.Exists(path) ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public static ParsedImport Parse(
        string text,
        bool agentForwardingDefault,
        string rootFolder = "",
        string? sshDirectory = null,
        Func<string, string>? credentialLookup = null)
    {
        var result = new ParsedImport();
        var bookmarks = false;
        var folder = rootFolder;
        var keysDir = sshDirectory ?? SshKeyFiles.DefaultDirectory;
        var lines = ImportText.Lines(text);
        // The credential section is read from the whole line list before the loop, so it can sit
        // anywhere in the file, even after the bookmarks.
        var credentials = new MobaXtermCredentialResolver(MobaXtermCredentials.ReadSection(lines), credentialLookup);

        // Line by line; keys stay case sensitive.
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names compare lowercased, so [Bookmarks_2] and [BOOKMARKS] both count;
                // any other section turns bookmark reading off until the next header.
                var section = line[1..^1].ToLowerInvariant();
                bookmarks = section == "bookmarks" || section.StartsWith("bookmarks_", StringComparison.Ordinal);
                // Every header resets the folder, so a SubRep from one section never carries into
                // the next.
                folder = rootFolder;
                continue;
            }

            // The key ends at the first '=', so a value may contain further '=' characters.
            var eq = line.IndexOf('=');
            if (!bookmarks || eq < 0) continue;
            var key = line[..eq];
            var value = line[(eq + 1)..];
            switch (key)
            {
                case "ImgNum": break;
                case "SubRep":
                    // Backslash separators become '/' before cleaning, e.g. "Lab\Routers" becomes
                    // "Lab/Routers".
                    var subRep = ImportNames.CleanFolder(Unescape(value.Replace('\\', '/')));
                    // This folder applies to every entry that follows, up to the next SubRep or
                    // section header.
                    folder = ImportNames.Join(rootFolder, subRep);
                    result.AddFolder(folder);
                    break;
                default:
                    var name = ImportNames.CleanName(Unescape(key));
                    var entry = Entry.Parse(value);
                    var session = entry is null
                        ? null
                        : entry.ToSession(name, folder, agentForwardingDefault, keysDir, result, credentials);
                    // An entry with too few blocks or an unknown type is still listed by its
                    // cleaned name, not dropped silently.
                    if (session is null) result.Skip(name);
                    else result.Add(session);
                    break;
            }
        }

        return result;
    }

    /// <summary>MobaXterm's session type numbers onto session types; a number
    /// not listed here is skipped.</summary>
    public static readonly IReadOnlyDictionary<int, SessionType> TypeMap = new Dictionary<int, SessionType>
    {
        [0] = SessionType.Ssh, [1] = SessionType.Telnet, [4] = SessionType.Rdp, [5] = SessionType.Vnc,
        [6] = SessionType.Ftp, [7] = SessionType.Sftp, [8] = SessionType.Serial,
        [10] = SessionType.Shell, [11] = SessionType.Browser, [12] = SessionType.Mosh,
    };

    /// <summary>MobaXterm's RDP resolution index (block 3 slot 11). Indices 0
    /// and 1 are the "fit" options; index 1 also means full screen.</summary>
    public static readonly string[] RdpResolutions =
    [
        "Fit to terminal", "Fit to screen",
        "640x480", "800x600", "1024x768", "1152x864", "1280x720", "1280x968",
        "1280x1024", "1400x1050", "1600x1200", "1920x1080", "1276x936", "1916x988",
        "1920x1200", "1280x800", "1360x768", "1366x768", "1440x900", "1536x864",
        "1600x900", "1680x1050", "2048x1152", "2560x1080", "2560x1440", "3440x1440", "3840x2160",
    ];

    /// <summary>MobaXterm's serial speed index (block 3 slot 3) onto the literal
    /// baud it chose. A value already past the list is taken as a baud rate, so
    /// an ini that stores one directly is not turned back into 115200.</summary>
    public static readonly int[] SerialSpeeds =
        [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 460800, 921600, 230400];

    /// <summary>One bookmark's value: <c>#</c>-joined blocks of <c>%</c>-joined
    /// slots, addressed by 1-based positions.</summary>
    private sealed class Entry
    {
        private readonly string[][] _blocks;

        private Entry(string[][] blocks) => _blocks = blocks;

        public static Entry? Parse(string value)
        {
            // A literal '#' is stored as __DIEZE__, so splitting happens before any unescaping.
            var parts = value.Split('#');
            // An entry needs three or more blocks; fewer is skipped.
            if (parts.Length <= 2) return null;
            // Each slot is unescaped only after both splits, so an escaped '#' cannot create an
            // extra block.
            return new Entry(parts.Select(block => block.Split('%').Select(MobaXtermReader.Unescape).ToArray()).ToArray());
        }

        /// <summary>1-based like every MobaXterm offset; anything past the block
        /// reads as empty.</summary>
        public string Field(int block, int index)
            => block >= 1 && block <= _blocks.Length && index >= 1 && index <= _blocks[block - 1].Length
                ? _blocks[block - 1][index - 1]
                : "";

        /// <summary>
        /// MobaXterm writes true as "-1". Anything other than "-1" or "0", including an empty slot,
        /// yields the fallback.
        /// </summary>
        public bool Bool(int block, int index, bool fallback) => Field(block, index) switch
        {
            "-1" => true,
            "0" => false,
            _ => fallback,
        };

        /// <summary>Null when the slot is not an integer.</summary>
        public int? Int(int block, int index)
            => int.TryParse(Field(block, index).Trim(), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : null;

        /// <summary>
        /// A non-integer, "0" or "70000" all give the protocol's default port.
        /// </summary>
        private int Port(int block, int index, int fallback)
        {
            var port = Int(block, index);
            return port is >= 1 and <= 65535 ? port.Value : fallback;
        }

        /// <summary>An empty server slot is no gateway at all; a username is
        /// prepended only when one was given, the port only when it is not 22.</summary>
        private string Gateway(int server, int port, int login, Func<string, string> resolveUser)
        {
            // With host "gw", user "bob" and port 2222 this returns "bob@gw:2222". An empty or
            // unparsable port, or 22, leaves "bob@gw".
            var host = Field(3, server).Trim();
            if (host.Length == 0) return "";
            var jump = host;
            var user = resolveUser(Field(3, login));
            if (user.Length > 0) jump = $"{user}@{jump}";
            if (Int(3, port) is { } p and not 22) jump = $"{jump}:{p.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            return jump;
        }

        /// <summary>The session, or null to skip the line: no type number, or
        /// one that is not in <see cref="TypeMap"/>.</summary>
        public Session? ToSession(
            string name,
            string folder,
            bool agentForwardingDefault,
            string sshDirectory,
            ParsedImport result,
            MobaXtermCredentialResolver credentials)
        {
            // Block 3 slot 1 holds the type number for every protocol; the slot layout after it
            // depends on that type.
            if (Int(3, 1) is not { } typeByte || !TypeMap.TryGetValue(typeByte, out var type)) return null;

            // Both helpers capture this entry's name and result, so resolver warnings point at
            // this bookmark.
            string KeyPath(string raw) => SshKeyFiles.Resolve(raw, sshDirectory, name, result);
            string User(string raw) => credentials.ResolveUser(raw, name, result);

            var session = Session.New(type, folder);
            session.Name = name;
            // Forwarding starts from the default; SSH reads its own slot below.
            session.Ssh.AgentForwarding = agentForwardingDefault;
            switch (type)
            {
                case SessionType.Ssh:
                    session.Host = Field(3, 2);
                    session.Port = Port(3, 3, 22);
                    session.Username = User(Field(3, 4));
                    session.Ssh.X11Forwarding = Bool(3, 6, true);
                    session.Ssh.Compression = Bool(3, 7, false);
                    session.Ssh.RemoteCommand = Field(3, 8);
                    session.Ssh.PrivateKeyPath = KeyPath(Field(3, 15));
                    // The fallback is the default, so an empty slot 35 keeps the value set above.
                    session.Ssh.AgentForwarding = Bool(3, 35, agentForwardingDefault);
                    session.Ssh.JumpHost = Gateway(9, 10, 11, User);
                    break;
                case SessionType.Telnet:
                    session.Host = Field(3, 2);
                    session.Port = Port(3, 3, 23);
                    session.Username = User(Field(3, 4));
                    break;
                case SessionType.Rdp:
                    session.Host = Field(3, 2);
                    session.Port = Port(3, 3, 3389);
                    session.Username = User(Field(3, 4));
                    var rdp = RdpJson.Defaults();
                    rdp["adminConsole"] = Bool(3, 5, false);
                    rdp["redirectDrives"] = Bool(3, 7, false);
                    rdp["redirectPrinters"] = Bool(3, 8, false);
                    rdp["redirectClipboard"] = Bool(3, 20, true);
                    // An index outside 0..26 or a non-integer keeps the RdpJson defaults for
                    // resolution and full screen.
                    if (Int(3, 11) is { } resolutionIndex && resolutionIndex >= 0 && resolutionIndex < RdpResolutions.Length)
                    {
                        var resolution = RdpResolutions[resolutionIndex];
                        // Both "Fit" options become fitWindow. Index 1 also sets full screen,
                        // while index 4, for example, gives "1024x768" without it.
                        rdp["resolution"] = resolution.StartsWith("Fit", StringComparison.Ordinal) ? "fitWindow" : resolution;
                        rdp["fullScreen"] = resolutionIndex == 1;
                    }

                    // 1 is local and 2 is remote; empty or any other number means no audio.
                    rdp["audio"] = Int(3, 17) switch { 1 => "local", 2 => "remote", _ => "none" };
                    RdpJson.Write(session, rdp);
                    // MobaXterm's RDP off-set: 14 server, 15 port, 16 user
                    session.Ssh.JumpHost = Gateway(14, 15, 16, User);
                    break;
                case SessionType.Vnc:
                    session.Host = Field(3, 2);
                    session.Port = Port(3, 3, 5900);
                    // gateway: 6 server, 7 port, 8 user
                    session.Ssh.JumpHost = Gateway(6, 7, 8, User);
                    break;
                case SessionType.Ftp:
                    session.Host = Field(3, 2);
                    session.Port = Port(3, 3, 21);
                    session.Username = User(Field(3, 4));
                    break;
                case SessionType.Sftp:
                    session.Host = Field(3, 2);
                    session.Port = Port(3, 3, 22);
                    session.Username = User(Field(3, 4));
                    session.Ssh.PrivateKeyPath = KeyPath(Field(3, 10));
                    break;
                case SessionType.Serial:
                    // For serial the host holds the port name and Port holds the baud rate.
                    session.Host = SerialPort(Field(3, 9));
                    // With no integer in slot 3, Port keeps whatever Session.New assigned.
                    if (Int(3, 3) is { } speedIndex)
                    {
                        // Index 3 gives 9600. A stored 115200 is past the list and is kept as the
                        // baud itself; a negative index stays negative and falls to the default
                        // below.
                        var baud = speedIndex >= 0 && speedIndex < SerialSpeeds.Length ? SerialSpeeds[speedIndex] : speedIndex;
                        session.Port = baud is > 0 and <= 10_000_000 ? baud : SessionTypeInfo.DefaultPort(SessionType.Serial);
                    }

                    break;
                case SessionType.Browser:
                    session.Host = Field(3, 2);
                    break;
                case SessionType.Mosh:
                    session.Host = Field(3, 2);
                    // Mosh keeps the user in slot 3 and the port in slot 4, the reverse of the
                    // other protocols.
                    session.Username = User(Field(3, 3));
                    session.Port = Port(3, 4, 22);
                    session.Ssh.PrivateKeyPath = KeyPath(Field(3, 9));
                    break;
            }

            // Block 6 slot 1 becomes the notes; "-1" stands for none.
            var comment = Field(6, 1).Trim();
            // Notes are written only for a non-empty slot other than "-1"; otherwise Session.New's
            // value stays.
            if (comment.Length > 0 && comment != "-1") session.Notes = comment;
            return session;
        }

        /// <summary>The COM port named in the slot, uppercased; otherwise the
        /// slot as typed, trimmed.</summary>
        private static string SerialPort(string raw)
        {
            var match = ComPort().Match(raw);
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : raw.Trim();
        }
    }

    /// <summary>
    /// "com3 (USB)" yields "COM3". "COM1234" does not match because of the lookahead, so the
    /// trimmed raw text is kept.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(COM\d{1,3})(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ComPort();

    /// <summary>MobaXterm's five escape sequences, replaced in order.</summary>
    public static string Unescape(string s)
        => s.Replace("__PIPE__", "|")
            .Replace("__DIEZE__", "#")
            .Replace("__PTVIRG__", ";")
            .Replace("__DBLQUO__", "\"")
            .Replace("__QUOTE__", "'");
}
