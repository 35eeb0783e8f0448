using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;

namespace Priritro.App.UI;

/// <summary>
/// Formulaire groupé des feuilles (S.6.4) : des sections titrées, chacune un cadre arrondi dont
/// les lignes portent une étiquette à gauche et le champ à droite, séparées d'un filet.
/// </summary>
public sealed class GroupedForm : StackPanel
{
    private StackPanel? _section;

    /// <summary>Espace au-dessus de la première section.</summary>
    public double FirstSectionSpacing { get; set; } = 16;

    /// <summary>Espace au-dessus des sections suivantes.</summary>
    public double SectionSpacing { get; set; } = 24;

    /// <summary>Espace entre le titre d'une section et son cadre.</summary>
    public double HeaderSpacing { get; set; } = 8;

    /// <summary>Le filet est aussi tiré au-dessus de la première ligne d'une section.</summary>
    public bool BorderInFirstRow { get; set; }

    /// <summary>Ouvre une section (sans titre si vide) et rend le panneau de ses lignes.</summary>
    public StackPanel Section(string title)
    {
        bool first = _section is null || Children.Count == 0;
        double top = first ? FirstSectionSpacing : SectionSpacing;
        if (title.Length > 0)
        {
            var header = SheetParts.Text(title, Typo.Body, null, FontWeights.Bold);
            header.Margin = new Thickness(10, top, 0, HeaderSpacing);
            Children.Add(header);
            top = 0;
        }
        var rows = new StackPanel();
        var frame = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, top, 0, 0),
            Child = rows,
        };
        frame.SetResourceReference(Border.BackgroundProperty, "Mac.SheetGroup");
        frame.SetResourceReference(Border.BorderBrushProperty, "Mac.SheetGroupBorder");
        Children.Add(frame);
        _section = rows;
        return rows;
    }

    /// <summary>
    /// Ajoute une ligne à la section en cours (une section sans titre est ouverte au besoin) :
    /// l'étiquette en colonne 0, la valeur en colonne 1 ; sans étiquette, la valeur prend la ligne.
    /// </summary>
    public Grid Row(string label, UIElement? value, double height)
    {
        var section = _section ?? Section("");
        if (section.Children.Count > 0 || BorderInFirstRow)
        {
            var line = SheetParts.Divider();
            line.Margin = new Thickness(10, 0, 10, 0);
            section.Children.Add(line);
        }
        var row = new Grid { MinHeight = height, Margin = new Thickness(10, 0, 10, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (label.Length > 0)
        {
            var text = SheetParts.Text(label);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new Thickness(0, 0, 16, 0);
            row.Children.Add(text);
        }
        if (value is not null)
        {
            if (value is FrameworkElement element && label.Length > 0)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetName(element, label);
            }
            Grid.SetColumn(value, label.Length > 0 ? 1 : 0);
            if (label.Length == 0) Grid.SetColumnSpan(value, 2);
            row.Children.Add(value);
        }
        section.Children.Add(row);
        return row;
    }

    /// <summary>Un champ texte avec son indication grisée, visible tant qu'il est vide.</summary>
    public static (Grid Grid, TextBox Box) Field(string value, string placeholder, string? name = null)
    {
        // The placeholder field of the team sheets; setting the text afterwards hides its hint.
        var (grid, box) = TeamSheetKit.Field(placeholder, name);
        box.Text = value;
        if (name is not null) AutomationProperties.SetAutomationId(box, name);
        return (grid, box);
    }

    /// <summary>L'indication d'un champ fait par <see cref="Field"/>.</summary>
    public static TextBlock? HintOf(Grid field) => field.Children.OfType<TextBlock>().FirstOrDefault();
}
