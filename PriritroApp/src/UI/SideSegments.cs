/*
 * A bordered strip of two radio-button segments, one per SideMode, that reports clicks through
 * ModeRequested instead of changing Mode itself. The owner answers by setting Mode, and Apply then
 * re-checks the segments; the _applying flag keeps that sync from raising the event again.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Deux modes exclusifs (Sessions ou Fichiers), un seul à la fois.
/// </summary>
public sealed class SideSegments : Border
{
    private readonly Dictionary<SideMode, RadioButton> _segments = new();
    private SideMode _mode;
    /// <summary>
    /// True only while Apply writes IsChecked, so checks made in code are not echoed back as
    /// requests.
    /// </summary>
    private bool _applying;

    public SideSegments()
    {
        Height = 24;
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "Side.SegmentTrack");
        SetResourceReference(BorderBrushProperty, "Side.FieldBorder");

        var grid = new Grid { Margin = new Thickness(1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        Add(grid, 0, SideMode.Sessions, L.T("Sessions"));
        Add(grid, 1, SideMode.Sftp, L.T("Fichiers"));

        Child = grid;
        AutomationProperties.SetName(this, L.T("Panneau"));
        Apply();
    }

    public event Action<SideMode>? ModeRequested;

    public SideMode Mode
    {
        get => _mode;
        // Setting Mode never raises ModeRequested; it only re-syncs which segment is checked.
        set { _mode = value; Apply(); }
    }

    private void Add(Grid grid, int column, SideMode mode, string label)
    {
        var segment = new RadioButton
        {
            Content = label,
            GroupName = "SideSegments",
            Style = (Style)FindResource("Side.Segment"),
            Name = mode + "Segment",
        };
        AutomationProperties.SetName(segment, label);
        // Only checks made outside Apply, such as clicks, report the mode, and _mode stays
        // unchanged until the owner sets Mode.
        segment.Checked += (_, _) => { if (!_applying) ModeRequested?.Invoke(mode); };
        Grid.SetColumn(segment, column);
        grid.Children.Add(segment);
        _segments[mode] = segment;
    }

    private void Apply()
    {
        _applying = true;
        foreach (var (mode, segment) in _segments)
        {
            // Exactly one segment ends checked when _mode is a key; the shared GroupName also
            // unchecks the other.
            segment.IsChecked = mode == _mode;
        }
        _applying = false;
    }
}
