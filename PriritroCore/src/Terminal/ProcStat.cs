/*
 * Parses one /proc/[pid]/stat line into a record: the pid before " (", the command up to the last
 * ")", then the space-separated fields after it, with null on any malformed part.
 */
namespace Priritro.Core.Terminal;

using System.Globalization;

/// <summary>Les champs utiles d'une ligne /proc/[pid]/stat.</summary>
public sealed record ProcStat(int Pid, string Command, int ParentPid, int ProcessGroup, int Session, int Tty, int ForegroundGroup, long StartTime)
{
    /// <summary>Lit la ligne ; le nom de commande va de la première « ( » à la dernière « ) ». Rend null si la ligne est illisible.</summary>
    public static ProcStat? Parse(string? text)
    {
        if (text is null)
        {
            return null;
        }
        // Taking the last ")" keeps command names that contain spaces or parentheses whole.
        var open = text.IndexOf(" (", StringComparison.Ordinal);
        var close = text.LastIndexOf(')');
        // NumberStyles.None rejects a sign or spaces in the pid; open <= 0 means no pid digits.
        if (open <= 0 || close < open + 2 || !int.TryParse(text.AsSpan(0, open), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
        {
            return null;
        }
        // Index 0 here is the state, so parent is 1, foreground group 5, start time 19.
        var fields = text[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (fields.Length < 20)
        {
            return null;
        }
        if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parent)
            || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var group)
            || !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var session)
            || !int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tty)
            || !int.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var foreground)
            || !long.TryParse(fields[19], NumberStyles.Integer, CultureInfo.InvariantCulture, out var start))
        {
            return null;
        }
        // "42 (a b) S 1 …" gives Pid 42 and Command "a b".
        return new ProcStat(pid, text[(open + 2)..close], parent, group, session, tty, foreground, start);
    }
}
