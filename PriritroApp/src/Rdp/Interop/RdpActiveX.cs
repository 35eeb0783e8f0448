/*
 * Declares managed views of the Remote Desktop ActiveX control's COM interfaces. Through them the
 * app sets credentials, redirection, multimonitor and gateway options, walks redirectable drives,
 * reads and writes named extended properties, and receives connection events. No state or logic
 * lives here: casting the control's COM object to one of these interfaces queries it for that
 * Guid, and every call goes straight to the control. The IUnknown and dual interfaces bind by
 * vtable slot in declaration order, while the event interface is matched by DispId. Booleans cross
 * as VARIANT_BOOL and strings as BSTR throughout.
 */
using System;
using System.Runtime.InteropServices;

namespace Priritro.App.Rdp.Interop;

/// <summary>
/// Bound by vtable position: IUnknown fills slots 0 to 2, so put_ClearTextPassword is slot 3,
/// put_PortablePassword slot 4, and so on. Inserting, removing or reordering any member here shifts
/// every later call onto the wrong native method.
/// </summary>
[ComImport]
[Guid("4f6996d5-d7b1-412c-b0ff-063718566907")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpClientNonScriptable5
{
    /// <summary>
    /// Only a put_ slot is declared for the clear-text password, so the value can be handed to the
    /// control but not read back through this interface.
    /// </summary>
    void put_ClearTextPassword([MarshalAs(UnmanagedType.BStr)] string value);
    void put_PortablePassword([MarshalAs(UnmanagedType.BStr)] string pPortablePass);
    /// <summary>
    /// Each accessor is a separate method rather than a C# property, so it occupies its own slot. A
    /// returned BSTR arrives as a managed string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_PortablePassword();
    void put_PortableSalt([MarshalAs(UnmanagedType.BStr)] string pPortableSalt);
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_PortableSalt();
    void put_BinaryPassword([MarshalAs(UnmanagedType.BStr)] string pBinaryPassword);
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_BinaryPassword();
    void put_BinarySalt([MarshalAs(UnmanagedType.BStr)] string pSalt);
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_BinarySalt();
    void ResetPassword();
    void NotifyRedirectDeviceChange(ulong wParam, long lParam);
    /// <summary>
    /// SizeParamIndex = 0 makes numKeys the element count for both arrays, so each array needs at
    /// least numKeys entries. For example, numKeys 2 sends pbArrayKeyUp[0..1] paired with
    /// plKeyData[0..1]. The key-up flags go as 16-bit VARIANT_BOOLs, not 32-bit BOOLs.
    /// </summary>
    void SendKeys(
        int numKeys,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.VariantBool, SizeParamIndex = 0)] bool[] pbArrayKeyUp,
        [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] plKeyData);
    /// <summary>
    /// The window handle crosses as IntPtr, so it stays pointer-sized in both 32-bit and 64-bit
    /// processes.
    /// </summary>
    void put_UIParentWindowHandle(IntPtr phwndUIParentWindowHandle);
    IntPtr get_UIParentWindowHandle();
    /// <summary>
    /// Without MarshalAs(VariantBool), a bool would marshal as a 4-byte Win32 BOOL. The native side
    /// expects a 2-byte VARIANT_BOOL, where true is -1.
    /// </summary>
    void put_ShowRedirectionWarningDialog([MarshalAs(UnmanagedType.VariantBool)] bool pfShowRdrDlg);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_ShowRedirectionWarningDialog();
    void put_PromptForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool pfPrompt);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_PromptForCredentials();
    void put_NegotiateSecurityLayer([MarshalAs(UnmanagedType.VariantBool)] bool pfNegotiate);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_NegotiateSecurityLayer();
    void put_EnableCredSspSupport([MarshalAs(UnmanagedType.VariantBool)] bool pfEnableSupport);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_EnableCredSspSupport();
    void put_RedirectDynamicDrives([MarshalAs(UnmanagedType.VariantBool)] bool pfRedirectDynamicDrives);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectDynamicDrives();
    void put_RedirectDynamicDevices([MarshalAs(UnmanagedType.VariantBool)] bool pfRedirectDynamicDevices);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectDynamicDevices();
    /// <summary>
    /// The device collection comes back as a bare IUnknown wrapped in object, so a caller must cast
    /// it to a concrete interface before use.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_DeviceCollection();
    /// <summary>
    /// Unlike the device collection, drives come back already typed, so IMsRdpDriveCollection can
    /// be used without a further cast.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    IMsRdpDriveCollection get_DriveCollection();
    void put_WarnAboutSendingCredentials([MarshalAs(UnmanagedType.VariantBool)] bool pfWarn);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_WarnAboutSendingCredentials();
    void put_WarnAboutClipboardRedirection([MarshalAs(UnmanagedType.VariantBool)] bool pfWarn);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_WarnAboutClipboardRedirection();
    void put_ConnectionBarText([MarshalAs(UnmanagedType.BStr)] string pConnectionBarText);
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_ConnectionBarText();
    void put_RedirectionWarningType(int pWrnType);
    int get_RedirectionWarningType();
    void put_MarkRdpSettingsSecure([MarshalAs(UnmanagedType.VariantBool)] bool pfRdpSecure);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_MarkRdpSettingsSecure();
    /// <summary>
    /// The certificate chain is passed as a pointer to a VARIANT. Whatever managed value the caller
    /// supplies is converted into it, for example a byte[] becomes a SAFEARRAY. Because of [In],
    /// nothing is copied back into the caller's reference.
    /// </summary>
    void put_PublisherCertificateChain([In, MarshalAs(UnmanagedType.Struct)] ref object pVarCert);
    [return: MarshalAs(UnmanagedType.Struct)]
    object get_PublisherCertificateChain();
    void put_WarnAboutPrinterRedirection([MarshalAs(UnmanagedType.VariantBool)] bool pfWarn);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_WarnAboutPrinterRedirection();
    void put_AllowCredentialSaving([MarshalAs(UnmanagedType.VariantBool)] bool pfAllowSave);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_AllowCredentialSaving();
    void put_PromptForCredsOnClient([MarshalAs(UnmanagedType.VariantBool)] bool pfPromptForCredsOnClient);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_PromptForCredsOnClient();
    void put_LaunchedViaClientShellInterface([MarshalAs(UnmanagedType.VariantBool)] bool pfLaunchedViaClientShellInterface);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_LaunchedViaClientShellInterface();
    void put_TrustedZoneSite([MarshalAs(UnmanagedType.VariantBool)] bool pfIsTrustedZone);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_TrustedZoneSite();
    void put_UseMultimon([MarshalAs(UnmanagedType.VariantBool)] bool pfUseMultimon);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_UseMultimon();
    /// <summary>
    /// The monitor count is read as an unsigned 32-bit value. The bounding box below comes back as
    /// four separate out edges.
    /// </summary>
    uint get_RemoteMonitorCount();
    void GetRemoteMonitorsBoundingBox(out int pLeft, out int pTop, out int pRight, out int pBottom);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RemoteMonitorLayoutMatchesLocal();
    /// <summary>
    /// Write-only: no getter is declared here, so the connection-bar setting cannot be read back
    /// through this interface.
    /// </summary>
    void put_DisableConnectionBar([MarshalAs(UnmanagedType.VariantBool)] bool value);
    void put_DisableRemoteAppCapsCheck([MarshalAs(UnmanagedType.VariantBool)] bool pfDisableRemoteAppCapsCheck);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_DisableRemoteAppCapsCheck();
    void put_WarnAboutDirectXRedirection([MarshalAs(UnmanagedType.VariantBool)] bool pfWarn);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_WarnAboutDirectXRedirection();
    void put_AllowPromptingForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool pfAllow);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_AllowPromptingForCredentials();
}

