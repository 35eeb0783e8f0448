/*
 * Turns a line-oriented monitoring stream into MonitorEvent values, one line per Feed call.
 * Identity lines (@@HOST@@, @@USER@@, @@OS@@, @@UNSUPPORTED@@) are handled at any time and return
 * an event at once; host, user and OS events are returned only when their value differs from the
 * last one. @@TICK@@ starts a fresh RawSample, and section markers decide how untagged lines are
 * read. @@END@@ classifies the disks, merges macOS system volumes and returns the finished sample.
 * Per-tick state lives in instance fields and is reset at each TICK, and every list and string is
 * capped in size.
 */
namespace Priritro.Core.Monitoring;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>Event produced while parsing the monitor endpoint stream.</summary>
public abstract record MonitorEvent
{
    /// <summary>A newly collected machine sample.</summary>
    /// <param name="Value">The collected sample.</param>
    public sealed record Sample(RawSample Value)
        : MonitorEvent;

    /// <summary>Unsupported operating system announcement.</summary>
    /// <param name="System">A sanitized operating-system label.</param>
    public sealed record Unsupported(string System)
        : MonitorEvent;

    /// <summary>Hostname announcement.</summary>
    /// <param name="Name">The hostname clients should display.</param>
    public sealed record Host(string Name)
        : MonitorEvent;

    /// <summary>Account announcement.</summary>
    /// <param name="Name">The account name.</param>
    public sealed record User(string Name)
        : MonitorEvent;

    /// <summary>Operating-system identity announcement.</summary>
    /// <param name="Id">The normalized operating-system identifier.</param>
    /// <param name="Like">The normalized operating-system ancestry.</param>
    /// <param name="Pretty">The human-readable operating-system label.</param>
    public sealed record Os(string Id, string Like, string Pretty)
        : MonitorEvent;
}

/// <summary>
/// Incremental parser for one monitoring process. A tick arrives as multiple lines and is emitted
/// only at its end; everything is bounded so a hostile endpoint cannot exhaust memory.
/// </summary>
public sealed class ServerStatsParser
{
    /// <summary>
    /// Raw device names already added as disks in the current tick; cleared at TICK so only the
    /// first accepted mount of each device is kept.
    /// </summary>
    private readonly HashSet<string> _seenDevices = [];

    /// <summary>
    /// Null before the first TICK and after each END; data lines that arrive then are dropped.
    /// </summary>
    private RawSample? _current;
    /// <summary>
    /// Chooses the parser for untagged lines; reset to None at both TICK and END.
    /// </summary>
    private Section _section = Section.None;
    /// <summary>
    /// Counts only data lines inside a tick; markers and identity lines are not counted.
    /// </summary>
    private int _linesInTick;

    /// <summary>Safety cap on the protocol lines accepted inside one tick.</summary>
    public const int MaximumLinesPerTick = 5000;

    // An identity line is re-announced every tick that contains one while nothing changed; only
    // genuine changes (including the first announcement) are forwarded to clients.
    private MonitorEvent? _lastHost;
    private MonitorEvent? _lastUser;
    private MonitorEvent? _lastOs;

    /// <summary>
    /// Records compare by value, so an equal repeat returns null and leaves last unchanged.
    /// Example: Host("a"), Host("a"), Host("b"), Host("a") yields a, null, b, a.
    /// </summary>
    private static MonitorEvent? Changed(ref MonitorEvent? last, MonitorEvent e)
    {
        if (e == last)
        {
            return null;
        }

        last = e;
        return e;
    }

    /// <summary>
    /// Loopback and container-bridge traffic is excluded.
    /// </summary>
    private static bool IsCounted(string name) =>
        name is not "lo" and not "lo0"
        && !name.StartsWith("veth", StringComparison.Ordinal)
        && !name.StartsWith("docker", StringComparison.Ordinal)
        && !name.StartsWith("br-", StringComparison.Ordinal)
        && !name.StartsWith("virbr", StringComparison.Ordinal);

