namespace Priritro.Core.Monitoring;

/// <summary>
/// An interactive session currently logged into the server (a line in <c>who</c>/<c>lastlog</c>).
/// This is metadata only — no command is ever delivered to this user's terminal.
/// </summary>
/// <param name="Name">Login name.</param>
/// <param name="Terminal">Terminal/line, e.g. <c>pts/0</c> or <c>tty1</c>.</param>
/// <param name="Since">Login time as emitted by <c>who</c>.</param>
/// <param name="From">Remote host IP/name, or <c>:0</c> for a local seat; empty when unknown.</param>
public sealed record LoggedUser(string Name, string Terminal, string Since, string From);
