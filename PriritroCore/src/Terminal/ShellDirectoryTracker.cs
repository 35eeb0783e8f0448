namespace Priritro.Core.Terminal;

using System.Globalization;

/// <summary>
/// Quel est le dossier de travail du shell, sur l'hôte même où il tourne. Jamais le prompt distant, souvent faux, et trop loin du shell ponté par les rebonds.
/// </summary>
public sealed class ShellDirectoryTracker
{
    public const int MaximumScan = 4096;

    private const int MaximumChildren = 64;  // un shell a peu d'enfants
    private const int ScanBatch = 32;        // lus en parallèle

    /// <summary>Écart jusqu'auquel deux shells sont jugés lancés dans le même tic.</summary>
    private const long AmbiguousTicks = 0;

    private ProcStat? _shell;              // trouvé une fois, puis reconfirmé par un read du pid et du démarrage
    private bool _notLinux;
    public bool IsNotLinux => _notLinux;
    public int ShellPid => _shell?.Pid ?? 0;

    public async Task<ShellDirectoryResult> ReadAsync(IProcReader proc, Func<ShellPosition?> position, CancellationToken token)
    {
        if (_notLinux)
        {
            return new ShellDirectoryResult(ShellDirectoryStatus.NotLinux, null, false, "pas de /proc");
        }
        var known = _shell;
        if (known is not null)
        {
            var stat = ProcStat.Parse(await proc.ReadTextAsync($"/proc/{known.Pid}/stat", token));
            // When a pid is reused, the new process shows another start time or parent, so the
            // shell is searched for again.
            _shell = stat is not null && stat.StartTime == known.StartTime && stat.ParentPid == known.ParentPid ? stat : null;
        }
        if (_shell is null)
        {
            var found = await FindShellAsync(proc, position, token);
            if (found.failure is not null)
            {
                return found.failure;
            }
            _shell = found.shell;
        }
        var shell = _shell!;

        // The shell is at its prompt when the terminal's foreground group is its own group.
        var atPrompt = shell.ForegroundGroup == shell.ProcessGroup;
        string? path = null;
        // A foreground group id is its leader's pid, so while a job runs its directory is read
        // first. A value of 0 or -1 means there is no foreground group. If the leader's link is
        // unreadable, the shell's own directory is used.
        if (shell.ForegroundGroup > 0 && !atPrompt)
        {
            path = Clean(await proc.ReadLinkAsync($"/proc/{shell.ForegroundGroup}/cwd", token));
        }
        path ??= Clean(await proc.ReadLinkAsync($"/proc/{shell.Pid}/cwd", token));
        return path is null
            ? new ShellDirectoryResult(ShellDirectoryStatus.Unknown, null, false, "dossier du shell illisible")
            : new ShellDirectoryResult(ShellDirectoryStatus.Found, path, atPrompt, null);
    }

