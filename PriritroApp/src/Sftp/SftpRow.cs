using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Sftp;
using Microsoft.Win32;

namespace Priritro.App.Sftp;

/// <summary>
/// Adapts <see cref="MenuItem"/> for <see cref="MenuItem.ToolTip"/> assignment while the item is disabled.
/// </summary>
internal static class MenuItemExtensions
{
    public static MenuItem ShowingTipWhenDisabled(this MenuItem item)
    {
        // WPF suppresses the tooltip entirely on
        // disabled controls by default. Opt in so the tooltip
        // actually renders in that state.
        ToolTipService.SetShowOnDisabled(item, true);
        // Returns the same item so calls can chain.
        return item;
    }
}

public sealed class SftpRow
{
    public SftpRow(SftpEntry entry) { Entry = entry; }
    public SftpEntry Entry { get; }

    /// <summary>The entry, or the sentinel "parent" for the synthetic ".." row.</summary>
    public object Tag => (object?)Entry ?? "parent";

    /// <summary>
    /// A row without an entry gets no tooltip.
    /// </summary>
    public string? ToolTipText => Entry is { } entry
        ? $"{entry.Attributes.PermissionString}  {entry.Attributes.Modified?.LocalDateTime:g}"
        : null;
}

public sealed class SftpRowHost : Decorator
{
    /// <summary>
    /// Rebuilt on every data context change; a context other than an SftpRow leaves the host empty.
    /// </summary>
    public SftpRowHost() => DataContextChanged += (_, _) => Child = DataContext is SftpRow r ? SftpPanel.RowFor(r) : null;
}
