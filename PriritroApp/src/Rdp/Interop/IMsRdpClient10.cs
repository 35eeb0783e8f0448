/*
 * Declares the dual COM interface of the Remote Desktop client control so managed code can drive
 * it through a runtime-callable wrapper. Each property appears as a put_/get_ pair sharing one
 * DispId. The DispId serves late-bound IDispatch callers, while early-bound calls reach the vtable
 * slot given by declaration order. Most settings objects come back as untyped IUnknown and the
 * caller casts them to the interface it needs.
 */
using System.Runtime.InteropServices;

namespace Priritro.App.Rdp.Interop;

/// <summary>
/// IID 7ed92c39-eb38-4927-a70a-708ac5a59321 — définie par mstscax.dll.
/// </summary>
[ComImport]
[Guid("7ed92c39-eb38-4927-a70a-708ac5a59321")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IMsRdpClient10
{
    /// <summary>
    /// Setter and getter share a DispId but each fills its own consecutive slot, so removing either
    /// one shifts every later member.
    /// </summary>
    [DispId(1)]
    void put_Server([MarshalAs(UnmanagedType.BStr)] string pServer);

    [DispId(1)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_Server();

    [DispId(2)]
    void put_Domain([MarshalAs(UnmanagedType.BStr)] string pDomain);

    [DispId(2)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_Domain();

    [DispId(3)]
    void put_UserName([MarshalAs(UnmanagedType.BStr)] string pUserName);

    [DispId(3)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_UserName();

    [DispId(4)]
    void put_DisconnectedText([MarshalAs(UnmanagedType.BStr)] string pDisconnectedText);

    [DispId(4)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_DisconnectedText();

    [DispId(5)]
    void put_ConnectingText([MarshalAs(UnmanagedType.BStr)] string pConnectingText);

    [DispId(5)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_ConnectingText();

    /// <summary>
    /// Returned as a 16-bit integer with no bool marshalling, so the caller compares the raw value.
    /// </summary>
    [DispId(6)]
    short get_Connected();

    [DispId(12)]
    void put_DesktopWidth(int pVal);

    [DispId(12)]
    int get_DesktopWidth();

    [DispId(13)]
    void put_DesktopHeight(int pVal);

    [DispId(13)]
    int get_DesktopHeight();

    /// <summary>
    /// This flag travels as a plain int, unlike put_FullScreen, which marshals a VARIANT_BOOL where
    /// true is -1.
    /// </summary>
    [DispId(16)]
    void put_StartConnected(int pfStartConnected);

    [DispId(16)]
    int get_StartConnected();

    [DispId(17)]
    int get_HorizontalScrollBarVisible();

    [DispId(18)]
    int get_VerticalScrollBarVisible();

    [DispId(19)]
    void put_FullScreenTitle([MarshalAs(UnmanagedType.BStr)] string value);

    [DispId(20)]
    int get_CipherStrength();

    [DispId(21)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_Version();

    [DispId(22)]
    int get_SecuredSettingsEnabled();

    /// <summary>
    /// The object returned here is cast by the caller to a specific settings interface. That cast
    /// runs QueryInterface and throws InvalidCastException if the interface is unsupported.
    /// </summary>
    [DispId(97)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_SecuredSettings();

    [DispId(98)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings();

    [DispId(99)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_Debugger();

    /// <summary>
    /// PreserveSig is left at its default, so a failing HRESULT from Connect or Disconnect surfaces
    /// as a COMException rather than as a return value.
    /// </summary>
    [DispId(30)]
    void Connect();

    [DispId(31)]
    void Disconnect();

    [DispId(33)]
    void CreateVirtualChannels([MarshalAs(UnmanagedType.BStr)] string newVal);

    /// <summary>
    /// Both the channel name and its data are sent as BSTR strings.
    /// </summary>
    [DispId(34)]
    void SendOnVirtualChannel([MarshalAs(UnmanagedType.BStr)] string chanName, [MarshalAs(UnmanagedType.BStr)] string ChanData);

    [DispId(100)]
    void put_ColorDepth(int pcolorDepth);

    [DispId(100)]
    int get_ColorDepth();

    [DispId(101)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings2();

    [DispId(102)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_SecuredSettings2();

    [DispId(103)]
    int get_ExtendedDisconnectReason();

    [DispId(104)]
    void put_FullScreen([MarshalAs(UnmanagedType.VariantBool)] bool pfFullScreen);

    [DispId(104)]
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_FullScreen();

    [DispId(35)]
    void SetVirtualChannelOptions
        ([MarshalAs(UnmanagedType.BStr)] string chanName,
        int chanOptions);

    [DispId(36)]
    int GetVirtualChannelOptions
        ([MarshalAs(UnmanagedType.BStr)] string chanName);

    /// <summary>
    /// The int is the retval out parameter, not the HRESULT. A failing HRESULT is again turned into
    /// an exception.
    /// </summary>
    [DispId(37)]
    int RequestClose();

    [DispId(200)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings3();

    [DispId(201)]
    void put_ConnectedStatusText([MarshalAs(UnmanagedType.BStr)] string pConnectedStatusText);

    [DispId(201)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_ConnectedStatusText();

    [DispId(300)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings4();

    [DispId(400)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings5();

    [DispId(500)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_TransportSettings();

    [DispId(502)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings6();

    [DispId(503)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetErrorDescription
        (uint disconnectReason,
        uint ExtendedDisconnectReason);

    [DispId(504)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_RemoteProgram();

    [DispId(505)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_MsRdpClientShell();

    /// <summary>
    /// Declaration order, not DispId, fixes the slot. DispId 507 is declared before 506 here, and
    /// swapping the two would send each call to the other method.
    /// </summary>
    [DispId(507)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings7();

    [DispId(506)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_TransportSettings2();

    [DispId(600)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_AdvancedSettings8();

    [DispId(601)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_TransportSettings3();

    [DispId(602)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetStatusText(uint statusCode);

    /// <summary>
    /// From here on some getters return typed interfaces, so the wrapper does the QueryInterface
    /// itself and the caller receives IMsRdpClientSecuredSettings2 directly.
    /// </summary>
    [DispId(603)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IMsRdpClientSecuredSettings2 get_SecuredSettings3();

    [DispId(604)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_RemoteProgram2();

    [DispId(700)]
    void SendRemoteAction(int actionType);

    [DispId(701)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IMsRdpClientAdvancedSettings8 get_AdvancedSettings9();

    /// <summary>
    /// Width and height are unsigned, so a negative int must not be passed through by an unchecked
    /// cast.
    /// </summary>
    [DispId(702)]
    int Reconnect(uint ulWidth, uint ulHeight);

    [DispId(800)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IMsRdpClientTransportSettings4 get_TransportSettings4();

    [DispId(801)]
    void SyncSessionDisplaySettings();

    /// <summary>
    /// Seven unsigned values go in this exact order. Swapping two of the width or height arguments
    /// still compiles but sends the wrong sizes.
    /// </summary>
    [DispId(802)]
    void UpdateSessionDisplaySettings
        (uint ulDesktopWidth,
        uint ulDesktopHeight,
        uint ulPhysicalWidth,
        uint ulPhysicalHeight,
        uint ulOrientation,
        uint ulDesktopScaleFactor,
        uint ulDeviceScaleFactor);

    /// <summary>
    /// The callback is marshalled as IDispatch, so the object passed must expose IDispatch to the
    /// control.
    /// </summary>
    [DispId(803)]
    void attachEvent
        ([MarshalAs(UnmanagedType.BStr)] string eventName,
        [MarshalAs(UnmanagedType.IDispatch)] object callback);

    [DispId(804)]
    void detachEvent
        ([MarshalAs(UnmanagedType.BStr)] string eventName,
        [MarshalAs(UnmanagedType.IDispatch)] object callback);

    /// <summary>
    /// Anything added to the interface belongs after this member so that earlier slots keep their
    /// positions.
    /// </summary>
    [DispId(900)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_RemoteProgram3();
}
