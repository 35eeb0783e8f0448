using System.Text;
using System.Text.RegularExpressions;
using Priritro.Core.Vault;

namespace Priritro.Core.Diagnostics;

/// <summary>Bounded, scrubbed crash reports.</summary>
/// <remarks>
/// <para>
/// The field list here is the whole of the safety argument, and it names only what
/// carries no request and no identity:
/// </para>
/// <list type="bullet">
///   <item><description>the exception's <b>type</b> — never its <c>Message</c>;</description></item>
///   <item><description>the native error <b>code</b>, for exceptions that have one;</description></item>
///   <item><description>the stack trace with its file names and line numbers cut away — the
///   method is what identifies the bug.</description></item>
/// </list>
/// <para>
/// A stack line that does not look like a frame is a single redaction line, never
/// its text. The structure is an allowlist and everything else is the branch that says
/// no.
/// </para>
/// </remarks>
public static partial class CrashReport
{
    /// <summary>The suffix of a report nobody has seen yet.</summary>
    public const string PendingExtension = ".txt";

    /// <summary>The suffix a report wears once the next launch has handed it over.</summary>
    public const string SeenExtension = ".vu.txt";

    // The chain is bounded, because a report that reads its own tail forever is worse
    // than the crash it is describing.
    private const int MaxInner = 8;

    // A trace is bounded too, so one runaway recursion cannot be the report.
    private const int MaxFrames = 80;

    /// <summary>The report's text.</summary>
    public static string Build(Exception exception, string origin, string? version, DateTimeOffset when)
    {
        var text = new StringBuilder();
        text.AppendLine("Priritro — rapport de plantage (local, jamais envoyé)");
        text.AppendLine("Date : " + when.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture));
        text.AppendLine("Version : " + SafeToken(version));
        text.AppendLine("Origine : " + SafeToken(origin));
        text.AppendLine("Système : " + Environment.OSVersion.VersionString + (Environment.Is64BitProcess ? " (64 bits)" : ""));

        var depth = 0;
        foreach (var e in Chain(exception))
        {
            text.AppendLine();
            text.AppendLine((depth == 0 ? "Exception : " : $"Cause {depth} : ") + e.GetType().FullName);

            if (e is System.Runtime.InteropServices.ExternalException ext)
            {
                // X8 prints the raw 32 bits, so a negative code such as -1 reads 0xFFFFFFFF.
                text.AppendLine("Code : 0x" + ext.ErrorCode.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
            }

            foreach (var frame in SafeFrames(e.StackTrace))
            {
                text.AppendLine("   " + frame);
            }

            // Checked after the entry is written, so at most MaxInner + 1 entries appear: the root
            // at depth 0, then causes 1 to 8. The ninth write makes depth 9, and the loop stops
            // there.
            if (++depth > MaxInner)
            {
                break;
            }
        }

        return text.ToString();
    }

