/*
 * Builds the shared parts of the vault sheets: the padded root, the title row, placeholder text
 * fields, captions, a hidden error line and the action row. Each helper returns a new element for
 * the caller to add; Field also returns its TextBox so the caller can read it and listen to it.
 * Error and Show work as a pair: the error line stays collapsed until Show fills it in.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Team;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;

namespace Priritro.App.UI.Sheets;

/// <summary>Off-grid parts shared by the vault sheets.</summary>
internal static class TeamSheetKit
{
    public static StackPanel Root()
        => new() { Margin = new Thickness(20) };

    /// <summary>Title followed by an info bubble.</summary>
    public static Grid TitleRow(string title, UIElement? bubble = null)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The third, star-sized column takes the remaining width, so the title and bubble stay
        // side by side on the left.
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var heading = SheetParts.Text(title, Typo.Title2, weight: FontWeights.Bold);
        row.Children.Add(heading);

        // A bubble that is not a FrameworkElement, or null, is left out, since it has no margin to
        // set.
        if (bubble is FrameworkElement info)
        {
            info.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
        }

        return row;
    }

    /// <summary>A rounded field with its own placeholder.</summary>
    public static (Grid Field, TextBox Box) Field(string placeholder, string? name = null, bool mono = false)
    {
        // FindResource throws if the style is missing from the application resources.
        var box = new TextBox { Style = (Style)WpfApplication.Current.FindResource("Sheet.RoundedTextBox"), VerticalContentAlignment = VerticalAlignment.Center };
        if (name is not null) box.Name = name;
        if (mono) box.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
        // The placeholder is overlaid and is not the box's content, so it is also given as the
        // accessible name.
        AutomationProperties.SetName(box, placeholder);

        // Added after the box in the same cell, so it is drawn on top; because it ignores hit
        // tests, clicks still reach the box.
        var hint = new TextBlock
        {
            Text = placeholder,
            Foreground = SheetParts.Tertiary,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        void Sync() => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync();
        // Called once so a box that starts empty shows its hint right away.
        Sync();

        var grid = new Grid { Margin = new Thickness(0) };
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return (grid, box);
    }

    /// <summary>A short secondary caption (word-wrapped).</summary>
    public static TextBlock Caption(string text, double top = 0) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = Typo.Callout,
        Foreground = SheetParts.Secondary,
        Margin = new Thickness(0, top, 0, 0),
    };

    public static TextBlock Error()
    {
        var error = new TextBlock
        {
            FontSize = Typo.Callout,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // A resource reference rather than a fixed brush, so the color follows a theme change
        // while the text is shown.
        error.SetResourceReference(TextBlock.ForegroundProperty, "Sys.RedBrush");
        return error;
    }

    /// <summary>
    /// Only ever makes the line visible; callers hide it again by collapsing it themselves.
    /// </summary>
    public static void Show(TextBlock error, string text)
    {
        error.Text = text;
        error.Visibility = Visibility.Visible;
    }

    /// <summary>Buttons on the right-hand side of the padded action row only.</summary>
    public static Grid Buttons(params Button[] right) => Buttons([], right);

    /// <summary>Buttons grouped on each side of the padded action row.</summary>
    public static Grid Buttons(IEnumerable<Button> left, IEnumerable<Button> right)
    {
        // Three columns, left auto, a star spacer and right auto, push the two groups to opposite
        // edges.
        var row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leftPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var b in left)
        {
            b.Margin = new Thickness(0, 0, 8, 0);
            leftPanel.Children.Add(b);
        }
        var rightPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var b in right)
        {
            // A minimum width keeps short labels from making narrow buttons; each button gets an
            // 8-unit gap on its left.
            b.MinWidth = 70;
            b.Margin = new Thickness(8, 0, 0, 0);
            rightPanel.Children.Add(b);
        }
        Grid.SetColumn(rightPanel, 2);
        row.Children.Add(leftPanel);
        row.Children.Add(rightPanel);
        return row;
    }
}
