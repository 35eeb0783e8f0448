/*
 * Gives a TextBlock equal-width digits for changing numbers and returns it for chaining.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Priritro.App.UI;

internal static class TextBlockExtensions
{
    public static TextBlock Tabular(this TextBlock text)
    {
        Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
        return text;
    }
}