/// <summary>
/// Dual interface, so early-bound calls use vtable slots after IDispatch's seven. The first method,
/// put_StartProgram, is therefore slot 7. Each put_/get_ pair shares one DispId because both are
/// the same dispatch property.
/// </summary>
[ComImport]
[Guid("25f2ce20-8b1d-4971-a7cd-549dae201fc0")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IMsRdpClientSecuredSettings2
{
    [DispId(1)]
    void put_StartProgram([MarshalAs(UnmanagedType.BStr)] string pStartProgram);
    [DispId(1)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_StartProgram();
    [DispId(2)]
    void put_WorkDir([MarshalAs(UnmanagedType.BStr)] string pWorkDir);
    [DispId(2)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_WorkDir();
    /// <summary>
    /// The full-screen flag travels as a plain 32-bit int, not a VARIANT_BOOL, so the caller's
    /// integer reaches the control unchanged.
    /// </summary>
    [DispId(3)]
    void put_FullScreen(int pfFullScreen);
    [DispId(3)]
    int get_FullScreen();
    [DispId(4)]
    void put_KeyboardHookMode(int pkeyboardHookMode);
    [DispId(4)]
    int get_KeyboardHookMode();
    [DispId(5)]
    void put_AudioRedirectionMode(int pAudioRedirectionMode);
    [DispId(5)]
    int get_AudioRedirectionMode();
    /// <summary>
    /// Here the getter precedes its setter, the reverse of the other pairs. Slots follow
    /// declaration order, so swapping the two would cross the calls.
    /// </summary>
    [DispId(6)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_PCB();
    [DispId(6)]
    void put_PCB([MarshalAs(UnmanagedType.BStr)] string bstrPCB);
}

/// <summary>
/// Gateway settings for the connection. DispIds are not in declaration order, and early-bound calls
/// follow declaration order, not DispId.
/// </summary>
[ComImport]
[Guid("011c3236-4d81-4515-9143-067ab630d299")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IMsRdpClientTransportSettings4
{
    [DispId(210)]
    void put_GatewayHostname([MarshalAs(UnmanagedType.BStr)] string pProxyHostname);
    [DispId(210)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayHostname();
    [DispId(211)]
    void put_GatewayUsageMethod(uint pulProxyUsageMethod);
    [DispId(211)]
    uint get_GatewayUsageMethod();
    [DispId(212)]
    void put_GatewayProfileUsageMethod(uint pulProxyProfileUsageMethod);
    [DispId(212)]
    uint get_GatewayProfileUsageMethod();
    [DispId(213)]
    void put_GatewayCredsSource(uint pulProxyCredsSource);
    [DispId(213)]
    uint get_GatewayCredsSource();
    /// <summary>
    /// DispId 216 sits ahead of 214, 215 and 222 ahead of 217. Sorting these members by number
    /// would move their vtable slots and misroute calls.
    /// </summary>
    [DispId(216)]
    void put_GatewayUserSelectedCredsSource(uint pulProxyCredsSource);
    [DispId(216)]
    uint get_GatewayUserSelectedCredsSource();
    /// <summary>
    /// Read-only, returned as a raw 32-bit int rather than a boolean. Read-only DispId 214 and 215
    /// have no put_ slot at all.
    /// </summary>
    [DispId(214)]
    int get_GatewayIsSupported();
    [DispId(215)]
    uint get_GatewayDefaultUsageMethod();
    [DispId(222)]
    void put_GatewayCredSharing(uint pulProxyCredSharing);
    [DispId(222)]
    uint get_GatewayCredSharing();
    [DispId(217)]
    void put_GatewayPreAuthRequirement(uint pulProxyPreAuthRequirement);
    [DispId(217)]
    uint get_GatewayPreAuthRequirement();
    [DispId(218)]
    void put_GatewayPreAuthServerAddr([MarshalAs(UnmanagedType.BStr)] string pbstrProxyPreAuthServerAddr);
    [DispId(218)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayPreAuthServerAddr();
    [DispId(219)]
    void put_GatewaySupportUrl([MarshalAs(UnmanagedType.BStr)] string pbstrProxySupportUrl);
    [DispId(219)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewaySupportUrl();
    [DispId(220)]
    void put_GatewayEncryptedOtpCookie([MarshalAs(UnmanagedType.BStr)] string pbstrEncryptedOtpCookie);
    [DispId(220)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayEncryptedOtpCookie();
    [DispId(221)]
    void put_GatewayEncryptedOtpCookieSize(uint pulEncryptedOtpCookieSize);
    [DispId(221)]
    uint get_GatewayEncryptedOtpCookieSize();
    [DispId(223)]
    void put_GatewayUsername([MarshalAs(UnmanagedType.BStr)] string pProxyUsername);
    [DispId(223)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayUsername();
    [DispId(224)]
    void put_GatewayDomain([MarshalAs(UnmanagedType.BStr)] string pProxyDomain);
    [DispId(224)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayDomain();
    /// <summary>
    /// Write-only: the gateway password can be set but has no getter slot, so it cannot be read
    /// back.
    /// </summary>
    [DispId(225)]
    void put_GatewayPassword([MarshalAs(UnmanagedType.BStr)] string value);
    [DispId(226)]
    void put_GatewayCredSourceCookie(uint pulProxyCredSourceCookie);
    [DispId(226)]
    uint get_GatewayCredSourceCookie();
    [DispId(227)]
    void put_GatewayAuthCookieServerAddr([MarshalAs(UnmanagedType.BStr)] string pbstrProxyAuthCookieServerAddr);
    [DispId(227)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayAuthCookieServerAddr();
    [DispId(228)]
    void put_GatewayEncryptedAuthCookie([MarshalAs(UnmanagedType.BStr)] string pbstrEncryptedAuthCookie);
    [DispId(228)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayEncryptedAuthCookie();
    [DispId(229)]
    void put_GatewayEncryptedAuthCookieSize(uint pulEncryptedAuthCookieSize);
    [DispId(229)]
    uint get_GatewayEncryptedAuthCookieSize();
    [DispId(230)]
    void put_GatewayAuthLoginPage([MarshalAs(UnmanagedType.BStr)] string pbstrProxyAuthLoginPage);
    [DispId(230)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_GatewayAuthLoginPage();
    /// <summary>
    /// Write-only and last in the vtable. Any new member must follow the native order, not simply
    /// be appended.
    /// </summary>
    [DispId(231)]
    void put_GatewayBrokeringType(uint value);
}

/// <summary>
/// One redirectable drive. Its name is read-only, and its redirection flag can be both read and
/// set.
/// </summary>
[ComImport]
[Guid("d28b5458-f694-47a8-8e61-40356a767e46")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpDrive
{
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_Name();
    void put_RedirectionState([MarshalAs(UnmanagedType.VariantBool)] bool pvboolRedirState);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectionState();
}

/// <summary>
/// Drives are addressed by zero-based index. With get_DriveCount returning 3, valid indexes for
/// get_DriveByIndex are 0, 1 and 2.
/// </summary>
[ComImport]
[Guid("7ff17599-da2c-4677-ad35-f60c04fe1585")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpDriveCollection
{
    /// <summary>
    /// The rescan flag is forwarded as a VARIANT_BOOL. A fresh count should be read after
    /// rescanning, since the index range may change.
    /// </summary>
    void RescanDrives([MarshalAs(UnmanagedType.VariantBool)] bool vboolDynRedir);
    [return: MarshalAs(UnmanagedType.Interface)]
    IMsRdpDrive get_DriveByIndex(uint index);
    uint get_DriveCount();
}

/// <summary>
/// Generic name-keyed property access to the control, for settings with no dedicated accessor.
/// </summary>
[ComImport]
[Guid("302d8188-0052-4807-806a-362b628f9ac5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpExtendedSettings
{
    /// <summary>
    /// The managed type of pValue decides the VARIANT type sent: a boxed int becomes VT_I4, a bool
    /// VT_BOOL, a string VT_BSTR. The caller must box the type the control expects for that
    /// property name.
    /// </summary>
    void put_Property(
        [MarshalAs(UnmanagedType.BStr)] string bstrPropertyName,
        [In, MarshalAs(UnmanagedType.Struct)] ref object pValue);

    /// <summary>
    /// The returned VARIANT is converted into a boxed managed value, so callers cast it to the
    /// expected type.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Struct)]
    object get_Property([MarshalAs(UnmanagedType.BStr)] string bstrPropertyName);
}

/// <summary>
/// Dispatch-only event interface: the control calls a sink through IDispatch::Invoke keyed on
/// DispId. Here declaration order does not matter, but every DispId must match.
/// </summary>
[ComImport]
[Guid("336d5562-efa8-482e-8cb3-c5c0fc7a7db6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(1)]
    void OnConnecting();
    [DispId(2)]
    void OnConnected();
    [DispId(3)]
    void OnLoginComplete();
    [DispId(4)]
    void OnDisconnected(int discReason);
    [DispId(5)]
    void OnEnterFullScreenMode();
    [DispId(6)]
    void OnLeaveFullScreenMode();
    [DispId(7)]
    void OnChannelReceivedData([MarshalAs(UnmanagedType.BStr)] string chanName, [MarshalAs(UnmanagedType.BStr)] string data);
    [DispId(8)]
    void OnRequestGoFullScreen();
    [DispId(9)]
    void OnRequestLeaveFullScreen();
    [DispId(10)]
    void OnFatalError(int errorCode);
    [DispId(11)]
    void OnWarning(int warningCode);
    [DispId(12)]
    void OnRemoteDesktopSizeChange(int width, int height);
    [DispId(13)]
    void OnIdleTimeoutNotification();
    [DispId(14)]
    void OnRequestContainerMinimize();
    /// <summary>
    /// The sink's assignment to pfAllowClose is returned to the control as its answer on whether
    /// the close proceeds.
    /// </summary>
    [DispId(15)]
    void OnConfirmClose([MarshalAs(UnmanagedType.VariantBool)] out bool pfAllowClose);
    /// <summary>
    /// Called with the server's public key. The value the sink writes to pfContinueLogon is
    /// returned to the control as its continue-logon answer.
    /// </summary>
    [DispId(16)]
    void OnReceivedTSPublicKey([MarshalAs(UnmanagedType.BStr)] string publicKey, [MarshalAs(UnmanagedType.VariantBool)] out bool pfContinueLogon);
    /// <summary>
    /// Reports the disconnect reason and attempt number. The sink writes pArcContinueStatus back to
    /// the control.
    /// </summary>
    [DispId(17)]
    void OnAutoReconnecting(int disconnectReason, int attemptCount, out int pArcContinueStatus);
    [DispId(18)]
    void OnAuthenticationWarningDisplayed();
    [DispId(19)]
    void OnAuthenticationWarningDismissed();
    [DispId(20)]
    void OnRemoteProgramResult([MarshalAs(UnmanagedType.BStr)] string bstrRemoteProgram, int lError, [MarshalAs(UnmanagedType.VariantBool)] bool vbIsExecutable);
    [DispId(21)]
    void OnRemoteProgramDisplayed([MarshalAs(UnmanagedType.VariantBool)] bool vbDisplayed, uint uDisplayInformation);
    /// <summary>
    /// DispId 29 is declared between 21 and 22. Since matching is by DispId, the position has no
    /// effect.
    /// </summary>
    [DispId(29)]
    void OnRemoteWindowDisplayed([MarshalAs(UnmanagedType.VariantBool)] bool vbDisplayed, IntPtr hwnd, int windowAttribute);
    [DispId(22)]
    void OnLogonError(int lError);
    [DispId(23)]
    void OnFocusReleased(int iDirection);
    [DispId(24)]
    void OnUserNameAcquired([MarshalAs(UnmanagedType.BStr)] string bstrUserName);
    [DispId(26)]
    void OnMouseInputModeChanged([MarshalAs(UnmanagedType.VariantBool)] bool fMouseModeRelative);
    [DispId(28)]
    void OnServiceMessageReceived([MarshalAs(UnmanagedType.BStr)] string serviceMessage);
    [DispId(30)]
    void OnConnectionBarPullDown();
    /// <summary>
    /// Reports a quality level plus bandwidth and round-trip figures as raw integers, left
    /// unconverted.
    /// </summary>
    [DispId(32)]
    void OnNetworkStatusChanged(uint qualityLevel, int bandwidth, int rtt);
    [DispId(35)]
    void OnDevicesButtonPressed();
    [DispId(33)]
    void OnAutoReconnected();
    /// <summary>
    /// Unlike OnAutoReconnecting, this variant also reports network availability and the maximum
    /// attempt count, and takes no out parameter.
    /// </summary>
    [DispId(34)]
    void OnAutoReconnecting2(int disconnectReason, [MarshalAs(UnmanagedType.VariantBool)] bool networkAvailable, int attemptCount, int maxAttemptCount);
}
