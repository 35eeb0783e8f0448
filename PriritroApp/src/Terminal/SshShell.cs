using System.IO;
using System.Text;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Tmds.Ssh;

namespace Priritro.App.Terminal;

/// <summary>
/// Le moteur SSH d'un onglet terminal : un canal avec terminal ouvert par
/// <see cref="SessionConnection.OpenTerminalAsync"/>, sa sortie décodée en UTF-8 et son statut de fin.
/// </summary>
public sealed class SshShell
{
    readonly SessionConnection _ssh;
    readonly Func<IDisposable> _watchAgent;
    readonly Action _connected;
    readonly CancellationTokenSource _stop = new();
    RemoteProcess? _process;
    int _columns = 80, _rows = 24, _started;

    public event Action<string>? Output;
    public event Action? Connected;
    public event Action<int>? Exited;
    public event Action<SshShellNotice, string>? Notice;

    public bool HasExited { get; private set; }
    /// <summary>Le message de l'échec de connexion, s'il y en a eu un.</summary>
    public string? Error { get; private set; }
    public HostKeyWarning? RejectedHostKey { get; private set; }
    /// <summary>La connexion intégrée ne peut pas servir cette session : ssh.exe doit la reprendre.</summary>
    public bool FallsBack { get; private set; }

    /// <param name="watchAgent">abonne l'attente de l'agent ; ce qu'il rend la désabonne.</param>
    /// <param name="connected">appelé une fois le canal ouvert, avant Connected.</param>
    public SshShell(SessionConnection ssh, Func<IDisposable> watchAgent, Action connected)
    {
        _ssh = ssh;
        _watchAgent = watchAgent;
        _connected = connected;
    }

    public void Start()
    {
        // Un second Start ne fait rien.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = RunAsync();
    }

    async Task RunAsync()
    {
        // 255, comme ssh pour une connexion perdue ou refusée (SshExit.IsConnectionLost).
        var code = SshTerminalConnection.ConnectionLost;
        try
        {
            using (_watchAgent())
            {
                _process = await _ssh.OpenTerminalAsync(_columns, _rows, _stop.Token).ConfigureAwait(false);
            }
            _connected();
            Connected?.Invoke();
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[16 * 1024];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            while (true)
            {
                var (_, read) = await _process.ReadAsync(bytes, bytes, _stop.Token).ConfigureAwait(false);
                if (read == 0) break;
                // Le décodeur garde un caractère coupé entre deux lectures.
                var count = decoder.GetChars(bytes, 0, read, chars, 0);
                if (count > 0) Output?.Invoke(new string(chars, 0, count));
            }
            code = await _process.GetExitCodeAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e)
        {
            Error = e.Message;
            RejectedHostKey = (e as SshConnectException)?.RejectedHostKey;
            FallsBack = e is SshFallbackException;
            Notice?.Invoke(SshShellNotice.Lost, e.Message.Length > 0 ? e.Message : L.T("Connexion perdue."));
        }
        HasExited = true;
        Exited?.Invoke(code);
    }

    public void Write(byte[] data)
    {
        // Ce qui est tapé avant l'ouverture du canal est perdu, comme après sa fin.
        try { _process?.StandardInputStream.Write(data, 0, data.Length); }
        catch (Exception e) when (e is ObjectDisposedException or IOException or SshException) { }
    }

    /// <summary>Retenue pour l'ouverture du canal : la bibliothèque n'envoie pas de changement de
    /// taille une fois le terminal ouvert.</summary>
    public void Resize(uint rows, uint columns)
    {
        _rows = (int)Math.Max(1, rows);
        _columns = (int)Math.Max(1, columns);
    }

    public void Close()
    {
        _stop.Cancel();
        _process?.Dispose();
    }
}