    /// <summary>Remonte à sshd, cherche parmi les fils de session ouverts avec un terminal, prend le nième lancé selon l'app, nième suivant son rang dans la liste.</summary>
    private async Task<(ProcStat? shell, ShellDirectoryResult? failure)> FindShellAsync(IProcReader proc, Func<ShellPosition?> position, CancellationToken token)
    {
        var self = ProcStat.Parse(await proc.ReadTextAsync("/proc/self/stat", token));
        if (self is null)
        {
            _notLinux = true;
            return (null, new ShellDirectoryResult(ShellDirectoryStatus.NotLinux, null, false, "/proc/self/stat illisible"));
        }
        // Rank must fall in [0, Count); a missing or empty place stops the search.
        if (position() is not { Count: > 0 } place || place.Rank < 0 || place.Rank >= place.Count)
        {
            return (null, new ShellDirectoryResult(ShellDirectoryStatus.Unknown, null, false, "place du shell sur la connexion inconnue"));
        }
        // Le parent d'abord, nu sous sshd : interactif ouvert directement, ou après rebonds. Le pid de sshd ensuite, amené par un ordre distant.
        List<int> origins = [self.ParentPid];
        // When the reading process is sshd itself, its own children are searched after its
        // parent's.
        if (self.Command.StartsWith("sshd", StringComparison.Ordinal) && self.Pid != self.ParentPid)
        {
            origins.Add(self.Pid);
        }
        var detail = "aucun shell";
        // Pids 0 and 1 are never searched.
        foreach (var origin in origins.Where(p => p > 1))
        {
            var shells = await ShellChildrenAsync(proc, origin, token);
            if (shells.Count == 0)
            {
                continue;
            }
            // The rank only maps to a shell when the server shows exactly as many shells as the
            // app opened. With 3 found and 2 opened, the rank means nothing.
            if (shells.Count != place.Count)
            {
                detail = $"{shells.Count} shells sur le serveur, {place.Count} ouverts par l'app";
                continue;
            }
            // Oldest first. Equal start times fall back to pid, so the order is stable.
            shells.Sort((a, b) => a.StartTime == b.StartTime ? a.Pid.CompareTo(b.Pid) : a.StartTime.CompareTo(b.StartTime));
            var chosen = shells[place.Rank];
            // With AmbiguousTicks at 0, a neighbour started in the same tick makes the pick
            // unprovable, so this origin is dropped.
            var twin = (place.Rank > 0 && chosen.StartTime - shells[place.Rank - 1].StartTime <= AmbiguousTicks)
                || (place.Rank < shells.Count - 1 && shells[place.Rank + 1].StartTime - chosen.StartTime <= AmbiguousTicks);
            if (twin)
            {
                detail = "shells lancés dans le même tic d'horloge, impossibles à ordonner";
                continue;
            }
            return (chosen, null);
        }
        return (null, new ShellDirectoryResult(ShellDirectoryStatus.Unknown, null, false, detail));
    }

    /// <summary>Fils de la session distante. Le chemin direct d'abord ; le balayage de /proc en repli.</summary>
    private static async Task<List<ProcStat>> ShellChildrenAsync(IProcReader proc, int parent, CancellationToken token)
    {
        List<ProcStat> children = [];
        // This file lists only the children of the main thread, whose tid equals the pid.
        var list = await proc.ReadTextAsync($"/proc/{parent}/task/{parent}/children", token);
        if (list is not null)
        {
            var pids = list.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : 0)
                .Where(p => p > 0).Take(MaximumChildren);
            var stats = await Task.WhenAll(pids.Select(async pid => ProcStat.Parse(await proc.ReadTextAsync($"/proc/{pid}/stat", token))));
            children.AddRange(stats.OfType<ProcStat>());
        }
        else
        {
            // Sans le fichier des fils : le balayage, réservé à ce repli.
            var names = await proc.ListAsync("/proc", token) ?? [];
            var pids = names.Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0)
                .Where(p => p > 0).Take(MaximumScan).ToList();
            // Reads go in batches of 32, which bounds concurrent reads over up to 4096 pids.
            for (var start = 0; start < pids.Count; start += ScanBatch)
            {
                var stats = await Task.WhenAll(pids.Skip(start).Take(ScanBatch).Select(async pid => ProcStat.Parse(await proc.ReadTextAsync($"/proc/{pid}/stat", token))));
                children.AddRange(stats.OfType<ProcStat>().Where(s => s.ParentPid == parent));
            }
        }
        // Interactive shells are direct children of the origin that lead their session and have a
        // controlling terminal. The parent test is repeated here because the direct path does not
        // check it.
        return children.Where(s => s.ParentPid == parent && s.Tty != 0 && s.Session == s.Pid).ToList();
    }

    /// <summary>Le lien du noyau gardé seulement s'il est absolu, pas trop long, ni supprimé, ni porteur de caractères de contrôle. Les autres : null.</summary>
    internal static string? Clean(string? link)
    {
        // The kernel appends " (deleted)" to the link of a removed directory, and such a path no
        // longer exists.
        if (link is null || link.Length > MaximumScan || !link.StartsWith('/') || link.EndsWith(" (deleted)", StringComparison.Ordinal))
        {
            return null;
        }
        // Control characters are refused, so a returned path never carries terminal sequences.
        return link.Any(char.IsControl) ? null : link;
    }
}
