using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.Plus;

/// <summary>Stable identity of this machine. Fingerprints a licence (an activation applies to one machine) and keys the activation limit. Stored as a prefixed SHA-256 hash so no raw machine identifier leaves the device.</summary>
public static class DeviceIdentity
{
    /// <summary>
    /// The cache is not locked, so two threads may both compute the hash on first use; both get the
    /// same value, so only the work is repeated.
    /// </summary>
    private static string? _hash;

    /// <summary>Lower-case hex SHA-256 of the stable machine identifier. Cached: the registry is read once.</summary>
    public static string Hash => _hash ??= HashOf(MachineGuid() ?? ("inconnu-" + Environment.UserName));

    /// <summary>Human name shown in the licence dashboard.</summary>
    public static string Label => Environment.MachineName;

    /// <summary>
    /// The fixed prefix keeps this hash distinct from any other SHA-256 of the bare machine
    /// identifier.
    /// </summary>
    internal static string HashOf(string machineId) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes("priritro-device:" + machineId)));

    /// <summary>The Windows install identifier. <c>HKLM</c> needs no elevation to read.</summary>
    private static string? MachineGuid()
    {
        try
        {
            // Reading the 64-bit view makes a 32-bit process read the same key as a 64-bit one.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            // An empty or non-string value counts as absent, so the identity falls back to the
            // user name.
            return key?.GetValue("MachineGuid") as string is { Length: > 0 } guid ? guid : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
