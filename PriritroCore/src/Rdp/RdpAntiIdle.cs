namespace Priritro.Core.Rdp;

/// <summary>What the anti-idle ping does, decided apart from any Windows call.</summary>
public static class RdpAntiIdle
{
    /// <summary>One nudge a minute.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>Someone recent enough to be typing, so leave the mouse alone.</summary>
    public static readonly TimeSpan UserActiveWithin = TimeSpan.FromSeconds(30);

    /// <summary>Ping only when asked, still connected, and not in the middle of someone's typing ; an unknown idle time still pings.</summary>
    public static bool ShouldNudge(bool enabled, bool connected, TimeSpan? sinceUserInput)
        => enabled && connected && (sinceUserInput == null || sinceUserInput.Value >= UserActiveWithin);

    /// <summary>
    /// Two synthetic mouse moves about the cursor : out and back, never a click.
    /// At the right edge the move goes left instead, so it stays on the screen.
    /// </summary>
    public static (int X, int Y)[] Nudge(int x, int y, int width, int height)
    {
        // A zero or negative size is treated as one pixel, so the clamp ranges below are never
        // empty.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        // At the right edge the move goes one pixel left. On a one-pixel-wide screen both points
        // coincide: x=0 with width=1 gives (0,y) twice.
        var away = x + 1 < width ? x + 1 : Math.Max(0, x - 1);
        return new[] { (away, y), (x, y) };
    }
}