    /// <summary>
    /// Splits only on the space character; runs of spaces collapse, but tabs stay inside fields.
    /// </summary>
    private static string[] Fields(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    // Non-negative integer; signs, floating point, and scientific forms are rejected.
    private static ulong? UInt(string text) =>
        ulong.TryParse(text, NumberStyles.None, Invariant, out var value) ? value : null;

    // Any decimal the endpoint reports (percentages, load averages, uptime seconds); the
    // caller decides about sign, magnitude and finiteness.
    private static double? Number(string text) =>
        double.TryParse(
            text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            Invariant,
            out var value) ? value : null;

    /// <summary>Feeds one protocol line; yields an event when a tick completes.</summary>
    public MonitorEvent? Feed(string raw)
    {
        // Trimming also strips a trailing carriage return, so the exact marker comparisons below
        // still match.
        var line = raw.Trim();

        // Unsupported is not deduplicated and is returned even when the cleaned label is empty.
        if (line.StartsWith("@@UNSUPPORTED@@", StringComparison.Ordinal))
        {
            return new MonitorEvent.Unsupported(
                Clean(line["@@UNSUPPORTED@@".Length..], 64));
        }

        if (line.StartsWith("@@HOST@@", StringComparison.Ordinal))
        {
            var name = Clean(line["@@HOST@@".Length..], 64);
            // An empty cleaned name yields no event and keeps the previous host for comparison.
            return name.Length == 0 ? null : Changed(ref _lastHost, new MonitorEvent.Host(name));
        }

        if (line.StartsWith("@@USER@@", StringComparison.Ordinal))
        {
            var name = Clean(line["@@USER@@".Length..], 32);
            return name.Length == 0 ? null : Changed(ref _lastUser, new MonitorEvent.User(name));
        }

        if (line.StartsWith("@@OS@@", StringComparison.Ordinal))
        {
            // The split is capped at three parts, so any further '|' stays in the pretty label.
            // Example: "a|b|c|d" gives id "a", like "b", pretty "c|d".
            var parts = line["@@OS@@".Length..].Split('|', 3);
            if (parts.Length != 3)
            {
                return null;
            }

            // Each ancestry word is normalized separately, and words left empty are dropped before
            // rejoining with single spaces.
            var like = string.Join(
                ' ',
                Fields(parts[1]).Select(Identifier).Where(s => s.Length > 0));

            // Unlike host and user, an OS event is produced even when the id or label normalizes
            // to empty.
            return Changed(
                ref _lastOs,
                new MonitorEvent.Os(
                    Identifier(parts[0]),
                    like,
                    Clean(parts[2], 80)));
        }

        if (line == "@@TICK@@")
        {
            // A TICK without a preceding END silently discards the unfinished sample.
            _current = new RawSample();
            _section = Section.None;
            _seenDevices.Clear();
            _linesInTick = 0;
            return null;
        }

        if (line == "@@END@@")
        {
            // An END with no open tick, such as a second END, produces nothing.
            var finished = _current;
            _current = null;
            _section = Section.None;
            if (finished is null)
            {
                return null;
            }

            // Classify runs before the merge, so the data volume's flags are looked up under its
            // own mount point before it is renamed to "/".
            Classify(finished);
            MergeMacSystemVolumes(finished);
            return new MonitorEvent.Sample(finished);
        }

        if (line == "@@NET@@")
        {
            _section = Section.Net;
            return null;
        }

        if (line == "@@DF@@")
        {
            _section = Section.Disks;
            return null;
        }

        if (line == "@@MOUNTS@@")
        {
            _section = Section.Mounts;
            return null;
        }

        if (line == "@@WHO@@")
        {
            _section = Section.Who;
            return null;
        }

        var current = _current;
        if (current is null)
        {
            return null;
        }

        // Once past the cap, the rest of the tick's data is ignored, but END is matched earlier
        // and still emits the sample.
        if (++_linesInTick > MaximumLinesPerTick)
        {
            return null;
        }

        // In the who section every line goes to ParseWho, including @@-tagged lines such as
        // @@LOAD@@.
        if (_section == Section.Who)
        {
            ParseWho(current, line);
            return null;
        }

        // In the mounts section, @@-tagged lines still fall through to the tag handling below.
        if (_section == Section.Mounts && !line.StartsWith("@@", StringComparison.Ordinal))
        {
            ParseMount(current, line);
            return null;
        }

        if (line.StartsWith("@@LOAD@@", StringComparison.Ordinal))
        {
            // Takes at most the first three fields and drops unparsable or non-finite ones, so the
            // list can be shorter than three.
            current.Load = Fields(line["@@LOAD@@".Length..])
                .Take(3)
                .Select(Number)
                .OfType<double>()
                .Where(double.IsFinite)
                .ToList();
            return null;
        }

        if (line.StartsWith("@@CPU@@", StringComparison.Ordinal))
        {
            var value = Number(line["@@CPU@@".Length..].Trim());
            // An unparsable or non-finite value keeps whatever CPU figure the tick already has.
            if (value is { } percent && double.IsFinite(percent))
            {
                current.CpuPercent = percent;
            }

            return null;
        }

        if (line.StartsWith("@@UP@@", StringComparison.Ordinal))
        {
            var value = Number(line["@@UP@@".Length..].Trim());
            // Unlike CPU, an invalid uptime resets the value to zero.
            current.Uptime = value is { } seconds && double.IsFinite(seconds) ? seconds : 0.0;
            return null;
        }

        if (line.StartsWith("@@USERS@@", StringComparison.Ordinal))
        {
            // A leading sign is allowed, so negative counts pass through unchanged; anything
            // unparsable becomes zero.
            current.Users = int.TryParse(
                line["@@USERS@@".Length..].Trim(),
                NumberStyles.AllowLeadingSign,
                Invariant,
                out var count) ? count : 0;

            return null;
        }

        // The trailing space matches the aggregate "cpu" line but not per-core lines like "cpu0".
        // Unparsable counters are dropped, which shifts later indices. Example: "cpu 10 0 5 100 3"
        // gives total 118 and idle 100+3=103; fewer than five counters leaves both unset.
        if (line.StartsWith("cpu ", StringComparison.Ordinal))
        {
            var fields = Fields(line).Skip(1).Take(8).Select(UInt).OfType<ulong>().ToList();
            if (fields.Count >= 5)
            {
                current.CpuTotal = fields.Aggregate(0UL, Saturating.Add);
                current.CpuIdle = Saturating.Add(fields[3], fields[4]);
            }

            return null;
        }

        if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
        {
            // Kilobytes reads the second field. Example: "MemTotal: 16384 kB" gives 16384.
            current.MemTotalKB = Kilobytes(line);
            return null;
        }

        if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
        {
            current.MemAvailableKB = Kilobytes(line);
            return null;
        }

        if (line.StartsWith("SwapTotal:", StringComparison.Ordinal))
        {
            current.SwapTotalKB = Kilobytes(line);
            return null;
        }

        if (line.StartsWith("SwapFree:", StringComparison.Ordinal))
        {
            current.SwapFreeKB = Kilobytes(line);
            return null;
        }

        // Interface and disk rows are checked only after the memory and CPU tags, so a row
        // starting with one of those tags is taken as that tag.
        if (_section == Section.Net)
        {
            ParseNet(current, line);
        }
        else if (_section == Section.Disks)
        {
            ParseDisk(current, line);
        }

        return null;
    }

    /// <summary>Derives display policy (filesystem class, technical volumes) per mount.</summary>
    private static void Classify(RawSample sample)
    {
        // Without a mount entry, the lowercased device name acts as the type. Example: device
        // "tmpfs" with no mount row has type "tmpfs" and becomes Technical. A mount entry
        // overrides the type, and its read-only flag is combined with the type-based flag.
        for (var i = 0; i < sample.Disks.Count; i++)
        {
            var disk = sample.Disks[i];
            var type = disk.Device.ToLowerInvariant();
            var readOnly = false;

            if (sample.Mounts.TryGetValue(disk.Mount, out var mount))
            {
                type = mount.Type;
                readOnly = mount.ReadOnly;
            }

            sample.Disks[i] = disk with
            {
                ReadOnly = readOnly || ReadOnlyTypes.Contains(type),
                Technical = TechnicalTypes.Contains(type),
            };
        }
    }

    private static void ParseMount(RawSample current, string line)
    {
        // Splits into type, "ro"/"rw" flag, and a mount point that keeps inner spaces.
        var fields = SplitMax(line, 3);
        // Once 64 mount points are stored, every further row is dropped, including rows that would
        // update an existing key.
        if (fields.Count != 3 || fields[1] is not ("ro" or "rw") || current.Mounts.Count >= 64)
        {
            return;
        }

        // Mount points arrive with octal escapes for special characters.
        var mount = Clean(UnescapeOctal(fields[2].Trim()), 128);
        if (mount.Length == 0)
        {
            return;
        }

        // A later row for the same cleaned mount point replaces the earlier one. The type goes
        // through Identifier, so it is lowercase, matching the lowercase type sets.
        current.Mounts[mount] = new MountInfo(Identifier(fields[0]), fields[1] == "ro");
    }

    /// <summary>
    /// Decodes a backslash followed by three octal digits (first digit 0-3) into one character from
    /// 0 to 255. Example: "\040" is 0*64+4*8+0 = 32, a space. Malformed escapes are copied
    /// literally.
    /// </summary>
    private static string UnescapeOctal(string text)
    {
        if (!text.Contains('\\'))
        {
            return text;
        }

        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 3 < text.Length
                && text[i + 1] is >= '0' and <= '3'
                && text[i + 2] is >= '0' and <= '7'
                && text[i + 3] is >= '0' and <= '7')
            {
                result.Append((char)((text[i + 1] - '0') * 64 + (text[i + 2] - '0') * 8 + (text[i + 3] - '0')));
                i += 3;
            }
            else
            {
                result.Append(text[i]);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// macOS backs "/" with a sealed read-only snapshot; the writable data volume under
    /// /System/Volumes/Data is the actual disk operators care about.
    /// </summary>
    private static void MergeMacSystemVolumes(RawSample sample)
    {
        // Only when a data volume is reported: the "/" entry is removed and the data volume takes
        // the name "/", keeping its own sizes and flags.
        if (!sample.Disks.Any(d => d.Mount == "/System/Volumes/Data"))
        {
            return;
        }

        sample.Disks.RemoveAll(d => d.Mount == "/");
        for (var i = 0; i < sample.Disks.Count; i++)
        {
            if (sample.Disks[i].Mount == "/System/Volumes/Data")
            {
                sample.Disks[i] = sample.Disks[i] with { Mount = "/" };
            }
        }
    }

    /// <summary>
    /// Reads a name, a terminal, the remaining fields, and an optional parenthesized origin,
    /// keeping at most 20 users per tick. Example: "root pts/0 a b (h)" gives root, pts/0, "a b",
    /// origin "h".
    /// </summary>
    private static void ParseWho(RawSample current, string line)
    {
        if (current.LoggedUsers.Count >= 20)
        {
            return;
        }

        var fields = Fields(line);
        if (fields.Length < 2)
        {
            return;
        }

        string? origin = null;
        var rest = fields.Skip(2).ToList();

        // A trailing "(origin)" field is sanitized as a unit rather than joined into the
        // terminal name.
        if (rest.Count > 0
            && rest[^1] is var tail
            && tail.StartsWith('(')
            && tail.EndsWith(')')
            && tail.Length >= 2)
        {
            var originText = Clean(tail[1..^1], 64);
            origin = originText.Length == 0 ? null : originText;
            // The origin field is removed even when it cleans to empty, in which case origin stays
            // null.
            rest.RemoveAt(rest.Count - 1);
        }

        var name = Clean(fields[0], 32);
        if (name.Length == 0)
        {
            return;
        }

        current.LoggedUsers.Add(
            new LoggedUser(name, Clean(fields[1], 16), Clean(string.Join(' ', rest), 24), origin));
    }

    /// <summary>Removes control and format characters, trims, and bounds length in graphemes.</summary>
    /// <remarks>
    /// Neutralizes terminal escapes and bidirectional or zero-width spoofing in names.
    /// Extended grapheme clusters stay intact.
    /// </remarks>
    public static string Clean(string text, int limit)
    {
        // Stripping stops early once the text is clearly longer than the limit can use.
        var stripped = new StringBuilder(Math.Min(text.Length, 4096));
        // Enumerating runes keeps surrogate pairs whole; ill-formed UTF-16 comes through as the
        // replacement character rather than being dropped.
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is not (UnicodeCategory.Control or UnicodeCategory.Format))
            {
                stripped.Append(rune.ToString());
                // Example: with limit 64, collection stops once more than 320 UTF-16 units are
                // kept.
                if (stripped.Length > limit * 4 + 64)
                {
                    break;
                }
            }
        }

        // Trimming after stripping also removes whitespace that stripped format characters had
        // hidden.
        var cleaned = stripped.ToString().Trim();

        // Limit by text elements so grapheme clusters are never split.
        var elements = StringInfo.GetTextElementEnumerator(cleaned);
        var result = new StringBuilder();
        // Counts text elements, not chars, and a limit of zero yields an empty string.
        for (var count = 0; count < limit && elements.MoveNext(); count++)
        {
            result.Append(elements.GetTextElement());
        }

        return result.ToString();
    }

