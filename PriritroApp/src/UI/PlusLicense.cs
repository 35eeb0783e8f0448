using System.Windows;
using Priritro.Core.Plus;

namespace Priritro.App.UI;

/// <summary>
/// Expose l'état Priritro+ aux vues, qui ne sont pas des VueModèles :
/// elles réagissent via l'événement <see cref="Changed"/>.
/// </summary>
internal static class PlusLicense
{
    /// <summary>
    /// Runs once, on first use of any member; the subscription then lasts for the whole process.
    /// </summary>
    static PlusLicense() => LicenseManager.Shared.Changed += OnManagerChanged;

    public static bool IsPlus => LicenseManager.Shared.IsPlus;

    public static PlusLicenseInfo Current
    {
        get
        {
            var license = LicenseManager.Shared.License;
            return license is null ? null : new PlusLicenseInfo(license.Name, license.Issued, license.Id);
        }
    }

    /// <summary>
    /// Relie l'abonnement à la durée de vie de l'élément — les vues recréées
    /// (changement de langue, etc.) ne doivent pas rafraîchir les orphelines.
    /// </summary>
    public static void Watch(FrameworkElement element, System.Action changed)
    {
        element.Loaded += (_, _) =>
        {
            // Removing first keeps a single subscription when Loaded fires again after an
            // Unloaded.
            Changed -= changed;
            Changed += changed;
        };
        element.Unloaded += (_, _) => Changed -= changed;
        // An element that is already loaded gets no Loaded until it is reloaded, so it subscribes
        // now.
        if (element.IsLoaded) { Changed -= changed; Changed += changed; }
    }

    /// <summary>Les changements peuvent venir de n'importe quel fil.</summary>
    private static void OnManagerChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no current application, the change is dropped without notice.
        if (dispatcher is null) return;
        if (dispatcher.CheckAccess()) Changed?.Invoke();
        else dispatcher.BeginInvoke(() => Changed?.Invoke());
    }

    public static event System.Action Changed;
}
