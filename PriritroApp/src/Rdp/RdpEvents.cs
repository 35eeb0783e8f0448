/*
 * Implements the control's IMsTscAxEvents callback interface; RdpAxHost connects one instance to
 * the control as its event sink. Each callback either raises the matching .NET event with its
 * arguments unchanged or does nothing. Callbacks with out parameters are answered with fixed
 * values and do not consult subscribers. Handlers run on whatever thread the control calls on, so
 * subscribers must not touch UI objects directly.
 */
using System.Runtime.InteropServices;
using Priritro.App.Rdp.Interop;

namespace Priritro.App.Rdp;

/// <summary>
/// Events of the control, as the TSC raises them on its own thread. They are relayed
/// unchanged; marshalling onto the UI thread happens one layer above.
/// </summary>
[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public sealed class RdpEvents : IMsTscAxEvents
{
    /// <summary>
    /// Each event is null until subscribed, and every On method uses ?.Invoke, so a callback with
    /// no subscriber is a no-op.
    /// </summary>
    public event Action? Connecting;
    public event Action? Connected;
    public event Action? LoginComplete;
    public event Action? AuthenticationWarningDisplayed;
    public event Action? AuthenticationWarningDismissed;
    /// <summary>
    /// The int is the control's raw disconnect reason code; nothing here translates it.
    /// </summary>
    public event Action<int>? Disconnected;
    public event Action<int>? FatalError;
    public event Action<int>? Warning;
    public event Action<int>? LogonError;
    public event Action? RequestLeaveFullScreen;
    public event Action? LeaveFullScreen;
    public event Action? EnterFullScreen;
    public event Action? RequestContainerMinimize;
    /// <summary>
    /// Arguments are width then height, in the order the control reports them.
    /// </summary>
    public event Action<int, int>? RemoteDesktopSizeChanged;
    /// <summary>
    /// Carries the disconnect reason and attempt count from OnAutoReconnecting only.
    /// </summary>
    public event Action<int, int>? AutoReconnecting;
    public event Action? AutoReconnected;
    public event Action<int>? FocusReleased;

    public void OnConnecting() => Connecting?.Invoke();
    public void OnConnected() => Connected?.Invoke();
    public void OnLoginComplete() => LoginComplete?.Invoke();
    public void OnDisconnected(int discReason) => Disconnected?.Invoke(discReason);
    public void OnEnterFullScreenMode() => EnterFullScreen?.Invoke();
    public void OnLeaveFullScreenMode() => LeaveFullScreen?.Invoke();

    /// <summary>
    /// Virtual channel traffic. No virtual channel is opened here, so the data is ignored.
    /// </summary>
    public void OnChannelReceivedData(string chanName, string data) { }

    /// <summary>
    /// Requests to go full screen are dropped; only requests to leave full screen are relayed.
    /// </summary>
    public void OnRequestGoFullScreen() { }
    public void OnRequestLeaveFullScreen() => RequestLeaveFullScreen?.Invoke();
    public void OnFatalError(int errorCode) => FatalError?.Invoke(errorCode);
    public void OnWarning(int warningCode) => Warning?.Invoke(warningCode);
    public void OnRemoteDesktopSizeChange(int width, int height) => RemoteDesktopSizeChanged?.Invoke(width, height);
    public void OnIdleTimeoutNotification() { }
    public void OnRequestContainerMinimize() => RequestContainerMinimize?.Invoke();
    /// <summary>
    /// Closing is always allowed, with no confirmation.
    /// </summary>
    public void OnConfirmClose(out bool pfAllowClose) => pfAllowClose = true;
    /// <summary>
    /// pfContinueLogon is always true, so logon goes on whatever key is received.
    /// </summary>
    public void OnReceivedTSPublicKey(string publicKey, out bool pfContinueLogon) => pfContinueLogon = true;

    /// <summary>
    /// ARC reconnection. The status is returned as the number from rdpclient.h (0 means
    /// continue) and is not interpreted in any other way.
    /// </summary>
    public void OnAutoReconnecting(int disconnectReason, int attemptCount, out int pArcContinueStatus)
    {
        // Assigned before subscribers run; they receive only the two ints, so they cannot change
        // the status returned.
        pArcContinueStatus = 0; // ContinueAutoReconnect
        AutoReconnecting?.Invoke(disconnectReason, attemptCount);
    }

    public void OnAuthenticationWarningDisplayed() => AuthenticationWarningDisplayed?.Invoke();
    public void OnAuthenticationWarningDismissed() => AuthenticationWarningDismissed?.Invoke();
    public void OnRemoteProgramResult(string bstrRemoteProgram, int lError, bool vbIsExecutable) { }
    public void OnRemoteProgramDisplayed(bool vbDisplayed, uint uDisplayInformation) { }
    public void OnRemoteWindowDisplayed(bool vbDisplayed, nint hwnd, int windowAttribute) { }
    public void OnLogonError(int lError) => LogonError?.Invoke(lError);
    public void OnFocusReleased(int iDirection) => FocusReleased?.Invoke(iDirection);
    public void OnUserNameAcquired(string bstrUserName) { }
    public void OnMouseInputModeChanged(bool fMouseModeRelative) { }
    public void OnServiceMessageReceived(string serviceMessage) { }
    public void OnConnectionBarPullDown() { }
    public void OnNetworkStatusChanged(uint qualityLevel, int bandwidth, int rtt) { }
    public void OnDevicesButtonPressed() { }
    public void OnAutoReconnected() => AutoReconnected?.Invoke();
    /// <summary>
    /// This newer reconnect callback raises nothing, so its network flag and attempt maximum never
    /// reach subscribers.
    /// </summary>
    public void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount) { }
}
