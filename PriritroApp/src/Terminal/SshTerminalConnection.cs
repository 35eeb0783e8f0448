/*
 * Adapts SshShell to the terminal control. The constructor relays the shell's events through this
 * object's events. Output passes through TerminalOutputFilter and BracketedPasteTracker before it
 * reaches TerminalOutput. Input, paste, resize and close are forwarded to the shell, and exit
 * state, error, rejected host key and fallback are read straight from it. The shell also gets two
 * callbacks: one subscribes to the session's agent-wait changes and returns a handle that
 * unsubscribes, and the other reports legacy algorithms as an info notice.
 */
using Priritro.App.UI;
using Priritro.Core;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Microsoft.Terminal.Wpf;

namespace Priritro.App.Terminal;

/// <summary>Pont entre la bibliothèque SSH et le contrôle terminal WPF.</summary>
public sealed class SshTerminalConnection : ISessionTerminal
{
    public const int ConnectionLost = 255;

    readonly SshShell _shell;
    readonly TerminalOutputFilter _filter = new();
    readonly BracketedPasteTracker _bracketed = new();

    public event EventHandler<TerminalOutputEventArgs>? TerminalOutput;
    public event Action<int>? Exited;
    public event Action<string>? RawOutput;
    public event Action? Connected;
    public event Action<SshShellNotice, string>? Notice;

    public Func<string, bool>? InputFilter { get; set; }

    public bool HasExited => _shell.HasExited;
    /// <summary>Mode « collage entre crochets » (DEC 2004) demandé par l'autre côté : Paste
    /// l'utilise pour encadrer le texte collé.</summary>
    public bool BracketedPaste { get; private set; }
    public string? Error => _shell.Error;
    /// <summary>La clé présentée par le serveur, quand l'hôte ne correspondait pas à
    /// l'enregistrement.</summary>
    public Core.Ssh.HostKeyWarning? RejectedHostKey => _shell.RejectedHostKey;
    /// <summary>La session demande ssh.exe (<see cref="SshFallbackException"/>).</summary>
    public bool FallsBack => _shell.FallsBack;

    public SshTerminalConnection(SessionConnection ssh)
    {
        _shell = new SshShell(ssh, () =>
            {
                // The subscription is made only when the shell calls this callback. It is undone
                // when the shell disposes the returned Release.
                ssh.AgentWaitChanged += OnAgentWait;
                return new Release(() => ssh.AgentWaitChanged -= OnAgentWait);
            },
            () =>
            {
                // The notice appears only when the session used at least one legacy algorithm.
                if (ssh.LegacyAlgorithmsUsed is { Count: > 0 } legacy)
                    Notice?.Invoke(SshShellNotice.Info,
                        Core.Ssh.LegacyAlgorithms.Line(legacy));
            });
        _shell.Output += OnShellOutput;
        _shell.Connected += () => Connected?.Invoke();
        _shell.Notice += (kind, text) => Notice?.Invoke(kind, text);
        _shell.Exited += code => Exited?.Invoke(code);

        // Start of a wait sends AgentWaitText. The end sends AgentWaitDone with empty text.
        void OnAgentWait(bool waiting, string comment) =>
            Notice?.Invoke(waiting ? SshShellNotice.AgentWaiting : SshShellNotice.AgentWaitDone,
                waiting ? AgentWaitText(comment) : "");
    }

    /// <summary>
    /// Runs the given action each time Dispose is called.
    /// </summary>
    sealed class Release(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>Le texte affiché pendant l'attente de l'agent : gris, et fini par un retour
    /// à la ligne.</summary>
    internal static string AgentWaitText(string comment)
    {
        string? sock = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        // An unset or empty SSH_AUTH_SOCK falls back to the Windows OpenSSH agent pipe.
        var target = sock is { Length: > 0 } s ? s : @"\\.\pipe\openssh-ssh-agent";
        // The pipe's owner is looked up only when the pipe is reachable. Otherwise the name stays
        // empty and the generic text is used.
        var who = AgentProbe.IsReachablePipe(target) ? AgentProbe.OwnerOf(target) : "";
        // Only two recognised owner names get the message that names the owner and asks for
        // approval in its window.
        var message = who is "Bitwarden" or "1Password"
            ? L.F("En attente de %@ : autorisez l'utilisation de la clé SSH dans sa fenêtre pour continuer.", who)
            : L.T("En attente de l'agent SSH…");
        // A non-empty comment is appended in parentheses, so comment "k" adds " (k)".
        if (comment.Length > 0) message += $" ({comment})";
        // The message is wrapped in the 256-colour grey index 245 and a reset, then ends with CRLF
        // so the following output starts on a new line.
        return "\x1b[38;5;245m" + message + "\x1b[0m\r\n";
    }

    public void Start() => _shell.Start();

    void OnShellOutput(string received)
    {
        RawOutput?.Invoke(received);
        string filtered = _filter.Filter(received);
        // BracketedPaste takes the tracker's state after every chunk, so Paste follows the latest
        // mode the server requested.
        BracketedPaste = _bracketed.Feed(filtered);
        if (filtered.Length > 0)
            TerminalOutput?.Invoke(this, new TerminalOutputEventArgs(filtered));
    }

    public void WriteInput(string data)
    {
        // A filter that returns true consumes the input, and it runs even after the shell has
        // exited.
        if (InputFilter?.Invoke(data) == true) return;
        if (HasExited) return;
        _shell.Write(System.Text.Encoding.UTF8.GetBytes(data));
    }

    public void Paste(string text)
    {
        // Line breaks become CR, and any end marker in the text is removed before bracketing so
        // pasted content cannot close the bracket early.
        string normalized = text.Replace("\r\n", "\r").Replace('\n', '\r');
        if (BracketedPaste)
            normalized = "\x1b[200~" + normalized.Replace("\x1b[201~", "") + "\x1b[201~";
        WriteInput(normalized);
    }

    public void Resize(uint rows, uint columns) => _shell.Resize(rows, columns);

    public void Close() => _shell.Close();
}
