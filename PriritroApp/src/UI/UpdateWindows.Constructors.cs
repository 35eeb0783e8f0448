using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Updates;

namespace Priritro.App.UI;

/// <summary>The constructors of the update windows: each lays out its parts and follows the progress.</summary>
public sealed partial class UpdateProgressWindow
{
    public UpdateProgressWindow(Window? owner, UpdateProgress progress)
        : base(owner, L.T("Mise à jour de Priritro"), 340)
    {
        _progress = progress;
        _title = Centered(progress.Title, Typo.Body, "Mac.SheetLabel", FontWeights.Bold, "UpdateProgressTitle");
        _title.Margin = new Thickness(20, 18, 20, 0);
        _indicator = new ContentControl { Margin = new Thickness(20, 14, 20, 20) };
        Body.Children.Add(_title);
        Body.Children.Add(_indicator);
        _progress.Changed += Refresh;
        Closed += (_, _) => _progress.Changed -= Refresh;
        Refresh();
    }
}

public sealed partial class RequiredUpdateWindow
{
    public RequiredUpdateWindow(Window? owner, RequiredUpdate required, UpdateProgress progress,
        Action install, Action openPage, Action quit)
        : base(owner, L.T("Mise à jour obligatoire"), 400)
    {
        _required = required;
        _progress = progress;
        var title = Centered(L.F("Priritro %@ est nécessaire", required.Release.Version), Typo.Body, "Mac.SheetLabel", FontWeights.Bold, "RequiredTitle");
        title.Margin = new Thickness(20, 18, 20, 0);
        Body.Children.Add(title);
        Body.Children.Add(Spaced(Centered(L.F("Les versions jusqu'à %@ ne sont plus prises en charge.", required.ObsoleteUpTo), Typo.Callout, "Mac.SheetLabel", name: "RequiredMessage")));
        _state = new ContentControl();
        Body.Children.Add(_state);
        // A release that cannot be installed from here is only offered through its page.
        _action = required.Release.IsInstallable
            ? new Button { Content = L.T("Mettre à jour"), Name = "RequiredInstall", IsDefault = true }
            : new Button { Content = L.T("Voir la page"), Name = "RequiredOpenPage", IsDefault = true };
        _action.Click += (_, _) => (required.Release.IsInstallable ? install : openPage)();
        _page = Link(L.T("Télécharger depuis la page"), "RequiredPage", openPage);
        _quit = Link(L.T("Quitter Priritro"), "RequiredQuit", quit);
        var actions = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(20, 0, 20, 20) };
        actions.Children.Add(Spaced(_action));
        actions.Children.Add(Spaced(_page));
        actions.Children.Add(Spaced(_quit));
        Body.Children.Add(actions);
        _progress.Changed += Refresh;
        Closed += (_, _) => _progress.Changed -= Refresh;
        Refresh();
    }
}
