using System;
using Microsoft.Terminal.Wpf;

namespace Priritro.App.Terminal;

public enum HostKeySource
{
    /// <summary>Our own ssh.exe invocation ran with -o StrictHostKeyChecking=yes on a fresh
    /// known_hosts — a mismatch here means the real host key changed.</summary>
    App,
    /// <summary>Our ssh.exe ran with accept-new — a mismatch here means ssh_config.d or the
    /// user's ~/.ssh/config overrode the app's isolated settings.</summary>
    Terminal,
}

/// <summary>Common surface of the embedded shells the UI drives — the local CMD/PowerShell and
/// an OpenSSH client (interactive or headless). TerminalControl.Connection is typed
/// ITerminalConnection, so a provider swap is one assignment.</summary>
public interface ISessionTerminal : ITerminalConnection
{
    /// <summary>
    /// A C# event is not replayed for late subscribers. Code that attaches to Exited after the
    /// shell may already have ended should also read HasExited.
    /// </summary>
    event Action<int> Exited;
    Func<string, bool> InputFilter { get; set; }
    event Action<string> RawOutput;
    bool HasExited { get; }
    /// <summary>True while the program has bracketed paste mode enabled (e.g. the remote shell
    /// reader) — livecow/sharetab protocol lines must not be wrapped in paste markers then.</summary>
    bool BracketedPaste { get; }
    /// <summary>Host-key trust events reported by ssh.exe itself (accept-new, changed key).</summary>
    event Action<Priritro.Core.Ssh.SshShellNotice, string> Notice;
    void Paste(string text);
}
