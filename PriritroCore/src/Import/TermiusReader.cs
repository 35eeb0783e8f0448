using System.Globalization;
using System.Text;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>
/// Termius exports hosts in two shapes : a text file modeled on SSH client
/// configuration (one "Host alias" block per host), and spreadsheets with Hostname, Protocol,
/// Port, Username, Groups, Tags and Notes columns. Both are read here.
/// </summary>
public static class TermiusReader
{
    public const int MaxCsvRows = 20000;
    private static readonly char[] KeywordSeparators = [' ', '\t', '='];

    public static ParsedImport Read(string path, string rootFolder = "", string? sshDirectory = null)
    {
        return Parse(ImportText.Decode(ImportText.ReadFile(path, ImportText.MaxFileBytes)), rootFolder, sshDirectory);
    }

    /// <summary>Decides between the configuration text and the spreadsheet.</summary>
    public static ParsedImport Parse(string text, string rootFolder = "", string? sshDirectory = null)
    {
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        return IsSshConfig(text) ? ParseSshConfig(text, rootFolder, sshDirectory) : ParseCsv(text, rootFolder);
    }

    public static bool IsSshConfig(string text)
    {
        foreach (var raw in ImportText.Lines(text))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            var first = line.Split(KeywordSeparators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "";
            return first is "host" or "match" or "include";
        }
        return false;
    }

    public static ParsedImport ParseSshConfig(string text, string rootFolder, string? sshDirectory)
    {
        var result = new ParsedImport();
        var keyDirectory = sshDirectory ?? SshKeyFiles.DefaultDirectory;
        result.AddFolder(rootFolder);
        var blocks = new List<Block>();
        Block? current = null;

        void Close()
        {
            if (current is not null)
            {
                blocks.Add(current);
            }
            current = null;
        }

        foreach (var raw in ImportText.Lines(text))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            var index = line.IndexOfAny(KeywordSeparators);
            if (index < 0)
            {
                continue;
            }
            var keyword = line[..index].ToLowerInvariant();
            var value = line[(index + 1)..].Trim();
            if (value.StartsWith('='))
            {
                value = value[1..].Trim();
            }
            switch (keyword)
            {
                case "host":
                    Close();
                    current = new Block(Words(value));
                    break;
                case "match":
                    Close();
                    break;
                default:
                    current?.Options.TryAdd(keyword, Unquote(value));
                    break;
            }
        }
        Close();

        foreach (var block in blocks)
        {
            foreach (var alias in block.Aliases.Where(a => a.IndexOfAny(['*', '?', '!']) < 0))
            {
                var options = block.Options;
                var name = ImportNames.CleanName(alias);
                var session = Session.New(SessionType.Ssh, rootFolder);
                session.Name = name;
                session.Host = (options.GetValueOrDefault("hostname") ?? alias).Replace("%h", alias);
                session.Port = int.TryParse(options.GetValueOrDefault("port"), NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535 ? port : 22;
                session.Username = options.GetValueOrDefault("user") ?? "";
                session.Ssh.AgentForwarding = IsYes(options.GetValueOrDefault("forwardagent"));
                session.Ssh.X11Forwarding = IsYes(options.GetValueOrDefault("forwardx11"));
                session.Ssh.Compression = IsYes(options.GetValueOrDefault("compression"));
                var jump = options.GetValueOrDefault("proxyjump");
                if (jump is not null && !jump.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    session.Ssh.JumpHost = jump;
                }
                var identity = options.GetValueOrDefault("identityfile");
                if (identity is not null)
                {
                    session.Ssh.PrivateKeyPath = SshKeyFiles.Resolve(identity, keyDirectory, name, result);
                }
                if (options.ContainsKey("proxycommand"))
                {
                    result.Warn(L.F("%@ : ProxyCommand non repris (utilisez un hôte de rebond)", name));
                }
                result.Add(session);
            }
        }
        return result;
    }

    private static bool IsYes(string? value) =>
        value?.ToLowerInvariant() is "yes" or "true";

