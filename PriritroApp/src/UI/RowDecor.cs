namespace Priritro.App.UI;

/// <summary>What one sidebar row wears besides its name: a symbol, the lock, trailing marks, an alert and a tooltip. None by default.</summary>
public sealed record RowDecor(string? Symbol = null, string? TintKey = null, bool Lock = false, string? Trailing = null, bool Alert = false, string? ToolTip = null);