    /// <summary>Normalizes an untrusted platform ID to a small identifier charset.</summary>
    public static string Identifier(string text)
    {
        var result = new StringBuilder();
        // Keeps lowercase letters and digits from any script plus '-', '.', '_', up to 40 chars.
        // Example: "Ubuntu Linux!" becomes "ubuntulinux".
        var lowered = text.ToLowerInvariant();
        for (var i = 0; i < lowered.Length; i++)
        {
            var ch = lowered[i];
            if (result.Length >= 40)
            {
                break;
            }

            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_')
            {
                result.Append(ch);
            }
        }

        return result.ToString();
    }

    private static ulong Kilobytes(string line)
    {
        var fields = Fields(line);
        // A missing or unparsable value becomes zero.
        return fields.Length < 2 ? 0UL : UInt(fields[1]) ?? 0UL;
    }

    private static void ParseNet(RawSample current, string line)
    {
        // Splits at the first colon into interface name and counters.
        var separator = line.IndexOf(':');
        if (separator < 0)
        {
            return;
        }

        var device = line[..separator].Trim();
        if (!IsCounted(device))
        {
            return;
        }

        // Unparsable counters are dropped, so later indices shift. The first counter adds to
        // RxBytes and the ninth to TxBytes, both summed over all counted interfaces with
        // saturation.
        var fields = Fields(line[(separator + 1)..]).Select(UInt).OfType<ulong>().ToList();
        if (fields.Count < 9)
        {
            return;
        }

        current.RxBytes = Saturating.Add(current.RxBytes, fields[0]);
        current.TxBytes = Saturating.Add(current.TxBytes, fields[8]);
    }

