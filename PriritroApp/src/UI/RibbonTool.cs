using System;

namespace Priritro.App.UI;

/// <summary>One ribbon command as the catalog describes it. <see cref="Group"/> is the bar's
/// subgroup name. Tools with no Run are stubs.</summary>
public sealed record RibbonTool(string Id, string MenuTitle, string BarTitle, string Symbol, string Tint,
    Action? Run, string? Group = null, bool Highlighted = false,
    double IconWidth = 20, double IconHeight = 20);
