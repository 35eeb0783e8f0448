using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Priritro.App.UI;

/// <summary>
/// What a screen reader reads for an icon button comes from its UIA name,
/// which nobody writes beside the glyph. The tooltip already says what the
/// button is, so it is the name, wherever the button is built.
///
/// High contrast is not a colour theme: when the system asks for it, every role
/// goes to the matching system colour.
/// </summary>
internal static class Accessibility
{
    private static ResourceDictionary? _highContrast;

    /// <summary>
    /// Registers the class handlers that give every button its accessible name
    /// from its tooltip, when it loads and when its tooltip opens.
    /// </summary>
    public static void Start()
    {
        EventManager.RegisterClassHandler(
            typeof(ButtonBase), FrameworkElement.LoadedEvent, (RoutedEventHandler) OnButtonLoaded);
        EventManager.RegisterClassHandler(
            typeof(ButtonBase), FrameworkElement.ToolTipOpeningEvent,
            (ToolTipEventHandler) ((s, _) => NameFromToolTip((ButtonBase) s)));
    }

    private static void OnButtonLoaded(object sender, RoutedEventArgs e)
    {
        // The name the tooltip supports is one given in the style, which runs
        // after construction, or not at all if the button waits for a host.
        NameFromToolTip((ButtonBase) sender);
    }

    internal static void NameFromToolTip(ButtonBase button)
    {
        // A button with plain string content that is not only icon glyphs already has that text as
        // its automation name.
        if (button.Content is string content && !IsIconGlyph(content))
        {
            return;
        }
        // Once this method sets the name it is a local value, so later calls, including tooltip
        // openings, leave it even if the tooltip text has changed.
        if (button.ReadLocalValue(AutomationProperties.NameProperty) != DependencyProperty.UnsetValue)
        {
            return;
        }

        var tip = TextOf(button.ToolTip);
        if (!string.IsNullOrEmpty(tip))
        {
            button.SetValue(AutomationProperties.NameProperty, tip);
            return;
        }

        // Fallback for text content without a tooltip, skipped when it is only icon glyphs.
        if (button.Content is TextBlock { Text.Length: > 0 } text && !IsIconGlyph(text.Text))
        {
            button.SetValue(AutomationProperties.NameProperty, text.Text);
        }
    }

    /// <summary>
    /// Unwraps a ToolTip or other content control down to a string or TextBlock; any other content,
    /// such as an image or panel, gives no text.
    /// </summary>
    private static string? TextOf(object? tip) => tip switch
    {
        string text => text,
        ToolTip { Content: { } content } => TextOf(content),
        TextBlock text => text.Text,
        ContentControl { Content: { } content } => TextOf(content),
        _ => null,
    };

    /// <summary>
    /// True when the text is only private-use icon glyphs and white space,
    /// which would read as nothing useful.
    /// </summary>
    private static bool IsIconGlyph(string text) =>
        text.All(c => c is >= '\uE000' and <= '\uF8FF' || char.IsWhiteSpace(c));

    /// <summary>
    /// Forces every role to its system colour, so the high contrast path can be
    /// tried without the system setting.
    /// </summary>
    private static bool Simulated => false;

    public static bool HighContrast => SystemParameters.HighContrast || Simulated;

    public static void ApplyHighContrast(Application app, ResourceDictionary colors)
    {
        var merged = app.Resources.MergedDictionaries;
        // Removing the previous overrides first means repeated calls never stack dictionaries, and
        // turning high contrast off restores the normal colours.
        if (_highContrast is not null)
        {
            merged.Remove(_highContrast);
        }
        _highContrast = null;
        if (!HighContrast)
        {
            return;
        }
        _highContrast = BuildHighContrast(colors);
        // Added last, so every key it names overrides the same key in the
        // dictionaries merged before it.
        merged.Add(_highContrast);
    }

    internal static ResourceDictionary BuildHighContrast(ResourceDictionary colors)
    {
        var overrides = new ResourceDictionary();
        // Only string keys with a brush or Color value can be overridden; everything else is left
        // to the normal dictionaries.
        foreach (var key in colors.Keys.OfType<string>())
        {
            var color = colors[key] switch
            {
                SolidColorBrush brush => brush.Color,
                Color plain => plain,
                _ => default(Color?),
            };
            var role = Role(key);
            if (color is null || role is null)
            {
                continue;
            }
            // The override keeps the original's kind, a brush for a brush and a Color for a Color,
            // so anything looking the key up gets the type it expects.
            overrides[key] = colors[key] is SolidColorBrush
                ? Frozen(role.Value)
                : role.Value;
        }
        return overrides;
    }

    /// <summary>
    /// The role a colour resource plays, as a system colour. The remainder is
    /// the window's own and keeps its tint.
    /// </summary>
    private static Color? Role(string key)
    {
        // Exclusions come first, then the first matching group wins: "DisabledText" is gray, not
        // window text, and "Sidebar.BorderSelected" matches Border before Selected, so it takes
        // window text rather than highlight.
        if (key.StartsWith("Sys.", StringComparison.Ordinal) ||
            key.StartsWith("Keys.", StringComparison.Ordinal) ||
            Has(key, "Danger", "Warning", "Red", "Green", "CloseHover") ||
            Has(key, "Fill", "Dot", "Star", "Folder") ||
            Has(key, "Ombre", "Shadow", "Dim", "Overlay") ||
            Has(key, "Rdp.Screen"))
        {
            return null;
        }
        if (Has(key, "Disabled", "Grise", "Placeholder", "Tertiary"))
        {
            return SystemColors.GrayTextColor;
        }
        if (Has(key, "TextOnAccent", "PrimaryText", "KnobOn"))
        {
            return SystemColors.HighlightTextColor;
        }
        if (Has(key, "Text", "Label", "Glyph", "Titre", "Secondary", "Secondaire", "Icon", "Chevron", "Lien"))
        {
            return SystemColors.WindowTextColor;
        }
        if (Has(key, "Border", "Bord", "Stroke", "Trait", "Separ", "Divider", "Line", "Edge", "Rim", "Cadre", "Focus"))
        {
            return SystemColors.WindowTextColor;
        }
        if (Has(key, "Selected", "Selection", "Highlight", "Accent", "Primary", "Allume", "Leaf", "SwitchOn", "Default", "Active"))
        {
            return SystemColors.HighlightColor;
        }
        // A key no group claims is treated as a background.
        return SystemColors.WindowColor;
    }

    /// <summary>
    /// Substring match, ignoring case, so "Bord" also matches any key containing "Border", and
    /// "Line" matches anywhere in a key.
    /// </summary>
    private static bool Has(string key, params string[] parts) => parts.Any(p => key.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The system colour a key is taken as, or nothing for a role none claims.
    /// </summary>
    internal static SolidColorBrush? SystemBrush(string key) => Role(key) is { } color ? Frozen(color) : null;

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot change and can be shared between threads.
        brush.Freeze();
        return brush;
    }
}
