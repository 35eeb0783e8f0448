namespace Priritro.Core.Monitoring;

/// <summary>
/// Unsigned arithmetic that stops at the largest value instead of wrapping around.
/// </summary>
public static class Saturating
{
    /// <summary>A sum that overflowed stops at the largest representable value.</summary>
    public static ulong Add(ulong a, ulong b) => a <= ulong.MaxValue - b ? a + b : ulong.MaxValue;

    /// <summary>A product that overflowed stops at the largest representable value.</summary>
    public static ulong Multiply(ulong a, ulong b) => a == 0 || b <= ulong.MaxValue / a ? a * b : ulong.MaxValue;
}