    /// <summary>Pseudo filesystems, not /proc/mounts types; see <see cref="TechnicalTypes"/> for those.</summary>
    private static readonly HashSet<string> PseudoDevices = new(StringComparer.Ordinal)
    {
        "tmpfs", "devtmpfs", "overlay", "shm", "udev", "none", "proc", "sysfs",
        "cgroup", "cgroup2", "efivarfs", "devpts", "securityfs", "pstore", "debugfs", "tracefs",
        "configfs", "fusectl", "mqueue", "hugetlbfs", "ramfs", "squashfs", "nsfs", "binfmt_misc",
        "autofs", "rpc_pipefs", "systemd-1",
    };

    /// <summary>Filesystem types that are read-only by nature.</summary>
    private static readonly HashSet<string> ReadOnlyTypes = new(StringComparer.Ordinal)
    {
        "squashfs", "iso9660", "erofs", "cd9660", "udf",
    };

    /// <summary>Types that are always OS plumbing regardless of mount prefix.</summary>
    private static readonly HashSet<string> TechnicalTypes = new(StringComparer.Ordinal)
    {
        "overlay", "tmpfs", "devtmpfs", "ramfs", "shm",
    };

    /// <summary>
    /// A mount is ignored when it equals a prefix or lies under it; the added "/" keeps "/run" from
    /// matching "/runner".
    /// </summary>
    private static readonly string[] IgnoredMountPrefixes =
    [
        "/var/lib/docker", "/snap", "/run", "/sys", "/proc", "/dev",
        "/System/Volumes/VM", "/System/Volumes/Preboot", "/System/Volumes/Update",
        "/System/Volumes/xarts", "/System/Volumes/iSCPreboot", "/System/Volumes/Hardware",
        "/Volumes/Recovery", "/private/var/vm",
        "/Library/Developer/CoreSimulator", "/Library/Developer/DVTDownloads",
    ];

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private void ParseDisk(RawSample current, string line)
    {
        // Mount points can contain spaces; the mount is the rest of the line.
        var fields = SplitMax(line, 6);
        // Expects device, size, used, available, one unused field, then the mount point as the
        // rest of the line.
        if (fields.Count != 6 || UInt(fields[1]) is not { } size || UInt(fields[2]) is not { } used
            || UInt(fields[3]) is not { } available)
        {
            return;
        }

        var device = fields[0];
        var mount = fields[5].Trim();

        // Pseudo filesystems (unless mounted as root) and empty volumes are skipped; the first
        // mount per device wins.
        if (!device.StartsWith('/') && mount != "/"
            && PseudoDevices.Contains(device.ToLowerInvariant())
            || size == 0)
        {
            return;
        }

        if (IgnoredMountPrefixes.Any(
            p => mount == p || mount.StartsWith(p + "/", StringComparison.Ordinal)))
        {
            return;
        }

        // Devices are recorded only after the other filters pass, so a skipped row never blocks a
        // later row of the same device. The cap is twelve disks.
        if (current.Disks.Count >= 12 || !_seenDevices.Add(device))
        {
            return;
        }

        // Filtering and the seen-device set use the raw names; only the stored values are cleaned.
        current.Disks.Add(new DiskUsage(Clean(device, 128), Clean(mount, 128), size, used, available));
    }

    private static List<string> SplitMax(string line, int count)
    {
        // The last allowed field takes the rest of the line with its inner and trailing spaces, so
        // callers trim it. Example: SplitMax("a  b c d", 2) gives ["a", "b c d"]; a shorter line
        // gives fewer fields.
        var fields = new List<string>();
        var index = 0;
        while (index < line.Length)
        {
            while (index < line.Length && line[index] == ' ')
            {
                index++;
            }

            if (index >= line.Length)
            {
                break;
            }

            if (fields.Count == count - 1)
            {
                fields.Add(line[index..]);
                break;
            }

            var start = index;
            while (index < line.Length && line[index] != ' ')
            {
                index++;
            }

            fields.Add(line[start..index]);
        }

        return fields;
    }

    /// <summary>
    /// Outside the Net, Disks, Mounts and Who sections, only tagged lines are read.
    /// </summary>
    private enum Section
    {
        None,
        Net,
        Disks,
        Mounts,
        Who,
    }
}
