// Stand-in for the Tmds.Ssh library (not served here): the credentials Priritro builds and the
// questions asked while authenticating, each carried out by an SSH.NET authentication method.
using Renci.SshNet;
using Renci.SshNet.Security;

namespace Tmds.Ssh;

/// <summary>A way to authenticate.</summary>
public abstract class Credential
{
    internal abstract AuthenticationMethod ToMethod(string userName, AuthenticationScope scope);
}

/// <summary>Password authentication, the password asked through <see cref="SshConfigSettings.PasswordPrompt"/>.</summary>
public sealed class PasswordCredential : Credential
{
    internal override AuthenticationMethod ToMethod(string userName, AuthenticationScope scope) => new PromptedPassword(userName, scope);
}

/// <summary>A private key file; its passphrase, when it has one, is asked through <paramref name="passwordPrompt"/>.</summary>
public sealed class PrivateKeyCredential(string path, Func<string?>? passwordPrompt, bool queryKey, string? identifier) : Credential
{
    internal string Path { get; } = path;
    internal Func<string?>? PasswordPrompt { get; } = passwordPrompt;
    internal bool QueryKey { get; } = queryKey;
    /// <summary>Read by name (non-public) by Priritro: the full path of the key.</summary>
    internal string Identifier { get; } = identifier ?? path;

    internal override AuthenticationMethod ToMethod(string userName, AuthenticationScope scope) => new KeyFile(userName, this, scope);
}

/// <summary>The keys of the user's SSH agent (OpenSSH's agent: <c>SSH_AUTH_SOCK</c>, or its pipe on Windows).</summary>
internal sealed class AgentCredential : Credential
{
    internal static bool Available => OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("SSH_AUTH_SOCK") is { Length: > 0 };

    internal override AuthenticationMethod ToMethod(string userName, AuthenticationScope scope) => new AgentKeys(userName, scope);
}

/// <summary>Keyboard-interactive authentication: every round of questions goes to the callback.</summary>
public sealed class KeyboardInteractiveCredential(Func<KeyboardInteractiveContext, CancellationToken, ValueTask<string[]?>> answer) : Credential
{
    internal override AuthenticationMethod ToMethod(string userName, AuthenticationScope scope) => new Interactive(userName, answer, scope);
}

/// <summary>Handed to <see cref="SshConfigSettings.PasswordPrompt"/>; <see cref="Attempt"/> counts from 1.</summary>
public sealed class PasswordPromptContext(SshConnectionInfo info, int attempt, ConnectTimer timer)
    : ConnectContext(info, timer)
{
    public int Attempt { get; } = attempt;
}

/// <summary>A question asked while connecting: the connect timeout can be paused while the user answers.</summary>
public abstract class ConnectContext
{
    private readonly ConnectTimer _timer;

    private protected ConnectContext(SshConnectionInfo info, ConnectTimer timer)
    {
        ConnectionInfo = info;
        _timer = timer;
    }

    public SshConnectionInfo ConnectionInfo { get; }
    public void SuspendConnectTimeout() => _timer.Suspend();
    public void ResumeConnectTimeout() => _timer.Resume();
}

/// <summary>One round of keyboard-interactive questions. SSH.NET does not hand on the round's name: it is empty.</summary>
public sealed class KeyboardInteractiveContext(SshConnectionInfo info, string name, string instruction,
    IReadOnlyList<KeyboardInteractiveContext.Prompt> prompts, ConnectTimer timer) : ConnectContext(info, timer)
{
    public string Name { get; } = name;
    public string Instruction { get; } = instruction;
    public IReadOnlyList<Prompt> Prompts { get; } = prompts;

    /// <summary>One question; <see cref="Echo"/> tells whether the answer may be shown.</summary>
    public sealed record Prompt(string Text, bool Echo);
}

/// <summary>What the authentication methods of one hop share.</summary>
internal sealed record AuthenticationScope(SshConnectionInfo Info, SshConfigSettings Config, ConnectTimer Timer,
    bool LegacyClientKeys, Func<string?, IDisposable>? AgentSigning, CancellationToken Token);

/// <summary>The connect timeout, paused while the user answers a question.</summary>
public sealed class ConnectTimer : IDisposable
{
    private readonly TimeSpan _timeout;
    private readonly CancellationTokenSource _expired = new();
    private readonly Timer _timer;
    private readonly object _gate = new();
    private int _suspended;

    internal ConnectTimer(TimeSpan timeout)
    {
        _timeout = timeout;
        _timer = new Timer(_ => { lock (_gate) if (_suspended == 0) _expired.Cancel(); }, null, timeout, Timeout.InfiniteTimeSpan);
    }

    public CancellationToken Token => _expired.Token;
    public bool Expired => _expired.IsCancellationRequested;

