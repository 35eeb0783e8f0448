using System.IO.Ports;
using System.Runtime.InteropServices;
using Priritro.Core.Sessions;

namespace Priritro.Core.Serial;

// A serial port with a human-readable `description` — the adapter's own device name reported
// by the port driver (Windows' SPDRP_FRIENDLYNAME). In terminal output a bare name is ambiguous:
// several USB-UART bridges are several opaque `COMn` lines — the description tells them apart.
// Empty when the platform reports none.
public sealed record SerialPortInfo(string Name, string Description)
{
    // "Name - Description" for UI pickers and list labels; just the name when there's no
    // description, so no stray separator shows.
    public string Label => Description.Length > 0 ? Name + " - " + Description : Name;
}

// Serial port enumeration, friendly names included. The port names come from
// System.IO.Ports.SerialPort.GetPortNames; on Windows the present devices of the Ports and Modem
// classes are enumerated over SetupAPI to attach each port's friendly name. Where that API isn't
// available the ports are listed without descriptions.
public static class SerialPorts
{
    // The longest description we keep — beyond this the output line turns into the adapter's whole
    // product string and pushes the interesting part off screen.
    public const int MaxDescription = 60;

    // SetupDiGetClassDevs' flag: only devices that are present right now. Without it an adapter
    // that was plugged in once and unplugged since keeps its nonpresent devnode around.
    private const uint DIGCF_PRESENT = 0x00000002;

    // SetupDiGetDeviceRegistryProperty's property: the driver's FriendlyName — what Device Manager
    // shows for the node.
    private const uint SPDRP_FRIENDLYNAME = 0x0000000C;

    // Device-key scope/profile: the machine-level (not per-hardware-profile) Device Parameters key.
    private const uint DICS_FLAG_GLOBAL = 0x00000001;
    /// <summary>
    /// DIREG_DEV opens the device's hardware key, where PortName lives, rather than the driver key.
    /// </summary>
    private const uint DIREG_DEV = 0x00000001;

    /// <summary>
    /// These are the system-defined setup class GUIDs for Ports (COM &amp; LPT) and Modem.
    /// </summary>
    private static readonly Guid PortsClass = new("4d36e978-e325-11ce-bfc1-08002be10318");
    private static readonly Guid ModemClass = new("4d36e96d-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// KEY_READ, because the key is only ever read.
    /// </summary>
    private const int KEY_READ = 0x20019;

    /// <summary>
    /// Must mirror the native SP_DEVINFO_DATA. The pointer-sized Reserved field makes its size
    /// differ between 32- and 64-bit processes, hence cbSize is taken from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator,
        IntPtr parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA data,
        uint property, out uint regType, byte[] buffer, uint size, out uint required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiOpenDevRegKey(IntPtr set, ref SP_DEVINFO_DATA data,
        uint scope, uint profile, uint keyType, int access);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    // Every serial port .NET reports, with friendly names attached where the platform provides them,
    // sorted by port number. Empty when the port names can't be read.
    public static IReadOnlyList<SerialPortInfo> Available()
    {
        string[] names;
        try
        {
            names = SerialPort.GetPortNames();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A failure to list ports leaves the picker empty instead of throwing into the UI.
            return [];
        }

        return From(names, FriendlyNames());
    }

    // Whether a port with this name is currently present — used to double-check the chosen port
    // before a shell starts (an adapter may have been unplugged since the picker was filled).
    public static bool IsAvailable(string name) =>
        SessionSafety.IsSafeSerialPort(name)
        && Available().Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // Joins enumerated names with friendly names: normalized, safety-filtered, deduplicated and
    // sorted by port number.
    public static IReadOnlyList<SerialPortInfo> From(IEnumerable<string> names,
        IReadOnlyDictionary<string, string> descriptions)
    {
        var list = new List<SerialPortInfo>();
        // Trim and upper-case before Distinct so "com3" and "COM3 " collapse. Ordering parses from
        // the fourth character with NumberStyles.None, so it relies on IsSafeSerialPort admitting
        // only names whose remainder is plain digits that fit an int; otherwise int.Parse throws.
        // Numeric order puts COM10 after COM9. Lookups use the upper-cased name, as Collect stores
        // it.
        list.AddRange(names
            .Select(n => n.Trim().ToUpperInvariant())
            .Where(SessionSafety.IsSafeSerialPort)
            .Distinct()
            .OrderBy(n => int.Parse(n.AsSpan(3), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture))
            .Select(n => new SerialPortInfo(n,
                CleanDescription(descriptions.GetValueOrDefault(n) ?? "", n))));
        return list.AsReadOnly();
    }

    // The raw FriendlyName is "Device name (CN)" — "Standard Serial over Bluetooth link (COM2)",
    // "USB to Serial Converter (COM4)" — which would print the port twice on a terminal line.
    // Strips that suffix and unprintable characters, collapses whitespace and shortens overlong
    // names; returns an empty string when nothing but the port name is left.
    public static string CleanDescription(string friendly, string port)
    {
        // Line/paragraph separators, controls, format characters, surrogates, private use and
        // unassigned code points become spaces.
        var sb = new System.Text.StringBuilder();
        foreach (var ch in friendly)
        {
            var cat = char.GetUnicodeCategory(ch);
            // Iterating per char means each half of a surrogate pair is replaced, so characters
            // outside the BMP become spaces as well.
            if ((cat >= System.Globalization.UnicodeCategory.LineSeparator
                && cat <= System.Globalization.UnicodeCategory.PrivateUse)
                || cat == System.Globalization.UnicodeCategory.OtherNotAssigned)
            {
                // A space rather than removal keeps words apart: "A\r\nB" becomes "A B".
                sb.Append(' ');
                continue;
            }

            sb.Append(ch);
        }

        var description = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var suffix = $"({port})";
        // Only one trailing "(COMn)" is stripped, case-insensitively, after whitespace is
        // collapsed.
        if (description.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            description = description[..^suffix.Length].TrimEnd();
        }

        // A friendly name that is just the port, such as "COM4", adds nothing.
        if (description.Equals(port, StringComparison.OrdinalIgnoreCase))
        {
            description = "";
        }

        // 59 characters plus the ellipsis keep the result within MaxDescription, so a 75-character
        // name ends up at most 60.
        return description.Length <= MaxDescription ? description : description[..(MaxDescription - 1)].TrimEnd() + "…";
    }

    // PortName → FriendlyName for every present node of both the Ports class (physical ports) and the
    // Modem class (some virtual ports register as modems).
    private static Dictionary<string, string> FriendlyNames()
    {
        // Case-insensitive so "com3" and "COM3" share one entry.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Modem is collected second and assigns through the indexer, so its name wins where
            // both classes report the same port.
            foreach (var guid in new[] { PortsClass, ModemClass })
            {
                Collect(guid, result);
            }
        }
        catch (Exception ex) when (ex is ExternalException or IOException or UnauthorizedAccessException
            or System.Security.SecurityException or EntryPointNotFoundException or DllNotFoundException)
        {
            // Descriptions are cosmetic — the picker lists names without them.
        }

        return result;
    }

