// Stand-in for the Tmds.Ssh library (not served here): the one place that calls SSH.NET's own
// (non-public) channel classes, for what SSH.NET has no public way to do: a session channel running
// a shell, a command with or without a terminal, or a subsystem (sftp), with its exit status; and a
// global request answered by the server (the keep-alive ping). Pinned to SSH.NET 2026.0.1: a member
// that is missing throws NotSupportedException, which Priritro turns into its ssh.exe fallback.
using System.Reflection;
using System.Text;
using Renci.SshNet;

namespace Tmds.Ssh;

/// <summary>The SSH.NET session under a connected client.</summary>
internal sealed class SessionBridge
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly Assembly Library = typeof(BaseClient).Assembly;
    private static readonly Type ISession = Need(Library.GetType("Renci.SshNet.ISession"));
    private static readonly MethodInfo CreateChannelSession = Need(ISession.GetMethod("CreateChannelSession"));
    private static readonly MethodInfo SendMessage = Need(ISession.GetMethod("SendMessage"));
    private static readonly Type GlobalRequest = Need(Library.GetType("Renci.SshNet.Messages.Connection.GlobalRequestMessage"));
    private static readonly MethodInfo CreateChannelDirectTcpip = Need(ISession.GetMethod("CreateChannelDirectTcpip"));
    private static readonly Type IChannelDirectTcpip = Need(Library.GetType("Renci.SshNet.Channels.IChannelDirectTcpip"));

    private readonly Session _session;
    private readonly object _gate = new();
    private readonly Queue<TaskCompletionSource<bool>> _pings = new();
    private uint? _openFailure;

    public SessionBridge(BaseClient client, Action disconnected)
    {
        _session = Need(typeof(BaseClient).GetProperty("Session", Any)?.GetValue(client) as Session);
        _session.Disconnected += (_, _) => disconnected();
        _session.ErrorOccured += (_, _) => disconnected();
        _session.ChannelOpenFailureReceived += (_, e) => _openFailure = e.Message.ReasonCode;
        _session.RequestSuccessReceived += (_, _) => Answered();
        _session.RequestFailureReceived += (_, _) => Answered();
    }

    internal static T Need<T>(T? member) where T : class
        => member ?? throw new NotSupportedException("SSH.NET's channel classes are not those of version 2026.0.1.");

    /// <summary>Sends a global request that wants a reply; any reply, success or failure, is an answer.</summary>
    public async Task<bool> PingAsync(TimeSpan timeout, CancellationToken token)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var message = Activator.CreateInstance(GlobalRequest, Any, null, [Encoding.ASCII.GetBytes("keepalive@openssh.com"), true], null);
        try
        {
            lock (_gate)
            {
                _pings.Enqueue(answer);
                SendMessage.Invoke(_session, [message]);
            }
        }
        catch (TargetInvocationException) { return false; }
        try
        {
            return await answer.Task.WaitAsync(timeout, token).ConfigureAwait(false);
        }
        catch (TimeoutException) { return false; }
    }

    private void Answered()
    {
        // Replies come in the order of the requests.
        lock (_gate)
            if (_pings.Count > 0) _pings.Dequeue().TrySetResult(true);
    }

    /// <summary>Opens a session channel; a refusal of the server keeps its reason code.</summary>
    public SessionChannel OpenChannel(Action<SessionChannel> subscribe)
    {
        var channel = new SessionChannel(CreateChannelSession.Invoke(_session, null)!);
        subscribe(channel);
        _openFailure = null;
        try { channel.Call("Open"); }
        catch (Renci.SshNet.Common.SshException e) when (_openFailure is { } code && e is not Renci.SshNet.Common.SshConnectionException)
        {
            channel.Dispose();
            throw new SshChannelOpenException(code, e.Message, e);
        }
        catch (Exception e)
        {
            channel.Dispose();
            throw new SshException(e.Message, e);
        }
        return channel;
    }

    /// <summary>
    /// Opens a direct-tcpip channel to <paramref name="host"/>:<paramref name="port"/> and pumps it to
    /// <paramref name="socket"/> until either side closes; a refusal of the server keeps its reason code.
    /// </summary>
    public void OpenDirect(string host, int port, System.Net.Sockets.Socket socket)
    {
        var channel = (IDisposable)CreateChannelDirectTcpip.Invoke(_session, null)!;
        object? Call(string name, params object[] arguments)
        {
            try { return Need(IChannelDirectTcpip.GetMethod(name) ?? IChannelDirectTcpip.GetProperty(name)?.GetMethod).Invoke(channel, arguments); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }
        _openFailure = null;
        try
        {
            // The channel only reads the forwarded port's Closing event: one that never starts will do.
            Call("Open", host, (uint)port, new ForwardedPortLocal("127.0.0.1", host, (uint)port), socket);
            if (!(bool)Call("IsOpen")!)
                throw new SshChannelOpenException(_openFailure ?? 0, $"The server did not open a connection to {host}:{port}.");
        }
        catch (Exception e) when (e is not SshException)
        {
            channel.Dispose();
            throw new SshException(e.Message, e);
        }
        catch
        {
            channel.Dispose();
            throw;
        }
        // Bind pumps the socket to the channel until one of them ends.
        new Thread(() =>
        {
            try { Call("Bind"); }
            catch (Exception) { }
            finally { channel.Dispose(); socket.Dispose(); }
        }) { IsBackground = true, Name = "direct-tcpip" }.Start();
    }
}