    /// <summary>Splits the parameters of an ssh_config line, honouring quotes and escapes.</summary>
    public static List<string> Words(string value)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var inWord = false;

        void End()
        {
            if (inWord && word.Length > 0)
            {
                words.Add(word.ToString());
            }
            word.Clear();
            inWord = false;
        }

        char quote = '\0';
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (quote != '\0')
            {
                if (ch == quote)
                {
                    quote = '\0';
                }
                else if (ch == '\\' && i + 1 < value.Length && value[i + 1] == quote)
                {
                    word.Append(value[++i]);
                }
                else
                {
                    word.Append(ch);
                }
                continue;
            }
            if (ch is '"' or '\'')
            {
                quote = ch;
                inWord = true;
                continue;
            }
            if (ch == '\\' && i + 1 < value.Length && value[i + 1] is ' ' or '"' or '\'' or '\\')
            {
                word.Append(value[++i]);
                inWord = true;
                continue;
            }
            if (ch is '\t' or ' ')
            {
                End();
                continue;
            }
            if (ch == '#' && !inWord)
            {
                break;
            }
            word.Append(ch);
            inWord = true;
        }
        End();
        return words;
    }

    private static string Unquote(string value) =>
        value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"') ? value[1..^1] : value;

    // MARK: Spreadsheet

    /// <summary>Column roles recognised in a Termius spreadsheet.</summary>
    private enum Column
    {
        Group,
        Name,
        Host,
        Protocol,
        Port,
        User,
        Tags,
        Notes,
        Secret,
    }

    private static readonly Dictionary<string, Column> ColumnNames = new(StringComparer.Ordinal)
    {
        ["group"] = Column.Group, ["groups"] = Column.Group, ["folder"] = Column.Group, ["grouppath"] = Column.Group, ["parentgroup"] = Column.Group,
        ["label"] = Column.Name, ["name"] = Column.Name, ["title"] = Column.Name, ["alias"] = Column.Name, ["hostlabel"] = Column.Name,
        ["hostname"] = Column.Host, ["hostnameip"] = Column.Host, ["host"] = Column.Host, ["ip"] = Column.Host, ["ipaddress"] = Column.Host,
        ["address"] = Column.Host, ["server"] = Column.Host, ["hostip"] = Column.Host, ["hostnameorip"] = Column.Host,
        ["protocol"] = Column.Protocol, ["type"] = Column.Protocol, ["connectiontype"] = Column.Protocol,
        ["port"] = Column.Port,
        ["username"] = Column.User, ["user"] = Column.User, ["login"] = Column.User,
        ["tags"] = Column.Tags, ["tag"] = Column.Tags,
        ["notes"] = Column.Notes, ["note"] = Column.Notes, ["comment"] = Column.Notes, ["comments"] = Column.Notes, ["description"] = Column.Notes,
        ["password"] = Column.Secret, ["pass"] = Column.Secret, ["key"] = Column.Secret, ["privatekey"] = Column.Secret,
        ["identity"] = Column.Secret, ["passphrase"] = Column.Secret,
    };

    private static readonly Dictionary<string, SessionType> Protocols = new(StringComparer.Ordinal)
    {
        ["ssh"] = SessionType.Ssh, ["ssh2"] = SessionType.Ssh,
        ["telnet"] = SessionType.Telnet, ["mosh"] = SessionType.Mosh,
        ["sftp"] = SessionType.Sftp, ["ftp"] = SessionType.Ftp,
        ["rdp"] = SessionType.Rdp, ["vnc"] = SessionType.Vnc,
    };

    public static ParsedImport ParseCsv(string text, string rootFolder)
    {
        var result = new ParsedImport();
        var rows = CsvRows(text);
        if (rows.Count == 0)
        {
            return result;
        }
        var columns = new Dictionary<Column, int>();
        for (var i = 0; i < rows[0].Count; i++)
        {
            var header = new string(rows[0][i].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (ColumnNames.TryGetValue(header, out var column))
            {
                columns.TryAdd(column, i);
            }
        }
        if (!columns.ContainsKey(Column.Host))
        {
            result.Warn(L.T("Aucune colonne d'adresse (Hostname/IP) : ce fichier n'est pas un export d'hôtes Termius."));
            return result;
        }
        string Cell(List<string> row, Column column) =>
            columns.TryGetValue(column, out var i) && i < row.Count ? row[i].Trim() : "";

        var secretsSkipped = 0;
        foreach (var row in rows.Skip(1))
        {
            if (row.All(c => c.Trim().Length == 0))
            {
                continue;
            }
            var host = Cell(row, Column.Host);
            var label = ImportNames.CleanName(Cell(row, Column.Name));
            var display = label.Length > 0 ? label : host.Length > 0 ? ImportNames.CleanName(host) : L.T("(sans nom)");
            var protocolName = Cell(row, Column.Protocol).ToLowerInvariant();
            var type = protocolName.Length == 0
                ? (SessionType?)SessionType.Ssh
                : (Protocols.TryGetValue(protocolName, out var mapped) ? mapped : null);
            if (host.Length == 0 || type is null)
            {
                result.Skip(protocolName.Length == 0 || type is not null ? display : display + " (" + ImportNames.CleanName(protocolName) + ")");
                continue;
            }
            var group = ImportNames.CleanFolder(Cell(row, Column.Group).Replace('\\', '/').Replace('>', '/'));
            var folder = ImportNames.Join(rootFolder, group);
            result.AddFolder(folder);
            var session = Session.New(type.Value, folder);
            session.Name = label.Length > 0 ? label : ImportNames.CleanName(host);
            session.Host = host;
            session.Port = int.TryParse(Cell(row, Column.Port), NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535 ? port : SessionTypeInfo.DefaultPort(type.Value);
            session.Username = Cell(row, Column.User);
            var notes = new List<string>();
            var free = Cell(row, Column.Notes);
            if (free.Length > 0)
            {
                notes.Add(free);
            }
            var tags = Cell(row, Column.Tags);
            if (tags.Length > 0)
            {
                notes.Add(L.T("Étiquettes Termius : ") + tags);
            }
            session.Notes = string.Join("\n", notes);
            if (columns.TryGetValue(Column.Secret, out var secret) && secret < row.Count && row[secret].Trim().Length > 0)
            {
                secretsSkipped++;
            }
            result.Add(session);
        }
        if (secretsSkipped > 0)
        {
            result.Warn(L.F("%lld ligne(s) contenaient un mot de passe ou une clé : ils ne sont pas repris.", (long)secretsSkipped));
        }
        return result;
    }

    /// <summary>The cells of a comma, semicolon or tab separated file, quotes honoured.</summary>
    public static List<List<string>> CsvRows(string text)
    {
        // the separator is the most frequent of the three on the first line
        var commas = 0;
        var semicolons = 0;
        var tabs = 0;
        var quoted = false;
        foreach (var ch in text)
        {
            if (ch == '"')
            {
                quoted = !quoted;
            }
            if (!quoted && ch is '\n' or '\r')
            {
                break;
            }
            switch (ch)
            {
                case ',': commas++; break;
                case ';': semicolons++; break;
                case '\t': tabs++; break;
            }
        }
        var separator = ',';
        var best = commas;
        if (semicolons > best)
        {
            separator = ';';
            best = semicolons;
        }
        if (tabs > best)
        {
            separator = '\t';
        }

        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();

        void EndField()
        {
            row.Add(field.ToString());
            field.Clear();
        }

        void EndRow()
        {
            EndField();
            rows.Add(row);
            row = [];
        }

        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append(ch);
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == separator)
            {
                EndField();
            }
            else if (ch is '\n' or '\r')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                EndRow();
            }
            else
            {
                field.Append(ch);
            }
            if (rows.Count > MaxCsvRows)
            {
                break;
            }
        }
        if (field.Length > 0 || row.Count > 0)
        {
            EndRow();
        }
        return rows;
    }

    private sealed class Block
    {
        public Block(List<string> aliases)
        {
            Aliases = aliases;
            Options = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        public List<string> Aliases { get; }
        public Dictionary<string, string> Options { get; }
    }
}
