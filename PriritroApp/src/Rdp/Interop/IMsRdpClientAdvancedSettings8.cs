/*
 * Declares the advanced-settings COM interface of the remote desktop client control, so managed
 * code can set and read that object's connection, cache, input, redirection, audio and security
 * options. Each setting is a separate put_ or get_ method rather than a C# property, so each
 * accessor takes exactly one vtable slot. Slots are filled in declaration order, after the seven
 * the runtime reserves for IUnknown and IDispatch on a dual interface. Early-bound calls go
 * through those slots, while each DispId serves late-bound IDispatch callers; a getter and setter
 * for one setting share an id. Because the interface has no coclass, an instance can only come
 * from a cast of an existing COM object.
 */
using System.Runtime.InteropServices;

namespace Priritro.App.Rdp.Interop;

/// <summary>
/// IMsRdpClientAdvancedSettings8, declared by hand for COM interop.
/// The members are listed in vtable order; do not reorder them.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("89acb528-2557-4d16-8625-226a30e97e9a")]
public interface IMsRdpClientAdvancedSettings8
{
    /// <summary>
    /// Integer settings cross as 4-byte signed values, and nothing here checks their range.
    /// PreserveSig is left at false, so each getter's native [out, retval] pointer becomes the C#
    /// return value, and a failing HRESULT from any call is thrown as an exception instead of being
    /// returned.
    /// </summary>
    [DispId(121)] void     put_Compress(int pcompress);
    [DispId(121)] int      get_Compress();

    /// <summary>
    /// This pair and BitmapPersistence further down carry different DispIds (122 and 182) and sit
    /// in different slots, so each name reaches its own native member.
    /// </summary>
    [DispId(122)] void     put_BitmapPeristence(int pbitmapPeristence);
    [DispId(122)] int      get_BitmapPeristence();

    /// <summary>
    /// The ids in this stretch run 121, 122, 161, 162 and later drop back to 101. A slot comes from
    /// its place in the declaration, not from its id, so sorting by DispId would move every later
    /// method onto the wrong native entry.
    /// </summary>
    [DispId(161)] void     put_allowBackgroundInput(int pallowBackgroundInput);
    [DispId(161)] int      get_allowBackgroundInput();

    /// <summary>
    /// Write-only: only a setter is declared, so this setting takes one slot and cannot be read
    /// back through this interface. The string is marshalled as a BSTR that lives for the call, and
    /// a null reference is sent as a null BSTR.
    /// </summary>
    [DispId(162)] void     put_KeyBoardLayoutStr([MarshalAs(UnmanagedType.BStr)] string value);

    /// <summary>
    /// Another setter with no getter. Removing any of these single-slot members would pull every
    /// later method up by one slot.
    /// </summary>
    [DispId(170)] void     put_PluginDlls([MarshalAs(UnmanagedType.BStr)] string value);

    [DispId(171)] void     put_IconFile([MarshalAs(UnmanagedType.BStr)] string value);

    /// <summary>
    /// Plain int setter with no matching getter, taking a single slot like the string setters
    /// before it.
    /// </summary>
    [DispId(172)] void     put_IconIndex(int value);

    [DispId(173)] void     put_ContainerHandledFullScreen(int pContainerHandledFullScreen);
    [DispId(173)] int      get_ContainerHandledFullScreen();

    [DispId(174)] void     put_DisableRdpdr(int pDisableRdpdr);
    [DispId(174)] int      get_DisableRdpdr();

    /// <summary>
    /// DispIds restart at 101 here, but slot numbering simply continues from the previous member.
    /// </summary>
    [DispId(101)] void     put_SmoothScroll(int psmoothScroll);
    [DispId(101)] int      get_SmoothScroll();

    [DispId(102)] void     put_AcceleratorPassthrough(int pacceleratorPassthrough);
    [DispId(102)] int      get_AcceleratorPassthrough();

    [DispId(103)] void     put_ShadowBitmap(int pshadowBitmap);
    [DispId(103)] int      get_ShadowBitmap();