    private static void Collect(Guid classGuid, Dictionary<string, string> result)
    {
        // A static readonly field can't be passed by ref, hence the local copy.
        var guid = classGuid;
        var devs = SetupDiGetClassDevsW(ref guid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
        // Failure comes back as INVALID_HANDLE_VALUE (-1), and zero is rejected as well.
        if (devs == IntPtr.Zero || devs == new IntPtr(-1))
        {
            return;
        }

        try
        {
            // cbSize has to be set before the first enumeration call. The same struct is then
            // refilled on each iteration.
            var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // Stops when enumeration reports no more items, or after 256 devices.
            for (uint i = 0; i < 256 && SetupDiEnumDeviceInfo(devs, i, ref data); i++)
            {
                var port = PortName(devs, ref data);
                if (port is null || !SessionSafety.IsSafeSerialPort(port))
                {
                    continue;
                }

                // 512 bytes hold 256 UTF-16 units including the terminator. A longer name makes
                // the call fail and the device is skipped.
                var buf = new byte[512];
                if (!SetupDiGetDeviceRegistryPropertyW(devs, ref data, SPDRP_FRIENDLYNAME,
                        out _, buf, (uint)buf.Length, out var required) || required < 2)
                {
                    continue;
                }

                // Decodes only the bytes written, then drops the terminating nulls.
                result[port.ToUpperInvariant()] = System.Text.Encoding.Unicode
                    .GetString(buf, 0, (int)Math.Min(required, buf.Length)).TrimEnd('\0');
            }
        }
        finally
        {
            // Frees the device list even when a lookup throws.
            SetupDiDestroyDeviceInfoList(devs);
        }
    }

    // The device's registered port name — the driver publishes PortName in the machine device
    // parameters key.
    private static string? PortName(IntPtr set, ref SP_DEVINFO_DATA data)
    {
        // Read-only open of the machine-wide key. The profile argument is ignored with the global
        // scope.
        var key = SetupDiOpenDevRegKey(set, ref data, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_READ);
        if (key == IntPtr.Zero || key == new IntPtr(-1))
        {
            return null;
        }

        // The safe handle owns the raw key, so the key is closed on dispose even if reading fails.
        using var handle = new Microsoft.Win32.SafeHandles.SafeRegistryHandle(key, ownsHandle: true);
        using var reg = Microsoft.Win32.RegistryKey.FromHandle(handle);
        // A missing or non-string PortName gives null, and the device is skipped.
        return reg.GetValue("PortName") as string;
    }
}