    // An aggregate hangs its chain off InnerExceptions rather than InnerException.
    // Walked breadth-first and deduplicated by reference, so a shared inner exception
    // is seen once and a cycle cannot hang a crash reporter.
    private static IEnumerable<Exception> Chain(Exception root)
    {
        var queue = new Queue<Exception>([root]);
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        while (queue.Count > 0)
        {
            var e = queue.Dequeue();
            if (!seen.Add(e))
            {
                continue;
            }

            yield return e;

            if (e is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    queue.Enqueue(inner);
                }
            }
            else if (e.InnerException is { } inner)
            {
                queue.Enqueue(inner);
            }
        }
    }

    /// <summary>The stack trace with its file names and line numbers removed.</summary>
    /// <remarks>
    /// A positive allowlist: the frame <em>names</em> are kept, because a report that
    /// cannot say where the failure happened is worthless; the file name and line go,
    /// because the file name is a path that may carry an account name. A line that is
    /// not a frame is replaced by a redaction marker.
    /// </remarks>
    public static IEnumerable<string> SafeFrames(string? stackTrace)
    {
        // An exception that was never thrown has no trace, so only its type and code lines appear.
        if (string.IsNullOrEmpty(stackTrace))
        {
            yield break;
        }

        var count = 0;
        foreach (var raw in stackTrace.Split('\n'))
        {
            // Splitting on '\n' alone leaves a '\r' on Windows line endings, and Trim removes it
            // along with the frame's leading indentation.
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Every non-empty line counts, separators included. So at most 80 lines are yielded,
            // and the 81st becomes the truncation marker.
            if (++count > MaxFrames)
            {
                yield return "[pile tronquée]";
                yield break;
            }

            // The inner-stack separator ships as a token, not a frame. Matched on the
            // dash prefix alone, so a translated build still contributes its token.
            if (line.StartsWith("---", StringComparison.Ordinal))
            {
                yield return "--- fin de pile interne ---";
                continue;
            }

            // Cut the file part away, searching only after the argument list's ')'
            // so an argument cannot be mistaken for the file separator.
            foreach (var separator in new[] { " in ", " dans " })
            {
                // When the line has no ')', IndexOf gives -1 and the search starts at 0. Requiring
                // at > 0 keeps a separator at the very start from emptying the line. The second
                // separator is searched in the already shortened line.
                var at = line.IndexOf(separator, Math.Max(0, line.IndexOf(')')), StringComparison.Ordinal);
                if (at > 0)
                {
                    line = line[..at];
                }
            }

            // A line whose file part survived, or that carries any character outside the allowed
            // set, fails here and is redacted whole.
            if (!FrameLine().IsMatch(line))
            {
                yield return "[ligne retirée]";
            }
            else
            {
                yield return line;
            }
        }
    }

    // One stack line, allowlisted positively: a method name followed by its argument list.
    [System.Text.RegularExpressions.GeneratedRegex("^(at|à) [\\p{L}\\p{N}_.`<>$+|\\[\\], ]+\\([\\p{L}\\p{N}_.`<>$+&*\\[\\], ]*\\)$")]
    private static partial Regex FrameLine();

    /// <summary>
    /// Null becomes empty. Only letters, digits, space, '-', '.' and '_' are kept, up to the first
    /// 64 kept characters. For example, "1.2/3+a" becomes "1.23a".
    /// </summary>
    private static string SafeToken(string? value) => new(
        (value ?? "").Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')
                     .Take(64)
                     .ToArray());

    /// <summary>Writes a report beside the (portable) data and returns its path.</summary>
    /// <remarks>
    /// Best-effort by contract: this is called from a crash handler, where the only
    /// thing worse than losing the report is dying a second time inside the code that
    /// was meant to capture the first. A directory that cannot be created, a disk that
    /// is full, a profile that is read-only — all of them come back as <c>null</c> and
    /// the process carries on exiting as it was about to.
    /// </remarks>
    public static string? Write(string directory, Exception exception, string origin, string? version,
                                bool pending = true)
    {
        try
        {
            Directory.CreateDirectory(directory);

            // The folder is restricted to the current user where the platform allows it.
            try
            {
                // A failure to restrict the folder does not stop the report from being written.
                AtomicFile.RestrictToCurrentUser(directory);
            }
            catch (Exception ex) when (ex is IOException
                                           or UnauthorizedAccessException
                                           or PlatformNotSupportedException)
            {
            }

            var now = DateTimeOffset.Now;
            // Two writes in the same millisecond produce the same name, and the later one replaces
            // the earlier.
            var stamp = now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            // Reports that are not pending get another prefix and the seen suffix, so FindPending
            // never returns them.
            var name = (pending ? "plantage-" : "erreur-") + stamp + (pending ? PendingExtension : SeenExtension);
            var path = Path.Combine(directory, name);

            File.WriteAllText(path, Build(exception, origin, version, now), new UTF8Encoding(false));
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only these three exception types are caught; any other propagates to the caller.
            return null;
        }
    }

    /// <summary>The most recent pending report, or <c>null</c>.</summary>
    /// <remarks>
    /// Scanned by file name rather than by remembrance of where the last one was
    /// written. Seen reports are excluded, since their suffix also ends in <c>.txt</c>.
    /// </remarks>
    public static string? FindPending(string directory)
    {
        try
        {
            // On Windows the "*.txt" pattern also matches ".vu.txt", hence the suffix filter. The
            // ordinal descending sort is newest first only because every stamp has the same fixed
            // width.
            return Directory.Exists(directory)
                ? Directory.GetFiles(directory, "plantage-*.txt")
                    .Where(f => !f.EndsWith(SeenExtension, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f, StringComparer.Ordinal) // names are dated: lexical == chronological
                    .FirstOrDefault()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Flips every pending report to the seen suffix — seen once, stays behind once.</summary>
    public static void MarkAllSeen(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            // The renamed files still match the pattern, but the suffix check skips them, so
            // calling this again changes nothing.
            foreach (var pending in Directory.GetFiles(directory, "plantage-*.txt"))
            {
                if (!pending.EndsWith(SeenExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the final ".txt" is removed, so "plantage-X.txt" becomes
                    // "plantage-X.vu.txt". Overwrite lets the flip go through when a seen file
                    // with that name already exists.
                    var seen = pending[..^PendingExtension.Length] + SeenExtension;
                    File.Move(pending, seen, overwrite: true);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A report that cannot be flipped will be offered again next launch, which
            // is precisely the state it is already in — not a reason to crash.
        }
    }
}