    [DispId(104)] void     put_TransportType(int ptransportType);
    [DispId(104)] int      get_TransportType();

    [DispId(105)] void     put_SasSequence(int psasSequence);
    [DispId(105)] int      get_SasSequence();

    [DispId(106)] void     put_EncryptionEnabled(int pencryptionEnabled);
    [DispId(106)] int      get_EncryptionEnabled();

    [DispId(107)] void     put_DedicatedTerminal(int pdedicatedTerminal);
    [DispId(107)] int      get_DedicatedTerminal();

    /// <summary>RDP server port. DISPID 108.</summary>
    [DispId(108)] void     put_RDPPort(int prdpPort);
    /// <summary>
    /// Returns the stored port as a signed int. No conversion or range check happens on the way
    /// out.
    /// </summary>
    [DispId(108)] int      get_RDPPort();

    [DispId(109)] void     put_EnableMouse(int penableMouse);
    [DispId(109)] int      get_EnableMouse();

    [DispId(110)] void     put_DisableCtrlAltDel(int pdisableCtrlAltDel);
    [DispId(110)] int      get_DisableCtrlAltDel();

    /// <summary>
    /// Enable Windows key passthrough. DISPID 111.
    /// </summary>
    [DispId(111)] void     put_EnableWindowsKey(int penableWindowsKey);
    [DispId(111)] int      get_EnableWindowsKey();

    [DispId(112)] void     put_DoubleClickDetect(int pdoubleClickDetect);
    [DispId(112)] int      get_DoubleClickDetect();

    [DispId(113)] void     put_MaximizeShell(int pmaximizeShell);
    [DispId(113)] int      get_MaximizeShell();

    [DispId(114)] void     put_HotKeyFullScreen(int photKeyFullScreen);
    [DispId(114)] int      get_HotKeyFullScreen();

    [DispId(115)] void     put_HotKeyCtrlEsc(int photKeyCtrlEsc);
    [DispId(115)] int      get_HotKeyCtrlEsc();

    [DispId(116)] void     put_HotKeyAltEsc(int photKeyAltEsc);
    [DispId(116)] int      get_HotKeyAltEsc();

    [DispId(117)] void     put_HotKeyAltTab(int photKeyAltTab);
    [DispId(117)] int      get_HotKeyAltTab();

    [DispId(118)] void     put_HotKeyAltShiftTab(int photKeyAltShiftTab);
    [DispId(118)] int      get_HotKeyAltShiftTab();

    [DispId(119)] void     put_HotKeyAltSpace(int photKeyAltSpace);
    [DispId(119)] int      get_HotKeyAltSpace();

    [DispId(120)] void     put_HotKeyCtrlAltDel(int photKeyCtrlAltDel);
    [DispId(120)] int      get_HotKeyCtrlAltDel();

    /// <summary>
    /// The threshold and the cache-size pairs below are plain ints passed straight through. The
    /// control alone decides which values it accepts, and a rejected value surfaces as an
    /// exception.
    /// </summary>
    [DispId(123)] void     put_orderDrawThreshold(int porderDrawThreshold);
    [DispId(123)] int      get_orderDrawThreshold();

    [DispId(124)] void     put_BitmapCacheSize(int pbitmapCacheSize);
    [DispId(124)] int      get_BitmapCacheSize();

    [DispId(125)] void     put_BitmapVirtualCacheSize(int pbitmapVirtualCacheSize);
    [DispId(125)] int      get_BitmapVirtualCacheSize();

    /// <summary>Scale bitmap caches for bit depth. DISPID 175.</summary>
    [DispId(175)] void put_ScaleBitmapCachesByBPP(int pbScale);
    /// <summary>
    /// DispId 175 breaks the numeric run, but this pair still takes the two slots between
    /// BitmapVirtualCacheSize and NumBitmapCaches, because only the declaration position counts.
    /// </summary>
    [DispId(175)] int  get_ScaleBitmapCachesByBPP();

    [DispId(126)] void     put_NumBitmapCaches(int pnumBitmapCaches);
    [DispId(126)] int      get_NumBitmapCaches();