/// <summary>One SSH.NET session channel, reached through its non-public interface.</summary>
internal sealed class SessionChannel(object channel) : IDisposable
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly Assembly Library = typeof(BaseClient).Assembly;
    private static readonly Type IChannelSession = SessionBridge.Need(Library.GetType("Renci.SshNet.Channels.IChannelSession"));
    private static readonly Type IChannel = SessionBridge.Need(Library.GetType("Renci.SshNet.Channels.IChannel"));

    private static MethodInfo Method(string name, params Type[] types)
        => SessionBridge.Need(IChannelSession.GetMethod(name, types) ?? IChannel.GetMethod(name, types)
            ?? typeof(IDisposable).GetMethod(name, types));

    internal object Call(string name, params object[] arguments)
    {
        try { return Method(name, arguments.Select(a => a.GetType()).ToArray()).Invoke(channel, arguments)!; }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }

    public void RequestTerminal(string type, TerminalSize size)
    {
        var method = Method("SendPseudoTerminalRequest", typeof(string), typeof(uint), typeof(uint), typeof(uint), typeof(uint),
            typeof(IDictionary<Renci.SshNet.Common.TerminalModes, uint>));
        Invoke(method, type, (uint)size.Columns, (uint)size.Rows, (uint)size.PixelWidth, (uint)size.PixelHeight,
            new Dictionary<Renci.SshNet.Common.TerminalModes, uint>());
    }

    private object? Invoke(MethodInfo method, params object[] arguments)
    {
        try { return method.Invoke(channel, arguments); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }

    public bool Request(string name, params object[] arguments) => (bool)Call(name, arguments);
    public void SendData(byte[] data, int offset, int count) => Call("SendData", data, offset, count);
    public void SendEof() => Call("SendEof");
    public bool IsOpen => (bool)Invoke(SessionBridge.Need(IChannel.GetProperty("IsOpen")).GetMethod!)!;
    public void Dispose() => Call("Dispose");

    /// <summary>Binds a handler to one of the channel's events, whatever its (non-public) argument type.</summary>
    public void On(string name, Action<EventArgs> handler)
    {
        var info = SessionBridge.Need(channel.GetType().GetEvent(name, Any));
        var target = new Handler(handler);
        info.AddMethod!.Invoke(channel, [Delegate.CreateDelegate(info.EventHandlerType!, target, typeof(Handler).GetMethod(nameof(Handler.Raise))!)]);
    }

    /// <summary>Reads a (non-public) property of an event's argument.</summary>
    public static object? Read(object item, string property) => SessionBridge.Need(item.GetType().GetProperty(property, Any)).GetValue(item);

    private sealed class Handler(Action<EventArgs> handler)
    {
        public void Raise(object? sender, EventArgs e) => handler(e);
    }
}
