/*
 * Button subclass whose dependency properties hold a ribbon button's label, symbol name, optional
 * tint, icon size and stretch, and highlighted state. RibbonBar sets Label, Highlighted and Tint
 * on its buttons. Each Label change also becomes the automation name, so assistive technologies
 * read the visible text. IconStretch is pushed to the template's Icon part only when the template
 * is applied.
 */
using System.Windows.Media;

namespace Priritro.App.UI;

public sealed class RibbonButton : System.Windows.Controls.Button
{
    /// <summary>
    /// Defaults to an empty string. The change callback copies every new value, null included, into
    /// AutomationProperties.Name on the same button.
    /// </summary>
    public static readonly System.Windows.DependencyProperty LabelProperty =
        System.Windows.DependencyProperty.Register(nameof(Label), typeof(string), typeof(RibbonButton),
            new System.Windows.PropertyMetadata("", (d, e) =>
                System.Windows.Automation.AutomationProperties.SetName(d, (string)e.NewValue)));

    // Nom du symbole.
    public static readonly System.Windows.DependencyProperty SymbolProperty =
        System.Windows.DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(RibbonButton),
            new System.Windows.PropertyMetadata(""));

    // Teinte du symbole. Nullable : sans teinte, la valeur est null.
    public static readonly System.Windows.DependencyProperty TintProperty =
        System.Windows.DependencyProperty.Register(nameof(Tint), typeof(System.Windows.Media.Color?), typeof(RibbonButton),
            new System.Windows.PropertyMetadata(null));

    /// <summary>
    /// Defaults to 20.0, the same as IconHeight.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IconWidthProperty =
        System.Windows.DependencyProperty.Register(nameof(IconWidth), typeof(double), typeof(RibbonButton),
            new System.Windows.PropertyMetadata(20.0));

    public static readonly System.Windows.DependencyProperty IconHeightProperty =
        System.Windows.DependencyProperty.Register(nameof(IconHeight), typeof(double), typeof(RibbonButton),
            new System.Windows.PropertyMetadata(20.0));

    /// <summary>
    /// Defaults to Uniform, which keeps the symbol's aspect ratio.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IconStretchProperty =
        System.Windows.DependencyProperty.Register(nameof(IconStretch), typeof(System.Windows.Media.Stretch), typeof(RibbonButton),
            new System.Windows.PropertyMetadata(System.Windows.Media.Stretch.Uniform));

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Symbol { get => (string)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public System.Windows.Media.Color? Tint { get => (System.Windows.Media.Color?)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public double IconWidth { get => (double)GetValue(IconWidthProperty); set => SetValue(IconWidthProperty, value); }
    public double IconHeight { get => (double)GetValue(IconHeightProperty); set => SetValue(IconHeightProperty, value); }
    /// <summary>Mode d'étirement du symbole.</summary>
    public System.Windows.Media.Stretch IconStretch { get => (System.Windows.Media.Stretch)GetValue(IconStretchProperty); set => SetValue(IconStretchProperty, value); }

    /// <summary>
    /// Defaults to false. RibbonBar uses it for the active states of Tools, Split, Macros,
    /// MultiExec and Monitoring.
    /// </summary>
    public static readonly System.Windows.DependencyProperty HighlightedProperty =
        System.Windows.DependencyProperty.Register(nameof(Highlighted), typeof(bool), typeof(RibbonButton),
            new System.Windows.PropertyMetadata(false));

    /// <summary>
    /// État actif du bouton.
    /// </summary>
    public bool Highlighted { get => (bool)GetValue(HighlightedProperty); set => SetValue(HighlightedProperty, value); }

    /// <summary>
    /// IconStretch has no change callback, so a later change reaches the icon only the next time a
    /// template is applied.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Does nothing if the template has no part named Icon, or if that part is not an SfSymbol.
        if (GetTemplateChild("Icon") is SfSymbol icon) icon.Stretch = IconStretch;
    }
}
