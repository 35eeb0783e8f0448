using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Priritro.App.UI.Sheets;

/// <summary>
/// Pièces communes des feuilles (S.7.2) : boutons, textes, symboles, séparateurs,
/// menus et le pas −/+. Les couleurs suivent le thème par ressource dynamique.
/// </summary>
public static class SheetParts
{
    /// <summary>Texte principal d'une feuille.</summary>
    public static Brush Label => AppTheme.Brush("Mac.SheetLabel");

    /// <summary>Texte secondaire (aides, légendes).</summary>
    public static Brush Secondary => AppTheme.Brush("Mac.SheetSecondary");

    /// <summary>Texte tertiaire (indications dans les champs vides).</summary>
    public static Brush Tertiary => AppTheme.Brush("Mac.SheetTertiary");

    /// <summary>
    /// Un bouton de feuille. Les appelants nomment le bouton par <paramref name="key"/>,
    /// <paramref name="name"/> ou <paramref name="automationId"/>, et en font le bouton par défaut
    /// par <paramref name="isDefault"/>, <paramref name="primary"/>, <paramref name="prominent"/>,
    /// <paramref name="accent"/> ou <paramref name="preferred"/> : ce sont les mêmes réglages.
    /// <paramref name="style"/> vaut « AlertPrimary » ou « AlertSecondary » pour les boutons d'alerte.
    /// </summary>
    public static Button Button(string label, string? symbol = null, string? key = null, bool isDefault = false,
        Action? onClick = null, string? style = null, string? name = null, string? automationId = null,
        bool primary = false, bool prominent = false, bool accent = false, bool preferred = false)
    {
        bool main = isDefault || primary || prominent || accent || preferred || style == "AlertPrimary";
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        object content = text;
        if (symbol is not null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var glyph = Symbol(symbol, 12, null);
            glyph.Margin = new Thickness(0, 0, 5, 0);
            glyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Mac.SheetLabel");
            row.Children.Add(glyph);
            row.Children.Add(text);
            content = row;
        }
        var button = new Button { Content = content, IsDefault = main, MinWidth = 70, Padding = new Thickness(12, 3, 12, 3) };
        button.SetResourceReference(FrameworkElement.StyleProperty,
            style is not null ? (main ? "Alert.DefaultButton" : "Alert.Button") : "Sheet.Button");
        if ((key ?? name ?? automationId ?? style) is { } id)
        {
            button.Name = id;
            AutomationProperties.SetAutomationId(button, id);
        }
        AutomationProperties.SetName(button, label);
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Un bouton réduit à son symbole, avec une bulle d'aide qui le nomme.</summary>
    public static Button IconButton(string symbol, string tip, double size, Brush? brush, string? name = null)
    {
        var glyph = Symbol(symbol, size, brush);
        if (brush is null) glyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Mac.SheetLabel");
        var button = new Button { Content = glyph, ToolTip = tip, Cursor = Cursors.Hand, Focusable = true };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.IconButton");
        if (name is not null)
        {
            button.Name = name;
            AutomationProperties.SetAutomationId(button, name);
        }
        AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>Un symbole vectoriel carré de <paramref name="size"/> points.</summary>
    public static SfSymbol Symbol(string symbol, double size, Brush? brush)
    {
        var glyph = new SfSymbol { Symbol = symbol, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        if (brush is not null) glyph.Fill = brush;
        return glyph;
    }

    /// <summary>Un texte de feuille ; sans taille, la taille du corps ; sans pinceau, le texte principal.</summary>
    public static TextBlock Text(string text, double? size = null, Brush? brush = null, FontWeight? weight = null)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size ?? Typo.Body,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
        };
        if (brush is null) block.SetResourceReference(TextBlock.ForegroundProperty, "Mac.SheetLabel");
        else block.Foreground = brush;
        return block;
    }

    /// <summary>Un filet horizontal d'un pixel.</summary>
    public static Border Divider()
    {
        var line = new Border { Height = 1, SnapsToDevicePixels = true };
        line.SetResourceReference(Border.BackgroundProperty, "Mac.SheetGroupLine");
        return line;
    }

    /// <summary>
    /// Un menu contextuel : chaque entrée a son libellé, son action et son état. Le libellé « - »
    /// pose un séparateur ; une action nulle donne une entrée grisée.
    /// </summary>
    public static ContextMenu Menu(IEnumerable<(string Label, Action? Action, bool Enabled)> items)
    {
        var menu = new ContextMenu();
        menu.SetResourceReference(FrameworkElement.StyleProperty, "Mac.Menu");
        foreach (var (label, action, enabled) in items)
        {
            if (label == "-")
            {
                menu.Items.Add(new Separator());
                continue;
            }
            var item = new MenuItem { Header = label, IsEnabled = enabled && action is not null };
            if (action is not null) item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <inheritdoc cref="Menu(IEnumerable{ValueTuple{string, Action, bool}})"/>
    public static ContextMenu Menu(params (string Label, Action? Action, bool Enabled)[] items)
        => Menu((IEnumerable<(string, Action?, bool)>)items);

    /// <summary>
    /// Le pas − / + : deux boutons rapprochés qui appellent <paramref name="step"/> avec −1 ou +1.
    /// </summary>
    public static (StackPanel Panel, Button Minus, Button Plus) Spin(Action<int> step, string minusName,
        string plusName, string automationName)
    {
        var minus = SpinButton("−", minusName);
        var plus = SpinButton("+", plusName);
        minus.Click += (_, _) => step(-1);
        plus.Click += (_, _) => step(1);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(panel, automationName);
        panel.Children.Add(minus);
        panel.Children.Add(plus);
        return (panel, minus, plus);
    }

    private static Button SpinButton(string glyph, string name)
    {
        var button = new Button { Content = glyph, Name = name, Width = 26, Height = 22, Margin = new Thickness(1, 0, 1, 0) };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.Button");
        AutomationProperties.SetAutomationId(button, name);
        return button;
    }
}

/// <summary>Saisie filtrée des champs de feuille.</summary>
public static class SheetInput
{
    /// <summary>Le champ n'accepte que des chiffres, tapés ou collés.</summary>
    public static void DigitsOnly(TextBox box)
    {
        box.PreviewTextInput += (_, e) => e.Handled = !IsDigits(e.Text);
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text || !IsDigits(text))
                e.CancelCommand();
        });
    }

    private static bool IsDigits(string text) => text.Length > 0 && text.All(char.IsAsciiDigit);
}
