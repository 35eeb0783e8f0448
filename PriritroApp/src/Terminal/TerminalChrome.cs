using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Terminal.Wpf;

namespace Priritro.App.Terminal;

/// <summary>
/// La barre de défilement du terminal : une bordure de 1px à gauche, un rail et un pouce
/// pris dans les ressources de la session.
/// </summary>
/// <remarks>
/// La barre fait partie du modèle interne de <c>TerminalControl</c> : elle est retrouvée dans
/// l'arbre visuel avec <c>VisualTreeHelper</c>.
/// </remarks>
public static class TerminalChrome
{
    public const double ScrollBarWidth = 12;

    /// <summary>
    /// This value in Tag marks a bar that has already been styled.
    /// </summary>
    private const string Marker = "priritro";

    /// <summary>
    /// Pose la barre dès qu'elle existe : <c>LayoutUpdated</c> réessaie après chaque mise en
    /// page, puis se désabonne.
    /// </summary>
    public static void Attach(TerminalControl terminal)
    {
        // The handler is declared first so the lambda can unsubscribe itself.
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            // Apply returns false until the ScrollBar exists in the visual tree, so every layout
            // pass retries until then.
            if (Apply(terminal))
                terminal.LayoutUpdated -= handler;
        };
        terminal.LayoutUpdated += handler!;
    }

    public static bool Apply(TerminalControl terminal)
    {
        var bar = Find<ScrollBar>(terminal);
        if (bar is null)
            return false;

        // Une seule fois par barre.
        if (bar.Tag as string == Marker)
            return true;

        // This overwrites any Tag the bar already carried.
        bar.Tag = Marker;

        // Les deux : Width pour la mise en page, MinWidth pour que la barre ne rétrécisse pas.
        bar.Width = ScrollBarWidth;
        bar.MinWidth = ScrollBarWidth;

        // The template is parsed anew for each bar. Its DynamicResource brushes follow the
        // session's resources when they change.
        bar.Template = Template();
        return true;
    }

    private static ControlTemplate Template() => (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
        "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ScrollBar\">\r\n" +
        "  <Border Background=\"{DynamicResource Session.ScrollTrack}\" BorderBrush=\"{DynamicResource Session.ScrollEdge}\" BorderThickness=\"1,0,0,0\" SnapsToDevicePixels=\"True\">\r\n" +
        "    <Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\">\r\n" +
        "      <Track.Thumb>\r\n" +
        "        <Thumb>\r\n" +
        "          <Thumb.Template>\r\n" +
        "            <ControlTemplate TargetType=\"Thumb\">\r\n" +
        "              <Border Background=\"{DynamicResource Session.ScrollThumb}\" CornerRadius=\"3.5\" Width=\"7\" Margin=\"0,2\" HorizontalAlignment=\"Center\" />\r\n" +
        "            </ControlTemplate>\r\n" +
        "          </Thumb.Template>\r\n" +
        "        </Thumb>\r\n" +
        "      </Track.Thumb>\r\n" +
        "    </Track>\r\n" +
        "  </Border>\r\n" +
        "</ControlTemplate>");

    /// <summary>
    /// This is a depth-first search that returns the first match in child order, or null.
    /// </summary>
    private static T? Find<T>(DependencyObject parent) where T : DependencyObject
    {
        var n = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T hit)
                return hit;

            if (Find<T>(child) is { } deep)
                return deep;
        }

        return null;
    }
}
