using System.Text.RegularExpressions;

namespace Priritro.Core.Editor;

/// <summary>
/// The languages the source editors colour, and which one a file gets from its name, its path and
/// its first line. An unknown file is plain "text", which <see cref="SyntaxHighlighter"/> leaves
/// uncoloured.
/// </summary>
public static class EditorSyntax
{
    static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);

    static Regex R(string pattern) => new(pattern, RegexOptions.Multiline | RegexOptions.CultureInvariant, Timeout);

    static SyntaxRule Rule(string pattern, TokenKind kind, int group = 0, bool insideStrings = false) =>
        new(R(pattern), group, kind, insideStrings);

    const string DoubleQuoted = @"""(?:\\.|[^""\\\n])*""";
    const string SingleQuoted = @"'(?:\\.|[^'\\\n])*'";
    const string Number = @"\b\d+(?:\.\d+)?\b";

    static readonly SyntaxLanguage Text = new("text", "Texte", null, [], [], null);

    static readonly IReadOnlyDictionary<string, SyntaxLanguage> Languages = new[]
    {
        Text,
        new SyntaxLanguage("shell", "Shell", R($@"(#.*)|({DoubleQuoted}|'[^']*')"), [TokenKind.Comment, TokenKind.String],
        [
            Rule(@"\$\{?[A-Za-z_][A-Za-z0-9_]*\}?|\$[0-9#?@*$!-]", TokenKind.Variable, insideStrings: true),
            Rule(@"\b(?:if|then|else|elif|fi|for|while|until|do|done|case|esac|in|function|return|local|export|readonly|exit)\b", TokenKind.Keyword),
            Rule(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*\(\)", TokenKind.Function, 1),
            Rule(Number, TokenKind.Number),
        ], "#"),
        new SyntaxLanguage("python", "Python", R($@"(#.*)|(""""""[\s\S]*?""""""|'''[\s\S]*?'''|{DoubleQuoted}|{SingleQuoted})"), [TokenKind.Comment, TokenKind.String],
        [
            Rule(@"\bdef\s+(\w+)", TokenKind.Function, 1),
            Rule(@"\bclass\s+(\w+)", TokenKind.Type, 1),
            Rule(@"\b(?:and|as|assert|async|await|break|class|continue|def|del|elif|else|except|finally|for|from|global|if|import|in|is|lambda|nonlocal|not|or|pass|raise|return|try|while|with|yield|None|True|False)\b", TokenKind.Keyword),
            Rule(@"^\s*@[\w.]+", TokenKind.Attribute),
            Rule(Number, TokenKind.Number),
        ], "#"),
        new SyntaxLanguage("json", "JSON", R($@"({DoubleQuoted}(?=\s*:))|({DoubleQuoted})"), [TokenKind.Property, TokenKind.String],
        [
            Rule(@"\b(?:true|false|null)\b", TokenKind.Keyword),
            Rule(@"-?\b\d+(?:\.\d+)?(?:[eE][+-]?\d+)?\b", TokenKind.Number),
        ], null),
        new SyntaxLanguage("yaml", "YAML", R($@"((?:^|(?<=\s))#.*)|({DoubleQuoted}|'(?:''|[^'\n])*')"), [TokenKind.Comment, TokenKind.String],
        [
            Rule(@"^\s*(?:-\s+)?([\w.\-/]+)\s*:(?=\s|$)", TokenKind.Property, 1),
            Rule(@"\b(?:true|false|null|yes|no|on|off)\b", TokenKind.Keyword),
            Rule(@"[&*][\w-]+", TokenKind.Variable),
            Rule(Number, TokenKind.Number),
        ], "#"),
        new SyntaxLanguage("ini", "INI", R(@"(^\s*[;#].*)"), [TokenKind.Comment],
        [
            Rule(@"^\s*\[[^\]\n]*\]", TokenKind.Type),
            Rule(@"^\s*([\w.\-]+)\s*[=:]", TokenKind.Property, 1),
            Rule(Number, TokenKind.Number),
        ], "#"),
        new SyntaxLanguage("xml", "XML", R(@"(<!--[\s\S]*?-->)"), [TokenKind.Comment],
        [
            Rule(@"</?([\w:.\-]+)", TokenKind.Tag, 1),
            Rule(@"\s([\w:.\-]+)\s*=", TokenKind.Attribute, 1),
            Rule(@"=\s*(""[^""]*""|'[^']*')", TokenKind.String, 1),
        ], null),
        new SyntaxLanguage("nginx", "nginx", R($@"(#.*)|({DoubleQuoted}|{SingleQuoted})"), [TokenKind.Comment, TokenKind.String],
        [
            Rule(@"\$\w+", TokenKind.Variable, insideStrings: true),
            Rule(@"^\s*([a-z_][a-z0-9_]*)", TokenKind.Keyword, 1),
            Rule(@"\b\d+[kKmMgGsdhwy]?\b", TokenKind.Number),
        ], "#"),
    }.ToDictionary(l => l.Id, StringComparer.Ordinal);

    static readonly IReadOnlyDictionary<string, string> ByExtension = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sh"] = "shell", ["bash"] = "shell", ["zsh"] = "shell", ["ksh"] = "shell",
        ["py"] = "python", ["pyw"] = "python",
        ["json"] = "json",
        ["yml"] = "yaml", ["yaml"] = "yaml",
        ["ini"] = "ini", ["cfg"] = "ini", ["cnf"] = "ini", ["conf"] = "ini", ["properties"] = "ini", ["toml"] = "ini",
        ["xml"] = "xml", ["html"] = "xml", ["htm"] = "xml", ["svg"] = "xml", ["xaml"] = "xml", ["plist"] = "xml",
    };

    static readonly IReadOnlyDictionary<string, string> ByName = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [".bashrc"] = "shell", [".bash_profile"] = "shell", [".profile"] = "shell", [".zshrc"] = "shell",
        ["nginx.conf"] = "nginx",
    };

    /// <summary>The language of that id; an unknown id gives plain text.</summary>
    public static SyntaxLanguage Language(string id) => Languages.GetValueOrDefault(id, Text);

    /// <summary>
    /// The language id for a file: the whole name first, then a <c>.conf</c> under an nginx folder,
    /// then the extension, then an interpreter line or XML declaration in the first line.
    /// </summary>
    public static string Detect(string fileName, string path, string firstLine)
    {
        var name = fileName.ToLowerInvariant();
        if (ByName.TryGetValue(name, out var id)) return id;
        var extension = Extension(name);
        if (extension == "conf" && path.Replace('\\', '/').Contains("/nginx/", StringComparison.OrdinalIgnoreCase)) return "nginx";
        if (ByExtension.TryGetValue(extension, out id)) return id;
        if (firstLine.StartsWith("#!", StringComparison.Ordinal))
        {
            if (firstLine.Contains("python", StringComparison.Ordinal)) return "python";
            if (Regex.IsMatch(firstLine, @"\b(?:ba|z|k|da)?sh\b", RegexOptions.None, Timeout)) return "shell";
        }
        return firstLine.StartsWith("<?xml", StringComparison.Ordinal) ? "xml" : "text";
    }

    /// <summary>The first line of a text, at most 200 characters of it, for <see cref="Detect"/>.</summary>
    public static string FirstLine(string text)
    {
        var end = text.IndexOfAny(['\n', '\r']);
        var line = end < 0 ? text : text[..end];
        return line.Length > 200 ? line[..200] : line;
    }

    /// <summary>What follows the last dot of a name, or "" when there is none or the name starts with it.</summary>
    public static string Extension(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot > 0 && dot < name.Length - 1 ? name[(dot + 1)..] : "";
    }
}