    public void Suspend()
    {
        lock (_gate) if (_suspended++ == 0) _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Starts the whole timeout again once the last question is answered.</summary>
    public void Resume()
    {
        lock (_gate) if (_suspended > 0 && --_suspended == 0) _timer.Change(_timeout, Timeout.InfiniteTimeSpan);
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>Runs a question with the timeout paused.</summary>
    public T Paused<T>(Func<T> question)
    {
        Suspend();
        try { return question(); }
        finally { Resume(); }
    }
}

/// <summary>Password authentication asking for the password, up to three times.</summary>
internal sealed class PromptedPassword(string userName, AuthenticationScope scope) : AuthenticationMethod(userName)
{
    public override string Name => "password";

    public override AuthenticationResult Authenticate(Session session)
    {
        if (scope.Config.PasswordPrompt is not { } prompt) return AuthenticationResult.Failure;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var password = prompt(new PasswordPromptContext(scope.Info, attempt, scope.Timer), scope.Token).AsTask().GetAwaiter().GetResult();
            if (password == null) return AuthenticationResult.Failure;
            using var method = new PasswordAuthenticationMethod(Username, password);
            var result = method.Authenticate(session);
            AllowedAuthentications = method.AllowedAuthentications;
            if (result != AuthenticationResult.Failure || AllowedAuthentications?.Contains(Name) != true) return result;
        }
        return AuthenticationResult.Failure;
    }
}

/// <summary>Public key authentication with a key file, loaded when its turn comes.</summary>
internal sealed class KeyFile(string userName, PrivateKeyCredential credential, AuthenticationScope scope) : AuthenticationMethod(userName)
{
    public override string Name => "publickey";

    public override AuthenticationResult Authenticate(Session session)
    {
        if (Load() is not { } key) return AuthenticationResult.Failure;
        using (key)
        using (var method = new PrivateKeyAuthenticationMethod(Username, new Signatures(key, scope.LegacyClientKeys)))
        {
            var result = method.Authenticate(session);
            AllowedAuthentications = method.AllowedAuthentications;
            return result;
        }
    }

    private PrivateKeyFile? Load()
    {
        if (!File.Exists(credential.Path)) return null;
        try { return new PrivateKeyFile(credential.Path); }
        catch (Renci.SshNet.Common.SshPassPhraseNullOrEmptyException) when (credential.PasswordPrompt != null)
        {
            var passphrase = scope.Timer.Paused(credential.PasswordPrompt);
            if (passphrase == null) return null;
            try { return new PrivateKeyFile(credential.Path, passphrase); }
            catch (Exception) { return null; }
        }
        // A file that is no key, or in a format SSH.NET does not read, is skipped like OpenSSH does.
        catch (Exception) { return null; }
    }

}

/// <summary>
/// A key's signature algorithms, <c>ssh-rsa</c> (SHA-1) only when enabled as a legacy extra; an
/// agent's signatures are announced through <paramref name="signing"/> while they last.
/// </summary>
internal sealed class Signatures(IPrivateKeySource key, bool legacy, Func<string?, IDisposable>? signing = null, string? comment = null)
    : IPrivateKeySource
{
    public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; } = key.HostKeyAlgorithms
        .Where(a => legacy || !SshClientSettings.LegacyClientKeyAlgorithms.Contains(a.Name))
        .Select(a => signing == null ? a : new Announced(a, signing, comment)).ToList();

    private sealed class Announced(HostAlgorithm inner, Func<string?, IDisposable> signing, string? comment) : HostAlgorithm(inner.Name)
    {
        public override byte[] Data => inner.Data;
        public override bool VerifySignature(byte[] data, byte[] signature) => inner.VerifySignature(data, signature);

        public override byte[] Sign(byte[] data)
        {
            using (signing(comment)) return inner.Sign(data);
        }
    }
}

/// <summary>Public key authentication with the keys the agent holds; the agent signs.</summary>
internal sealed class AgentKeys(string userName, AuthenticationScope scope) : AuthenticationMethod(userName)
{
    public override string Name => "publickey";

    public override AuthenticationResult Authenticate(Session session)
    {
        SshNet.Agent.SshAgentPrivateKey[] keys;
        // An agent that does not answer is skipped like OpenSSH does.
        try { keys = new SshNet.Agent.SshAgent((TimeSpan?)null) { IncludeLegacySshRsa = scope.LegacyClientKeys }.RequestIdentities(); }
        catch (Exception) { return AuthenticationResult.Failure; }
        if (keys.Length == 0) return AuthenticationResult.Failure;
        using var method = new PrivateKeyAuthenticationMethod(Username,
            keys.Select(k => (IPrivateKeySource)new Signatures(k, scope.LegacyClientKeys, scope.AgentSigning, k.Comment)).ToArray());
        var result = method.Authenticate(session);
        AllowedAuthentications = method.AllowedAuthentications;
        return result;
    }
}

/// <summary>Keyboard-interactive authentication, each round answered by the callback.</summary>
internal sealed class Interactive(string userName, Func<KeyboardInteractiveContext, CancellationToken, ValueTask<string[]?>> answer,
    AuthenticationScope scope) : AuthenticationMethod(userName)
{
    public override string Name => "keyboard-interactive";

    public override AuthenticationResult Authenticate(Session session)
    {
        using var method = new KeyboardInteractiveAuthenticationMethod(Username);
        method.AuthenticationPrompt += (_, e) =>
        {
            var prompts = e.Prompts.Select(p => new KeyboardInteractiveContext.Prompt(p.Request, p.IsEchoed)).ToList();
            var context = new KeyboardInteractiveContext(scope.Info, "", e.Instruction ?? "", prompts, scope.Timer);
            string[]? answers;
            try { answers = answer(context, scope.Token).AsTask().GetAwaiter().GetResult(); }
            catch (Exception) { answers = null; }
            for (var i = 0; i < e.Prompts.Count; i++)
                e.Prompts[i].Response = answers != null && i < answers.Length ? answers[i] : "";
        };
        var result = method.Authenticate(session);
        AllowedAuthentications = method.AllowedAuthentications;
        return result;
    }
}
