using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;

using System.Diagnostics;

namespace Priritro.Core.Tunnels;

/// <summary>
/// A tunnel's stored credential: the user name and a way to read the password.
/// </summary>
public sealed record TunnelCredential(string Username, Func<SecretBuffer?> Password);

/// <param name="Find">Finds the tunnel's credential.</param>
/// <param name="Ask">
/// Asks the user for a password; the token cancels the wait.
/// </param>
public sealed record TunnelLogins(string AskPassHelper,
                                  Func<Tunnel, TunnelCredential?> Find,
                                  Func<Tunnel, string, CancellationToken,
                                       Task<SecretBuffer?>> Ask);

/// <summary>
/// One tunnel's talk with ssh's prompts.
///
/// <para>
/// A tunnel answers exactly one password prompt, with the stored password or
/// by asking the user once. A second password prompt means the password was
/// refused and is not answered. Host-key questions, passphrases and anything
/// else that is not a password prompt are refused.
/// </para>
/// </summary>
public sealed class TunnelAskPass
{
  readonly PasswordPromptRule rule;
  readonly Func<SecretBuffer?>? stored;
  readonly Func<CancellationToken, Task<SecretBuffer?>>? ask;
  /// <summary>
  /// Incremented with Interlocked so that two overlapping prompts cannot both count as the first.
  /// </summary>
  int passwordPrompts;
  volatile bool asking;

  public TunnelAskPass(PasswordPromptRule rule, Func<SecretBuffer?>? stored,
                       Func<CancellationToken, Task<SecretBuffer?>>? ask)
  {
    this.rule = rule;
    this.stored = stored;
    this.ask = ask;
  }

  /// <summary>The first prompt that was not a password prompt and was refused.</summary>
  public string? Refused { get; private set; }

  /// <summary>
  /// Whether a password was sent.
  /// </summary>
  public bool PasswordSent => sent;

  /// <summary>
  /// The server asked for the password again, so it refused the one sent.
  /// </summary>
  public bool PasswordRejected { get; private set; }

  /// <summary>
  /// The user gave no password.
  /// </summary>
  public bool Declined { get; private set; }

  /// <summary>
  /// Volatile because PasswordSent and Asking are read from other threads while Decide runs.
  /// </summary>
  volatile bool sent;
  public bool Asking => asking;

  /// <summary>
  /// Stopwatch timestamp of when the password was sent: monotonic, unlike the
  /// wall clock.
  /// </summary>
  long sentAt;

  /// <summary>How long ago the password was sent; zero before it was sent.</summary>
  public TimeSpan SinceSent => PasswordSent ? Stopwatch.GetElapsedTime(Volatile.Read(in sentAt)) : TimeSpan.Zero;

  /// <summary>
  /// Answers one ssh prompt. The caller awaits instead of blocking, so it can
  /// keep reading ssh's output while the user is asked.
  /// </summary>
  public async Task<AskPassAnswer> Decide(string prompt, CancellationToken token)
  {
    // Non-password prompts are handled before the count, so they never use up the one password.
    if (PasswordPromptRule.IsHostKeyQuestion(prompt) || PasswordPromptRule.IsPassphrase(prompt)
        || !rule.Matches(prompt))
    {
      // The password is never typed into anything else. What was asked is
      // reported; the connection fails at once instead of running to a timeout.
      Refused ??= prompt;
      return AskPassAnswer.Cancel;
    }

    // Once the user has declined, later prompts are cancelled without asking again.
    if (Declined) return AskPassAnswer.Cancel;

    // One password: a second prompt means it was refused, and a tunnel has
    // nobody to ask again.
    if (Interlocked.Increment(ref this.passwordPrompts) > 1)
    {
      PasswordRejected = true;
      return AskPassAnswer.Cancel;
    }

    // The stored password first; an empty one counts as none.
    SecretBuffer? password = stored?.Invoke();
    // An empty stored password is disposed and treated as missing, so the user is asked instead.
    if (password is not null && password.Length == 0)
    {
      password.Dispose();
      password = null;
    }

    if (password is null)
    {
      // Reset in finally, so Asking goes back to false even when the wait is cancelled or throws.
      asking = true;
      try
      {
        // ask must be non-null whenever no stored password is available.
        password = await ask!(token).ConfigureAwait(false);
      }
      finally { asking = false; }

      if (password is null || password.Length == 0)
      {
        password?.Dispose();
        Declined = true;
        return AskPassAnswer.Cancel;
      }
    }

    // The timestamp is written before sent. A reader that sees sent as true therefore also sees
    // sentAt.
    Volatile.Write(ref sentAt, Stopwatch.GetTimestamp());
    sent = true;
    // The buffer passes to the answer and is not disposed here.
    return new AskPassAnswer(password);
  }

  /// <summary>
  /// A sentence explaining why the tunnel could not sign in, or null when
  /// neither the prompts nor <c>errors</c> tell.
  /// </summary>
  public string? Explain(string errors)
  {
    // Order matters: a declined password, then a refused prompt, then a rejected password, from
    // most to least specific.
    if (Declined) return L.T("Mot de passe non saisi : le tunnel n'a pas démarré.");

    string? asked = Refused;
    if (asked is not null)
      return L.F(
          "Le serveur demande autre chose qu'un mot de passe (« %@ ») : un tunnel ne peut pas y répondre. Ouvrez une session SSH vers ce serveur pour le vérifier.",
          ServerText.Clean(asked, 120));

    // ssh's own words for a refused password.
    if (PasswordSent && (PasswordRejected || errors.Contains("Permission denied",
                                                    StringComparison.OrdinalIgnoreCase)))
      return L.T("Mot de passe refusé par le serveur.");

    return null;
  }
}

/// <param name="Error">Why the last start failed, or <c>""</c>.</param>
/// <summary>
/// A tunnel's state, and why its last start failed.
/// </summary>
public sealed record TunnelStatus(TunnelState State, string Error = "")
{
  /// <summary>Running or starting.</summary>
  public bool IsActive => State is TunnelState.Running or TunnelState.Starting;

  public static readonly TunnelStatus Stopped = new(TunnelState.Stopped);
}
