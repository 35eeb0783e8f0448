using Priritro.Core.Localization;

namespace Priritro.Core.Import;

public static partial class SshKeyFiles
{
    /// <summary>
    /// The path of an imported session's private key, or "" when it names none. Home folder
    /// shorthands (<c>~</c>, MobaXterm's <c>_ProfileDir_</c> and <c>_MyDocuments_</c>) and
    /// environment names are expanded. A key missing there is looked for by its file name in
    /// <paramref name="sshDirectory"/>; a key found nowhere keeps its path and gets a warning.
    /// </summary>
    public static string Resolve(string raw, string sshDirectory, string name, ParsedImport result)
    {
        var text = raw.Trim().Trim('"');
        if (text.Length == 0)
        {
            return "";
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (text == "~" || text.StartsWith("~/", StringComparison.Ordinal) || text.StartsWith(@"~\", StringComparison.Ordinal))
        {
            text = home + text[1..];
        }
        text = text.Replace("_ProfileDir_", home, StringComparison.OrdinalIgnoreCase)
            .Replace("_MyDocuments_", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.OrdinalIgnoreCase);
        text = Environment.ExpandEnvironmentVariables(text);
        if (File.Exists(text))
        {
            return Path.GetFullPath(text);
        }
        var fileName = text.Split('\\', '/').Last();
        var beside = fileName.Length == 0 ? null : Path.Combine(sshDirectory, fileName);
        if (beside is not null && File.Exists(beside))
        {
            return beside;
        }
        result.Warn(L.F("%@ : clé privée introuvable (%@)", name, raw.Trim()));
        return text;
    }
}