    /// <summary>
    /// Bitmap cache persistence. DISPID 127.
    /// </summary>
    [DispId(127)] void     put_CachePersistenceActive(int pcachePersistenceActive);
    [DispId(127)] int      get_CachePersistenceActive();

    /// <summary>
    /// Write-only directory string sent as a BSTR. Without a getter, the current value cannot be
    /// checked through this interface.
    /// </summary>
    [DispId(138)] void     put_PersistCacheDirectory([MarshalAs(UnmanagedType.BStr)] string value);

    [DispId(156)] void     put_brushSupportLevel(int pbrushSupportLevel);
    [DispId(156)] int      get_brushSupportLevel();

    [DispId(157)] void     put_minInputSendInterval(int pminInputSendInterval);
    [DispId(157)] int      get_minInputSendInterval();

    [DispId(158)] void     put_InputEventsAtOnce(int pinputEventsAtOnce);
    [DispId(158)] int      get_InputEventsAtOnce();

    [DispId(159)] void     put_maxEventCount(int pmaxEventCount);
    [DispId(159)] int      get_maxEventCount();

    /// <summary>
    /// The interval is a raw int. Any unit conversion has to happen before the call, since nothing
    /// here scales the value.
    /// </summary>
    [DispId(160)] void     put_keepAliveInterval(int pkeepAliveInterval);
    [DispId(160)] int      get_keepAliveInterval();

    /// <summary>Shutdown timeout. DISPID 163.</summary>
    [DispId(163)] void     put_shutdownTimeout(int pshutdownTimeout);
    [DispId(163)] int      get_shutdownTimeout();

    /// <summary>Overall connection timeout. DISPID 164.</summary>
    [DispId(164)] void     put_overallConnectionTimeout(int poverallConnectionTimeout);
    [DispId(164)] int      get_overallConnectionTimeout();

    /// <summary>
    /// Single-attempt connection timeout. DISPID 165.
    /// </summary>
    [DispId(165)] void     put_singleConnectionTimeout(int psingleConnectionTimeout);
    [DispId(165)] int      get_singleConnectionTimeout();

    /// <summary>
    /// The three keyboard settings are independent int pairs, each with its own DispId and two
    /// consecutive slots.
    /// </summary>
    [DispId(166)] void     put_KeyboardType(int pkeyboardType);
    [DispId(166)] int      get_KeyboardType();

    [DispId(167)] void     put_KeyboardSubType(int pkeyboardSubType);
    [DispId(167)] int      get_KeyboardSubType();

    [DispId(168)] void     put_KeyboardFunctionKey(int pkeyboardFunctionKey);
    [DispId(168)] int      get_KeyboardFunctionKey();

    [DispId(169)] void     put_WinceFixedPalette(int pwinceFixedPalette);
    [DispId(169)] int      get_WinceFixedPalette();

