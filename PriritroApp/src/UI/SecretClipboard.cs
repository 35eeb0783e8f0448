using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace Priritro.App.UI;

/// <summary> Where copied secrets are parked for a short while before clearing. </summary>
/// <remarks>
/// <para>
/// Every clipboard write is tagged with three formats a cooperative clipboard manager
/// honours: <c>ExcludeClipboardContentFromMonitorProcessing</c> keeps Win+V history and
/// cross-device sync off it, and the two <c>CanIncludeInClipboardHistory</c> /
/// <c>CanUploadToCloudClipboard</c> DWORD <c>0</c> markers forbid it explicitly
/// </para>
/// <para>
/// Clearing is sequence-guarded. A fixed timer would stomp anything the user copied
/// afterwards, so we remember the <c>GetClipboardSequenceNumber</c> value our write bumped
/// to and only clear the clipboard if that number still stands when the timer fires
/// </para>
/// <para>
/// Honesty about scope: none of this stops a clipboard manager that ignores the markers,
/// another process reading the clipboard, or a screenshot. It reduces exposure; it does
/// not remove it
/// </para>
/// </remarks>
public static class SecretClipboard
{
    /// <summary> How long a copied secret survives before the clipboard is cleared. </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    private static DispatcherTimer? _timer;
    private static uint _ourSequence;

    /// <summary> Copies <paramref name="secret"/> with history and cloud sync refused. </summary>
    public static void Copy(ReadOnlySpan<char> secret, TimeSpan? lifetime = null)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, new string(secret));
        // Only this format's presence matters, so one byte is enough content.
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[1]));
        // GetBytes(0) yields four zero bytes, the DWORD 0 these markers expect.
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));

        // copy: true leaves the data on the clipboard even after this process exits.
        Clipboard.SetDataObject(data, copy: true);
        // Read after the write, because the write itself moves the number; the tick compares
        // against this value.
        _ourSequence = GetClipboardSequenceNumber();
        // Otherwise an earlier copy's timer would still fire and clear this newer secret before
        // its own lifetime ends.
        _timer?.Stop();

        _timer = new DispatcherTimer { Interval = lifetime ?? Lifetime };
        _timer.Tick += (_, _) =>
        {
            // Stopped first so each timer ticks once.
            _timer.Stop();
            ClearIfStillOurs();
        };
        _timer.Start();
    }

    /// <summary>
    /// Empties the clipboard only if it still holds what we put there.
    /// Overwriting later content anyway would delete legitimate copies, so a moved
    /// sequence number means: leave it alone.
    /// </summary>
    public static void ClearIfStillOurs()
    {
        // Zero means nothing of ours is pending, so a repeated call does nothing.
        if (_ourSequence != 0 && GetClipboardSequenceNumber() == _ourSequence)
        {
            try
            {
                Clipboard.Clear();
            }
            catch (COMException)
            {
                // Another process holds the clipboard open; it clears on its own next copy
            }
        }
        // Reset even when the clipboard has moved on, so each copy is checked at most once.
        _ourSequence = 0;
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
