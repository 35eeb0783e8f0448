using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Priritro.App.Browser;
using Priritro.App.UI;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;
using Priritro.Core.Vnc;

namespace Priritro.App.Vnc;

/// <summary>
/// Un onglet VNC : la page noVNC locale dans WebView2, branchée sur un <see cref="VncRelay"/> que
/// l'onglet démarre sur 127.0.0.1 et qui mène la négociation RFB avec le serveur.
/// </summary>
public sealed class VncTab : SessionPage
{
    readonly Credential? _credential;
    readonly VncTabServices _services;
    readonly WebView2 _view = new();
    VncRelay? _relay;
    bool _userEnded, _started, _retry;

    public VncTab(int number, Session session, Credential? credential, VncTabServices services)
        : base(number, session)
    {
        Children.Insert(0, _view);
        _credential = credential;
        _services = services;
        Loaded += (_, _) => { if (!_started) _ = StartAsync(); };
    }

    public event Action<VncTab>? RunningChanged;
    public event Action<string>? Log;

    async Task StartAsync()
    {
        _started = true;
        _userEnded = false;
        var integrity = VncPage.Integrity();
        if (!integrity.IsClean)
        {
            End(L.F("La page VNC de Priritro est incomplète ou modifiée : %@", integrity.ToString()));
            return;
        }
        var options = VncOptions.Read(Session);
        var host = Session.Host.Trim();
        var port = Session.Port > 0 ? Session.Port : 5900;
        var user = Session.Username.Trim();
        using var stored = _credential is not null ? _services.CredentialPassword(_credential.Id) : _services.Passwords.Password(Session.Id, user, host, port);
        SecretBuffer? password = stored;
        VncTypedCredentials? typed = null;
        if (password is null)
        {
            typed = await new VncCredentialsSheet(_services.Owner, host, user, askUser: false, retry: _retry, canRemember: true).AskAsync();
            _retry = false;
            if (typed is null) { End(L.T("Connexion annulée.")); return; }
            password = typed.Password;
            if (typed.Remember) _services.Passwords.Remember(Session.Id, typed.User, host, port, typed.Password.ReadOnlySpan);
        }
        using (typed)
        {
            // Avec une passerelle SSH, le serveur est joint par elle : la passerelle est ouverte d'abord.
            var jump = Session.Ssh.JumpHost.Trim();
            SessionConnection? gateway = null;
            if (jump.Length > 0)
            {
                try { gateway = await SshGatewayTunnel.ConnectAsync(jump, string.Join(' ', _services.TunnelOptions()), _services.SshPrompts(Session.TabTitle), CancellationToken.None); }
                catch (Exception e) when (e is SshConnectException or SshFallbackException or SshGatewayException) { End(e.Message); return; }
            }
            // Le relais écoute avant que la page ne soit chargée ; il attend qu'elle s'y branche.
            _relay = VncRelay.Start(new VncRelayOptions
            {
                Handshake = new RfbHandshakeOptions
                {
                    Host = host, Port = port, Pins = _services.Pins, AskCertificate = _services.AskCertificate,
                    RequireTls = VncPath.RequiresTls(options.RequireEncryption, host, jump), Log = line => Log?.Invoke(line),
                },
                ConnectServer = gateway is null ? VncRelay.TcpConnector(host, port, TimeSpan.FromSeconds(15)) : SshGatewayTunnel.Connector(gateway, host, port),
                AllowedOrigin = VncPage.Origin,
            });
            // La passerelle vit autant que le relais.
            if (gateway is not null) _ = _relay.Completion.ContinueWith(_ => gateway.DisposeAsync().AsTask(), TaskScheduler.Default).Unwrap();
            _ = WatchAsync(_relay);
            try
            {
                await _view.EnsureCoreWebView2Async(await WebViewEnvironment.GetAsync());
            }
            catch (Exception e) when (WebViewSupport.IsStartFailure(e))
            {
                End(WebViewSupport.MessageFor(e));
                return;
            }
            var core = _view.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping(VncPage.Host, VncPage.Folder, CoreWebView2HostResourceAccessKind.DenyCors);
            var settings = JsonSerializer.Serialize(new
            {
                url = _relay.Url,
                password = System.Text.Encoding.UTF8.GetString(password.ReadOnlySpan),
                viewOnly = options.ViewOnly,
                quality = options.Quality,
                compression = options.Compression,
                view = VncOptions.ViewName(options.View),
            });
            // La page demande ses réglages une fois chargée ; ils ne passent jamais par l'adresse.
            // Elle dit aussi un mot de passe refusé, avec la raison du serveur. Seul le lancement en
            // cours répond : ceux d'avant, sur la même vue, se taisent.
            var relay = _relay;
            core.WebMessageReceived += (_, e) =>
            {
                if (relay != _relay || !e.Source.StartsWith(VncPage.Origin, StringComparison.Ordinal)) return;
                var message = e.TryGetWebMessageAsString();
                if (message == "ready") core.PostWebMessageAsJson(settings);
                else if (message.StartsWith("refused:", StringComparison.Ordinal)) Refused(message["refused:".Length..]);
            };
            core.Navigate(VncPage.Url);
        }
        Message.Text = "";
        SetRunning(true);
        Log?.Invoke($"relais {_relay.Url[.._relay.Url.LastIndexOf('/')]} → {host}:{port}");
    }

    async Task WatchAsync(VncRelay relay)
    {
        try { await relay.Completion; }
        catch (Exception e) when (e is not OperationCanceledException) { Log?.Invoke(e.Message); }
        await Dispatcher.InvokeAsync(() =>
        {
            if (relay != _relay) return;
            var end = VncErrors.Describe(relay.Relaying, _userEnded, false, null, relay.Failure, relay.EndedByServer, Session.Host.Trim());
            End(end.Message);
        });
    }

    /// <summary>Le serveur a refusé l'identification : un mot de passe refusé est oublié et redemandé au prochain lancement.</summary>
    void Refused(string reason)
    {
        var end = VncErrors.Describe(false, _userEnded, true, reason, null, false, Session.Host.Trim());
        Log?.Invoke($"identification refusée ({reason})");
        _retry = end.Kind == VncEndKind.CredentialsRejected;
        if (_retry) _services.Passwords.Forget(Session.Id);
        End(end.Message);
    }

    void End(string message)
    {
        Message.Text = message;
        if (_relay is { } relay) { _relay = null; _ = relay.DisposeAsync().AsTask(); }
        if (_view.CoreWebView2 is { } core) core.Navigate("about:blank");
        SetRunning(false);
    }

    void SetRunning(bool running)
    {
        if (IsRunning == running) return;
        IsRunning = running;
        RunningChanged?.Invoke(this);
    }

    public override void Restart()
    {
        if (IsRunning) return;
        _ = StartAsync();
    }

    public override void Shutdown()
    {
        _userEnded = true;
        End("");
        _view.Dispose();
    }

    public override void FocusContent() => _view.Focus();
}
