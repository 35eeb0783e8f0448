namespace Priritro.Core.Monitoring;

/// <summary>
/// The metrology script: long-running, sent on stdin to <c>sh -s</c> (no chmod/mktemp). Portable Linux
/// and macOS. The lines between two <c>@@TICK@@</c> form one measurement; the pace is set by the
/// script's own sleep.
/// </summary>
public static class MonitorScript
{
    /// <summary>
    /// Reading the script from stdin needs no file written on the server.
    /// </summary>
    public const string Command = "sh -s";

    /// <summary>
    /// Every command in the loop that could read stdin gets &lt;/dev/null. sh -s reads this very
    /// script from stdin, and such a command would swallow the rest of it. The macOS branch prints
    /// Linux-style lines (MemTotal/MemAvailable in kB, interface lines shaped like /proc/net/dev),
    /// so one parser reads both. Its loop never ends, so it never falls through to the Linux part.
    /// top's one-second sample plus sleep 1 keeps roughly the Linux two-second pace. The first two
    /// lines must stay identical to LinuxOnlyCheck, and the df line to the text WithFakeProc
    /// replaces. Otherwise Replace finds nothing and tests read the real system. The literal takes
    /// the source file's line breaks, which is why ToSend turns CRLF into LF.
    /// </summary>
    public const string Remote = """
OS="$(uname -s)"
case "$OS" in Linux|Darwin) ;; *) echo "@@UNSUPPORTED@@ $OS"; exit 0 ;; esac
if [ "$OS" = Darwin ]; then
  printf '@@HOST@@ %s\n' "$(hostname 2>/dev/null)"
  printf '@@USER@@ %s\n' "$(id -un 2>/dev/null)"
  printf '@@OS@@ macos||macOS %s\n' "$(sw_vers -productVersion 2>/dev/null)"
  BOOT="$(sysctl -n kern.boottime 2>/dev/null | awk -F'[ ,]+' '{print $4}')"
  MEM="$(sysctl -n hw.memsize 2>/dev/null)"
  while :; do
    printf '\n@@TICK@@\n'
    top -l 2 -s 1 -n 0 </dev/null 2>/dev/null | awk '/^CPU usage/ { for (i = 1; i <= NF; i++) if ($i == "idle") { v = $(i - 1); sub("%", "", v); idle = v } } END { if (idle != "") printf "@@CPU@@ %.1f\n", 100 - idle }'
    vm_stat </dev/null 2>/dev/null | awk -v total="$MEM" '/page size of/ { ps = $8 } /^Pages free/ { f = $3 } /^Pages inactive/ { i = $3 } /^Pages speculative/ { s = $3 } END { printf "MemTotal: %d kB\nMemAvailable: %d kB\n", total / 1024, (f + i + s) * ps / 1024 }'
    sysctl -n vm.swapusage </dev/null 2>/dev/null | awk 'function kb(x, v, u) { v = x + 0; u = substr(x, length(x)); if (u == "G") v *= 1048576; else if (u == "M") v *= 1024; return v } { printf "SwapTotal: %d kB\nSwapFree: %d kB\n", kb($3), kb($9) }'
    printf '\n@@LOAD@@ %s\n' "$(sysctl -n vm.loadavg 2>/dev/null | tr -d '{}' | awk '{print $1, $2, $3}')"
    NOW="$(perl -MTime::HiRes=time -e 'printf "%.2f", time' 2>/dev/null)"
    [ -n "$NOW" ] || NOW="$(date +%s)"
    printf '@@UP@@ %s\n' "$(awk -v n="$NOW" -v b="$BOOT" 'BEGIN { printf "%.2f", n - b }')"
    printf '@@NET@@\n'
    netstat -ibn </dev/null 2>/dev/null | awk '$3 ~ /^<Link/ && $1 ~ /^en[0-9]+[*]?$/ { n = $1; sub("[*]", "", n); printf "%s: %s 0 0 0 0 0 0 0 %s\n", n, $(NF - 4), $(NF - 1) }'
    printf '\n@@DF@@\n'
    { df -P -k -l 2>/dev/null || df -P -k 2>/dev/null; } | tail -n +2
    printf '\n@@MOUNTS@@\n'
    mount 2>/dev/null | awk '{ i = index($0, " on "); if (i == 0) next; s = substr($0, i + 4); j = 0; for (k = length(s) - 1; k > 0 && j == 0; k--) if (substr(s, k, 2) == " (") j = k; if (j == 0) next; o = substr(s, j + 2); t = o; sub("[,)].*", "", t); ro = (o ~ "read-only") ? "ro" : "rw"; if (ro == "ro" || t ~ "^(cd9660|udf)$") print t, ro, substr(s, 1, j - 1) }' | head -n 64
    printf '\n@@USERS@@ %s\n' "$(who 2>/dev/null | wc -l)"
    printf '@@WHO@@\n'
    who 2>/dev/null | head -n 20
    printf '@@END@@\n\n\n'
    sleep 1
  done
fi
printf '@@HOST@@ %s\n' "$(hostname 2>/dev/null || cat /proc/sys/kernel/hostname)"
printf '@@USER@@ %s\n' "$(id -un 2>/dev/null)"
if [ -r /etc/os-release ]; then
  printf '@@OS@@ %s|%s|%s\n' "$(sed -n 's/^ID=//p' /etc/os-release | head -n 1 | tr -d '"')" "$(sed -n 's/^ID_LIKE=//p' /etc/os-release | head -n 1 | tr -d '"')" "$(sed -n 's/^PRETTY_NAME=//p' /etc/os-release | head -n 1 | tr -d '"')"
fi
while :; do
  printf '\n@@TICK@@\n'
  head -n 1 /proc/stat
  grep -E '^(MemTotal|MemAvailable|SwapTotal|SwapFree):' /proc/meminfo
  printf '\n@@LOAD@@ %s\n' "$(cut -d' ' -f1-3 /proc/loadavg)"
  printf '@@UP@@ %s\n' "$(cut -d' ' -f1 /proc/uptime)"
  printf '@@NET@@\n'
  tail -n +3 /proc/net/dev
  printf '\n@@DF@@\n'
  { df -P -k -l 2>/dev/null || df -P -k 2>/dev/null; } | tail -n +2
  printf '\n@@MOUNTS@@\n'
  awk '$2 !~ "^/(proc|sys|dev|run)(/|$)" && ($3 ~ "^(squashfs|overlay|tmpfs|devtmpfs|ramfs|iso9660|erofs)$" || $4 ~ "^ro(,|$)") { print $3, ($4 ~ "^ro(,|$)" ? "ro" : "rw"), $2 }' /proc/mounts 2>/dev/null | head -n 64
  printf '\n@@USERS@@ %s\n' "$(who 2>/dev/null | wc -l)"
  printf '@@WHO@@\n'
  who 2>/dev/null | head -n 20
  printf '@@END@@\n\n\n'
  sleep 2
done

""";

    // Exact text of the OS check at the top of the script. Tests force the Linux loop on the development
    // machine by replacing it with OS=Linux.
    public const string LinuxOnlyCheck = """
OS="$(uname -s)"
case "$OS" in Linux|Darwin) ;; *) echo "@@UNSUPPORTED@@ $OS"; exit 0 ;; esac
""";

    /// <summary>Linux script redirected to simulated files (unit tests): same protocol, swapped
    /// sources. df comes from <c>df.txt</c> so that the unit tests do not read the real OS mounts.</summary>
    public static string WithFakeProc(string folder) => Remote
        .Replace(LinuxOnlyCheck, "OS=Linux", StringComparison.Ordinal)
        .Replace("{ df -P -k -l 2>/dev/null ||", $"{{ cat {folder}/df.txt 2>/dev/null || df -P -k -l 2>/dev/null ||", StringComparison.Ordinal)
        .Replace("/proc/", folder + "/", StringComparison.Ordinal)
        .Replace("/etc/os-release", folder + "/os-release", StringComparison.Ordinal);

    /// <summary>Sent script: LF line breaks only (sh -s over ssh).</summary>
    public static string ToSend() => Remote.Replace("\r\n", "\n", StringComparison.Ordinal);
}