    /// <summary>
    /// Connect to console session. DISPID 178.
    /// </summary>
    [DispId(178)] void put_ConnectToServerConsole([MarshalAs(UnmanagedType.VariantBool)] bool pConnectToConsole);
    /// <summary>
    /// VariantBool marshalling sends true as VARIANT_TRUE (-1) and false as VARIANT_FALSE (0) in a
    /// 2-byte value. An int declaration here would pass 4 bytes where the native member expects a
    /// VARIANT_BOOL.
    /// </summary>
    [DispId(178)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_ConnectToServerConsole();

    /// <summary>
    /// Persist bitmap cache. DISPID 182.
    /// </summary>
    [DispId(182)] void     put_BitmapPersistence(int pbitmapPersistence);
    /// <summary>
    /// Unlike the VARIANT_BOOL pairs around it, this setting is typed int, so callers pass an
    /// integer rather than a bool.
    /// </summary>
    [DispId(182)] int      get_BitmapPersistence();

    /// <summary>
    /// Idle session timeout in minutes. DISPID 183.
    /// </summary>
    [DispId(183)] void     put_MinutesToIdleTimeout(int pminutesToIdleTimeout);
    [DispId(183)] int      get_MinutesToIdleTimeout();

    /// <summary>
    /// Smart-size to the client window. DISPID 184.
    /// </summary>
    [DispId(184)] void put_SmartSizing([MarshalAs(UnmanagedType.VariantBool)] bool pfSmartSizing);
    [DispId(184)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_SmartSizing();

    [DispId(185)] void     put_RdpdrLocalPrintingDocName([MarshalAs(UnmanagedType.BStr)] string pLocalPrintingDocName);
    /// <summary>
    /// The returned BSTR is turned into a managed string, and the marshaller frees the native BSTR,
    /// so callers hold no native memory afterwards. A null BSTR comes back as null.
    /// </summary>
    [DispId(185)][return: MarshalAs(UnmanagedType.BStr)] string get_RdpdrLocalPrintingDocName();

    /// <summary>
    /// DispIds 201 and 202 come before 186 in the declaration. Their slots therefore precede
    /// ClearTextPassword's, whatever the ids say.
    /// </summary>
    [DispId(201)] void     put_RdpdrClipCleanTempDirString([MarshalAs(UnmanagedType.BStr)] string clipCleanTempDirString);
    [DispId(201)][return: MarshalAs(UnmanagedType.BStr)] string get_RdpdrClipCleanTempDirString();

    [DispId(202)] void     put_RdpdrClipPasteInfoString([MarshalAs(UnmanagedType.BStr)] string clipPasteInfoString);
    [DispId(202)][return: MarshalAs(UnmanagedType.BStr)] string get_RdpdrClipPasteInfoString();

    /// <summary>ClearTextPassword. DISPID 186.</summary>
    [DispId(186)] void put_ClearTextPassword([MarshalAs(UnmanagedType.BStr)] string value);

    /// <summary>
    /// ClearTextPassword just above has only a setter, so a value written there cannot be read back
    /// through this interface. The connection-bar pairs that follow resume the put-then-get
    /// pattern.
    /// </summary>
    [DispId(187)] void     put_DisplayConnectionBar([MarshalAs(UnmanagedType.VariantBool)] bool pDisplayConnectionBar);
    [DispId(187)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_DisplayConnectionBar();

    [DispId(188)] void     put_PinConnectionBar([MarshalAs(UnmanagedType.VariantBool)] bool pPinConnectionBar);
    [DispId(188)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_PinConnectionBar();

    [DispId(189)] void     put_GrabFocusOnConnect([MarshalAs(UnmanagedType.VariantBool)] bool pfGrabFocusOnConnect);
    [DispId(189)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_GrabFocusOnConnect();

    /// <summary>Load-balance token passed to the server. DISPID 190.</summary>
    [DispId(190)] void     put_LoadBalanceInfo([MarshalAs(UnmanagedType.BStr)] string pLBInfo);
    /// <summary>
    /// Returns whatever token the settings object holds, converted from a BSTR.
    /// </summary>
    [DispId(190)][return: MarshalAs(UnmanagedType.BStr)] string get_LoadBalanceInfo();

    /// <summary>Redirect local drives. DISPID 191.</summary>
    [DispId(191)] void put_RedirectDrives([MarshalAs(UnmanagedType.VariantBool)] bool pRedirectDrives);
    /// <summary>
    /// The redirection getters that follow each return a VARIANT_BOOL converted to bool. Any
    /// non-zero native value reads as true.
    /// </summary>
    [DispId(191)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_RedirectDrives();

    /// <summary>Redirect local printers. DISPID 192.</summary>
    [DispId(192)] void put_RedirectPrinters([MarshalAs(UnmanagedType.VariantBool)] bool pRedirectPrinters);
    [DispId(192)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_RedirectPrinters();

    /// <summary>Redirect local ports. DISPID 193.</summary>
    [DispId(193)] void put_RedirectPorts([MarshalAs(UnmanagedType.VariantBool)] bool pRedirectPorts);
    [DispId(193)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_RedirectPorts();

    /// <summary>Redirect local smart cards. DISPID 194.</summary>
    [DispId(194)] void put_RedirectSmartCards([MarshalAs(UnmanagedType.VariantBool)] bool pRedirectSmartCards);
    [DispId(194)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_RedirectSmartCards();

    /// <summary>Virtual bitmap cache 16 bpp size. DISPID 195.</summary>
    [DispId(195)] void put_BitmapVirtualCache16BppSize(int pBitmapVirtualCache16BppSize);
    /// <summary>
    /// The 16, 24 and 32 bpp cache sizes are separate int settings with their own DispIds. The 32
    /// bpp pair sits much further down, at its own declared position.
    /// </summary>
    [DispId(195)] int  get_BitmapVirtualCache16BppSize();

    /// <summary>Virtual bitmap cache 24 bpp size. DISPID 196.</summary>
    [DispId(196)] void put_BitmapVirtualCache24BppSize(int pBitmapVirtualCache24BppSize);
    [DispId(196)] int  get_BitmapVirtualCache24BppSize();

    /// <summary>Disable optional remote-desktop wallpaper / theme / animation flags. DISPID 200.</summary>
    [DispId(200)] void put_PerformanceFlags(int pDisableList);
    /// <summary>
    /// The setter takes a single int, so several flags must be combined into one value before the
    /// call. The getter returns that combined value.
    /// </summary>
    [DispId(200)] int  get_PerformanceFlags();

    /// <summary>Terminal server endpoint (VARIANT*). DISPID 203.</summary>
    [DispId(203)] void put_ConnectWithEndpoint([In][MarshalAs(UnmanagedType.Struct)] ref object value);

    /// <summary>Notify of TS public key. DISPID 204.</summary>
    [DispId(204)] void put_NotifyTSPublicKey([MarshalAs(UnmanagedType.VariantBool)] bool pfNotify);
    /// <summary>
    /// The endpoint setter above takes a VARIANT by reference marked [In]. The object is packed
    /// into a VARIANT for the call, and changes the native side makes are not copied back into the
    /// caller's variable.
    /// </summary>
    [DispId(204)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_NotifyTSPublicKey();

    /// <summary>Client can auto-reconnect. DISPID 205, read-only.</summary>
    [DispId(205)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_CanAutoReconnect();

    /// <summary>Enable auto-reconnect. DISPID 206.</summary>
    [DispId(206)] void put_EnableAutoReconnect([MarshalAs(UnmanagedType.VariantBool)] bool pfEnableAutoReconnect);
    /// <summary>
    /// CanAutoReconnect above has only a getter, so it takes one slot. Adding a setter for it would
    /// shift this pair and everything after it.
    /// </summary>
    [DispId(206)][return: MarshalAs(UnmanagedType.VariantBool)] bool get_EnableAutoReconnect();

    /// <summary>Max auto-reconnect attempts. DISPID 207.</summary>
    [DispId(207)] void put_MaxReconnectAttempts(int pMaxReconnectAttempts);
    /// <summary>
    /// Attempt count as a plain int, with no lower or upper bound enforced here.
    /// </summary>
    [DispId(207)] int  get_MaxReconnectAttempts();

    /// <summary>Show minimise button in connection bar. DISPID 210.</summary>
    [DispId(210)] void put_ConnectionBarShowMinimizeButton(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfShowMinimize);
    /// <summary>
    /// The return attribute on this line belongs to the method declared on the next line. Together
    /// the two lines form one getter.
    /// </summary>
    [DispId(210)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_ConnectionBarShowMinimizeButton();

    /// <summary>Show restore button in connection bar. DISPID 211.</summary>
    [DispId(211)] void put_ConnectionBarShowRestoreButton(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfShowRestore);
    [DispId(211)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_ConnectionBarShowRestoreButton();

    /// <summary>Server authentication level. DISPID 212.</summary>
    [DispId(212)] void put_AuthenticationLevel(uint puiAuthLevel);
    /// <summary>
    /// The level travels as an unsigned 32-bit value, so a C# int needs an explicit cast, and a
    /// negative int would wrap to a large unsigned number.
    /// </summary>
    [DispId(212)] uint get_AuthenticationLevel();

    /// <summary>Redirect clipboard. DISPID 213.</summary>
    [DispId(213)] void put_RedirectClipboard(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfRedirectClipboard);
    [DispId(213)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectClipboard();

    /// <summary>
    /// Audio redirection mode. DISPID 215.
    /// </summary>
    [DispId(215)] void put_AudioRedirectionMode(uint puiAudioRedirectionMode);
    /// <summary>
    /// Unsigned like AuthenticationLevel. The value is passed through untouched, and the control
    /// alone decides which modes exist.
    /// </summary>
    [DispId(215)] uint get_AudioRedirectionMode();

    /// <summary>Show pin button in connection bar. DISPID 216.</summary>
    [DispId(216)] void put_ConnectionBarShowPinButton(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfShowPin);
    [DispId(216)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_ConnectionBarShowPinButton();

    /// <summary>Public mode. DISPID 217.</summary>
    [DispId(217)] void put_PublicMode(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfPublicMode);
    [DispId(217)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_PublicMode();

    /// <summary>Redirect plug-and-play devices. DISPID 218.</summary>
    [DispId(218)] void put_RedirectDevices(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfRedirectPnPDevices);
    [DispId(218)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectDevices();

    /// <summary>Redirect POS (point-of-sale) devices. DISPID 219.</summary>
    [DispId(219)] void put_RedirectPOSDevices(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfRedirectPOSDevices);
    [DispId(219)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectPOSDevices();

    /// <summary>Virtual bitmap cache 32 bpp size. DISPID 220.</summary>
    [DispId(220)] void put_BitmapVirtualCache32BppSize(int pBitmapVirtualCache32BppSize);
    /// <summary>
    /// The 32 bpp counterpart of the cache-size pairs declared near PerformanceFlags. It is a
    /// signed int like them.
    /// </summary>
    [DispId(220)] int  get_BitmapVirtualCache32BppSize();

    /// <summary>Relative mouse mode. DISPID 221.</summary>
    [DispId(221)] void put_RelativeMouseMode(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfRelativeMouseMode);
    [DispId(221)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RelativeMouseMode();

    /// <summary>Authentication service class (BSTR). DISPID 222.</summary>
    [DispId(222)][return: MarshalAs(UnmanagedType.BStr)] string get_AuthenticationServiceClass();
    /// <summary>
    /// For this pair and PCB below, the getter is declared before the setter, so the getter takes
    /// the earlier slot. Swapping the two lines would send each call to the other native method.
    /// </summary>
    [DispId(222)]             void put_AuthenticationServiceClass([MarshalAs(UnmanagedType.BStr)] string pbstrAuthServiceClass);

    /// <summary>PCB (BSTR). DISPID 223.</summary>
    [DispId(223)][return: MarshalAs(UnmanagedType.BStr)] string get_PCB();
    /// <summary>
    /// Same get-then-put ordering as the pair above, with BSTR marshalling in both directions.
    /// </summary>
    [DispId(223)]             void put_PCB([MarshalAs(UnmanagedType.BStr)] string bstrPCB);

    /// <summary>Hot key to release focus, left. DISPID 224.</summary>
    [DispId(224)] void put_HotKeyFocusReleaseLeft(int HotKeyFocusReleaseLeft);
    /// <summary>
    /// The two focus-release hot keys are plain int settings, declared left before right.
    /// </summary>
    [DispId(224)] int  get_HotKeyFocusReleaseLeft();

    /// <summary>Hot key to release focus, right. DISPID 225.</summary>
    [DispId(225)] void put_HotKeyFocusReleaseRight(int HotKeyFocusReleaseRight);
    [DispId(225)] int  get_HotKeyFocusReleaseRight();

    /// <summary>
    /// CredSSP support. DISPID 17.
    /// </summary>
    [DispId(17)] void put_EnableCredSspSupport(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfEnableSupport);
    /// <summary>
    /// DispId 17 is far below the ids around it, yet the method still takes the slot after
    /// HotKeyFocusReleaseRight. Late-bound callers must use 17, while early-bound calls use the
    /// slot.
    /// </summary>
    [DispId(17)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_EnableCredSspSupport();

    /// <summary>Authentication type (read-only). DISPID 226.</summary>
    [DispId(226)] uint get_AuthenticationType();

    /// <summary>Connect for administration. DISPID 227.</summary>
    [DispId(227)] void put_ConnectToAdministerServer(
        [MarshalAs(UnmanagedType.VariantBool)] bool pConnectToAdministerServer);
    /// <summary>
    /// AuthenticationType above has no setter and takes a single slot, returned as an unsigned
    /// 32-bit value.
    /// </summary>
    [DispId(227)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_ConnectToAdministerServer();

    /// <summary>Audio capture redirection. DISPID 228.</summary>
    [DispId(228)] void put_AudioCaptureRedirectionMode(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfRedir);
    /// <summary>
    /// Marshalled as a VARIANT_BOOL, so only two states can be written through this member.
    /// </summary>
    [DispId(228)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_AudioCaptureRedirectionMode();

    /// <summary>Video playback mode. DISPID 229.</summary>
    [DispId(229)] void put_VideoPlaybackMode(
        [MarshalAs(UnmanagedType.U4)] uint pVideoPlaybackMode);
    /// <summary>
    /// The setter names U4 explicitly, and this getter relies on the default uint marshalling. Both
    /// carry the same 4-byte unsigned value.
    /// </summary>
    [DispId(229)] uint get_VideoPlaybackMode();

    /// <summary>Enable super-pan. DISPID 230.</summary>
    [DispId(230)] void put_EnableSuperPan(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfEnableSuperPan);
    [DispId(230)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_EnableSuperPan();

    /// <summary>Super-pan acceleration factor. DISPID 231.</summary>
    [DispId(231)] void put_SuperPanAccelerationFactor(
        [MarshalAs(UnmanagedType.U4)] uint puAccelFactor);
    /// <summary>
    /// Acceleration factor as an unsigned 32-bit value, with U4 spelled out on both the argument
    /// and the return.
    /// </summary>
    [DispId(231)][return: MarshalAs(UnmanagedType.U4)]
    uint get_SuperPanAccelerationFactor();

    /// <summary>Negotiate security layer. DISPID 232.</summary>
    [DispId(232)] void put_NegotiateSecurityLayer(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfNegotiate);
    [DispId(232)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_NegotiateSecurityLayer();

    /// <summary>Audio quality mode. DISPID 233.</summary>
    [DispId(233)] void put_AudioQualityMode(
        [MarshalAs(UnmanagedType.U4)] uint pAudioQualityMode);
    [DispId(233)][return: MarshalAs(UnmanagedType.U4)]
    uint get_AudioQualityMode();

    /// <summary>Redirect DirectX. DISPID 234.</summary>
    [DispId(234)] void put_RedirectDirectX(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfRedirectDirectX);
    [DispId(234)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_RedirectDirectX();

    /// <summary>Network connection type. DISPID 235.</summary>
    [DispId(235)] void put_NetworkConnectionType(
        [MarshalAs(UnmanagedType.U4)] uint pConnectionType);
    /// <summary>
    /// Connection type is an unsigned value passed through unchanged. Enabling BandwidthDetection
    /// below is a separate setting.
    /// </summary>
    [DispId(235)][return: MarshalAs(UnmanagedType.U4)]
    uint get_NetworkConnectionType();

    /// <summary>Bandwidth auto-detection. DISPID 236.</summary>
    [DispId(236)] void put_BandwidthDetection(
        [MarshalAs(UnmanagedType.VariantBool)] bool pfAutodetect);
    [DispId(236)][return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_BandwidthDetection();

    /// <summary>Client protocol spec. DISPID 237.</summary>
    [DispId(237)] void put_ClientProtocolSpec(int pClientMode);
    /// <summary>
    /// Declared last, so it takes the final slot. The I4 on the return only spells out the default
    /// int marshalling.
    /// </summary>
    [DispId(237)][return: MarshalAs(UnmanagedType.I4)]
    int get_ClientProtocolSpec();
}
