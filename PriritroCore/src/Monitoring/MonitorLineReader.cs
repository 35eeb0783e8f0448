using System.Text;

namespace Priritro.Core.Monitoring;

/// <summary>
/// Reconstructs the lines read from the remote stdout. Kept apart from the SSH session to test it.
/// </summary>
public sealed class MonitorLineReader
{
    readonly List<byte> _buffer = new();

    /// <summary>Safety: a pending line longer than this is dropped, so nothing accumulates forever if
    /// the line breaks never came.</summary>
    public const int MaxBuffer = 1024 * 1024;

    /// <summary>
    /// Bytes after the last newline stay buffered for the next call. The result is empty when no
    /// newline arrived.
    /// </summary>
    public IEnumerable<string> Append(ReadOnlySpan<byte> data)
    {
        var lines = new List<string>();

        foreach (var b in data)
        {
            if (b == (byte)'\n')
            {
                // Bytes wait until the newline, so a UTF-8 character split across two reads
                // decodes whole. A CR before the LF stays in the line.
                lines.Add(Encoding.UTF8.GetString(_buffer.ToArray()));
                _buffer.Clear();
            }
            else
            {
                _buffer.Add(b);

                if (_buffer.Count > MaxBuffer)
                {
                    _buffer.Clear();
                }
            }
        }

        return lines;
    }
}
