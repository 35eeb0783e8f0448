/*
 * Declares a Windows binding that reports the process ID owning a named pipe's server end.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class Native
{
    /// <summary>
    /// On false, Marshal.GetLastWin32Error gives the failure code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
}
