using System.Windows;
using Priritro.Core;

namespace Priritro.App.UI;

/// <summary>
/// In the trial edition (<see cref="AppIdentity.IsEssai"/>), every window's title says so once the
/// window is loaded. Other editions leave titles alone.
/// </summary>
public static class EssaiTitle
{
    public static void Start()
    {
        if (!AppIdentity.IsEssai) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            var window = (Window)sender;
            string suffix = " - " + Core.Localization.L.T("essai");
            if (!window.Title.EndsWith(suffix, StringComparison.Ordinal)) window.Title += suffix;
        }));
    }
}
