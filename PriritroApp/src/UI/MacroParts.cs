using System.Windows.Controls;
using System.Windows.Input;
using Priritro.App.UI.Sheets;
namespace Priritro.App.UI;
/// <summary>
/// The pause editor's stepper: the shared up/down spinning pair, which also steps
/// by one with the plain arrow keys while it has the keyboard.
/// </summary>
static class MacroParts
{
    public static StackPanel Stepper(Action<int> step, string automationName, string name)
    {
        var (spin, _, _) = SheetParts.Spin(step, name + "Down", name + "Up", automationName);
        spin.PreviewKeyDown += (_, e) =>
        {
            // Only unmodified arrows step, so modified arrows keep their usual meaning.
            if (e.Key is Key.Up or Key.Down && Keyboard.Modifiers == ModifierKeys.None)
            {
                step(e.Key == Key.Up ? 1 : -1);
                // Handled here in the preview, so the arrow doesn't also reach the focused child.
                e.Handled = true;
            }
        };
        return spin;
    }
}
