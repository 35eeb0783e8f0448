using System.Runtime.InteropServices;
using Priritro.App.Rdp.Interop;
using WinFormsControl = System.Windows.Forms.Control;

namespace Priritro.App.Rdp;

/// <summary>
/// Hosts the RDP ActiveX control. Windows Forms does not automatically connect the event procedures of a
/// control that has no .NET wrapper, so the connection point has to be made by hand.
/// </summary>
internal sealed class RdpAxHost : System.Windows.Forms.AxHost
{
    private ConnectionPointCookie? _cookie;

    public string ClassName { get; }
    public RdpEvents Sink { get; } = new();

    /// <summary>
    /// AxHost expects the CLSID in braces form.
    /// </summary>
    private RdpAxHost(Guid clsid, string name) : base(clsid.ToString("B")) => ClassName = name;

    /// <summary>
    /// The first control whose COM object activates and reports itself as MsRdpClient10.
    /// Instantiation happens on the STA thread, which is the one that will carry the
    /// connection.
    /// </summary>
    public static RdpAxHost? Create()
    {
        // Candidates are tried in list order, and the first one that activates wins.
        foreach (var (name, guid) in MsRdpClientClasses.All)
        {
            object? o = null;
            try
            {
                var type = Type.GetTypeFromCLSID(guid, false);
                if (type is null) continue; // class not registered on this Windows
                // This is a throwaway probe to test the interface. It is released in finally, and
                // AxHost creates its own instance later.
                o = Activator.CreateInstance(type);
                if (o is IMsRdpClient10) return new RdpAxHost(guid, name);
            }
            catch (Exception e) when (e is COMException or InvalidCastException or System.Reflection.TargetInvocationException)
            {
                // This class is absent/denied on the machine, or the object did not come
                // online completely: go on to the next candidate.
            }
            finally
            {
                // ReleaseComObject throws for objects that are not COM objects, hence the check.
                if (o is not null && Marshal.IsComObject(o))
                    Marshal.ReleaseComObject(o);
            }
        }
        return null;
    }

    /// <summary>
    /// These are valid only once the control exists. Before that GetOcx returns null, and so do
    /// these casts.
    /// </summary>
    public IMsRdpClient10 Client => (IMsRdpClient10)GetOcx()!;
    public IMsRdpClientNonScriptable5 NonScriptable => (IMsRdpClientNonScriptable5)GetOcx()!;
    public IMsRdpExtendedSettings Extended => (IMsRdpExtendedSettings)GetOcx()!;

    protected override void CreateSink()
    {
        try
        {
            // If this fails, the control still runs but raises no events to Sink.
            _cookie = new ConnectionPointCookie(GetOcx()!, Sink, typeof(IMsTscAxEvents));
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException)
        {
            // Without a sink, fatal errors and the end of the session could no longer be
            // detected.
            _cookie = null;
        }
    }

    protected override void DetachSink()
    {
        _cookie?.Disconnect();
        _cookie = null;
    }
}
