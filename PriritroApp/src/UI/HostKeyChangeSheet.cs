/*
 * Builds a modal sheet warning that a known server's host key has changed. It shows the stored and
 * received fingerprints, notes on the known_hosts files involved, and a choice between refusing
 * the connection and accepting the new key. The request record carries the change data and two
 * callbacks: RemoveOldKey returns an error message, or null on success, and Reconnect runs only
 * after a successful removal, once the sheet has closed. The constructor builds the whole
 * interface, calling FingerprintRow and AddFileNotes, which read the same Change. _working and the
 * accept button's enabled state keep a removal from being started twice.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;

namespace Priritro.App.UI;

/// <summary>
/// Fenêtre affichée quand la clé d’un serveur « déjà connu » a changé.
///
/// Deux cas. <see cref="HostKeyChangeRequest.CheckedByApp"/> = vrai quand la connexion SSH du
/// programme a constaté elle-même le changement avant d’envoyer le mot de passe ou la clé
/// privée : l’identité n’a jamais été échangée. Faux = l’avertissement est venu de ssh et le
/// programme a refait la vérification lui-même, sans envoyer d’identifiants.
/// </summary>
public sealed record HostKeyChangeRequest(
    HostKeyChange Change,
    bool CheckedByApp,
    Func<Task<string?>> RemoveOldKey,
    Action Reconnect);

public sealed class HostKeyChangeSheet : SheetContent
{
    private readonly HostKeyChangeRequest _request;
    private readonly TextBlock _error;
    /// <summary>
    /// Null when the constructor does not create the accept button, so every use goes through a
    /// null check.
    /// </summary>
    private readonly Button _reinstalled;
    private readonly Button _dontConnect;
    /// <summary>
    /// Set from just after the user confirms until RemoveOldKey finishes, so a further click in
    /// that window returns at once.
    /// </summary>
    private bool _working;

    /// <summary>
    /// Shorthand used by every builder method, which all read the change from the same request.
    /// </summary>
    private HostKeyChange Change => _request.Change;

    public HostKeyChangeSheet(Window owner, HostKeyChangeRequest request)
    {
        Owner = owner;
        _request = request;
        SheetSize = new Size(560, double.NaN);
        // L.F puts the session name in place of %@, so a session "prod" gives the title
        // "L'identité de « prod » a changé".
        Title = L.F("L'identité de « %@ » a changé", Change.SessionName);

        var content = new StackPanel { Margin = new Thickness(20) };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The second column takes the width the icon leaves, which lets the heading and intro wrap
        // beside it.
        header.ColumnDefinitions.Add(new ColumnDefinition());
        var icon = SheetParts.Symbol("exclamationmark.triangle.fill", 30, AppTheme.Brush("Sys.OrangeBrush"));
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 0, 12, 0);
        header.Children.Add(icon);
        var titles = new StackPanel();
        var heading = SheetParts.Text(Title, Typo.Title3, SheetParts.Label, FontWeights.Bold);
        heading.Name = "HostKeyTitle";
        heading.TextWrapping = TextWrapping.Wrap;
        titles.Children.Add(heading);
        var intro = SheetParts.Text(L.F("La clé présentée par %@ n'est pas celle qui est enregistrée sur ce PC. "+
                                        "Soit le serveur a été réinstallé, soit quelqu'un se fait passer pour lui. "+
                                        "La connexion a été bloquée.", Change.Address), Typo.Body, SheetParts.Label);
        intro.Name = "HostKeyIntro";
        intro.TextWrapping = TextWrapping.Wrap;
        intro.Margin = new Thickness(0, 6, 0, 0);
        titles.Children.Add(intro);
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        content.Children.Add(header);

        // Empreintes à comparer. "Maintenant" = celle reçue : si elle correspond à la
        // réinstallation annoncée, tout va bien ; sinon, c'est le signal d'alarme.
        var prints = new StackPanel();
        // A null fingerprint is accepted here and FingerprintRow shows "non disponible" in its
        // place.
        prints.Children.Add(FingerprintRow(L.T("Enregistrée"), Change.OldFingerprint, "OldFingerprint", first: true));
        prints.Children.Add(FingerprintRow(L.T("Maintenant"), Change.NewFingerprint, "NewFingerprint", first: false));
        content.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 14, 0, 0),
            Child = prints,
        }.Themed(Border.BackgroundProperty, "Mac.SheetGroup"));

        // The wording depends on which side detected the change, as described on the request
        // record.
        content.Children.Add(Note(_request.CheckedByApp
            ? L.T("La connexion SSH d'Priritro a constaté ce changement elle-même, avant d'envoyer "+
                  "le moindre identifiant : il ne repose pas sur un texte affiché dans le terminal.")
            : L.T("Priritro a refait la vérification lui-même avec ssh, sans envoyer d'identifiants : "+
                  "ce changement ne repose pas seulement sur le texte affiché dans le terminal."),
            "VerifiedNote"));
        content.Children.Add(Note(L.T("Si vous n'avez pas réinstallé ni remplacé ce serveur, ne vous connectez pas : "+
                                      "prévenez son administrateur et comparez l'empreinte « Maintenant » avec la sienne."), "WarnNote"));
        AddFileNotes(content);

        _error = SheetParts.Text("", Typo.Callout, AppTheme.Brush("Sys.RedBrush"));
        _error.Name = "HostKeyError";
        _error.TextWrapping = TextWrapping.Wrap;
        _error.Visibility = Visibility.Collapsed;
        _error.Margin = new Thickness(0, 14, 0, 0);
        content.Children.Add(_error);

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        _dontConnect = SheetParts.Button(L.T("Ne pas se connecter"), name: "DontConnectButton", primary: true);
        _dontConnect.Click += (_, _) => Close(false);
        DockPanel.SetDock(_dontConnect, Dock.Right);
        buttons.Children.Add(_dontConnect);
        // The accept path needs an entry name to remove and at least one editable file. When
        // everything was refused, or no line matched, only refusal is offered.
        if (Change.EntryName != null && Change.Files.Count > 0)
        {
            _reinstalled = SheetParts.Button(L.T("J'ai réinstallé ce serveur : accepter la nouvelle clé…"), name: "ReinstalledButton");
            // The task is discarded. RemoveAndReconnectAsync turns removal failures into on-screen
            // text instead of letting them escape.
            _reinstalled.Click += (_, _) => _ = RemoveAndReconnectAsync();
            DockPanel.SetDock(_reinstalled, Dock.Left);
            buttons.Children.Add(_reinstalled);
        }
        content.Children.Add(buttons);
        Content = content;
        // Enter, Escape and the initial focus all lead to refusal, so accepting the new key always
        // needs an explicit click.
        DefaultButton = _dontConnect;
        CancelButton = _dontConnect;
        InitialFocus = _dontConnect;
    }

    /// <summary>
    /// Un paragraphe secondaire. <paramref name="brush"/> est une clé de pinceau du thème ;
    /// vide = couleur secondaire.
    /// </summary>
    private static TextBlock Note(string text, string name, string brush = "")
    {
        // An empty key means the secondary colour. Any other value is looked up as a theme brush,
        // as the refused-files note does with the orange one.
        var note = SheetParts.Text(text, Typo.Callout, brush.Length == 0 ? SheetParts.Secondary : AppTheme.Brush(brush));
        note.Name = name;
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 14, 0, 0);
        return note;
    }

    /// <summary>
    /// Notes sur les fichiers known_hosts : lesquels seront modifiés, et ce qui reste à faire.
    /// </summary>
    private void AddFileNotes(StackPanel panel)
    {
        var notes = new List<FrameworkElement>();
        // Lists every file whose lines would be removed, joined with commas, in a selectable field
        // so the paths can be copied.
        if (Change.Files.Count > 0)
            notes.Add(LabelledSelectable(L.F("Fichier qui sera modifié : %@", string.Join(", ", Change.Files)), "FilesNote"));
        // Une ligne de « known_hosts » à joker peut couvrir d'autres serveurs ;
        // une clé partagée par plusieurs noms d'un même serveur serait retirée pour tous.
        if (Change.HasWildcardLines)
            notes.Add(Note(L.T("Les lignes à joker (par exemple « *.exemple.org ») ou partagées avec "+
                               "d'autres serveurs ne sont jamais retirées. Si la clé enregistrée vient "+
                               "d'une de ces lignes, modifiez-la vous-même."), "WildcardNote"));
        // Files outside ~/.ssh or system files are listed separately in orange. The user must edit
        // them by hand.
        if (Change.RefusedFiles.Count > 0)
            notes.Add(Note(L.F("Priritro ne modifie jamais un fichier known_hosts hors de ~/.ssh "+
                               "(ni les fichiers système) : %@. Retirez l'ancienne clé vous-même "+
                               "dans ce fichier.", string.Join(", ", Change.RefusedFiles)),
                           "RefusedNote", "Sys.OrangeBrush"));
        // Shown only when there is nothing to edit and nothing refused, yet an entry name exists.
        // With Files empty and one refused file, only the refused note appears and the accept
        // button is hidden.
        if (Change.Files.Count == 0 && Change.RefusedFiles.Count == 0 && Change.EntryName != null)
            notes.Add(Note(L.T("Aucune ligne exacte de ce serveur n'a été trouvée dans vos fichiers "+
                               "known_hosts : rien à retirer ici."), "NoLineNote"));
        for (var i = 0; i < notes.Count; i++)
        {
            // Overrides the margin set by Note: the first note gets 14 to stand apart from the
            // text above, and the next ones get 4 so they read as one group.
            notes[i].Margin = new Thickness(0, i == 0 ? 14 : 4, 0, 0);
            panel.Children.Add(notes[i]);
        }
    }

    private static TextBox LabelledSelectable(string text, string name)
    {
        // Le nom d'automatisation reprend le texte affiché.
        var field = SshKeysWindow.Selectable(text, Typo.Callout, false, true);
        field.Name = name;
        // The automation name is the full displayed text, so a screen reader announces the file
        // list and not just a label.
        System.Windows.Automation.AutomationProperties.SetName(field, text);
        return field;
    }

    /// <summary>Ligne « titre | empreinte », empreinte en mono sélectionnable.</summary>
    private Grid FingerprintRow(string title, string? fingerprint, string name, bool first)
    {
        var row = new Grid { Margin = new Thickness(0, first ? 0 : 6, 0, 0) };
        // The fixed 82-wide label column keeps the "Enregistrée" and "Maintenant" values aligned
        // one under the other.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var heading = SheetParts.Text(title, Typo.Body, SheetParts.Secondary);
        heading.HorizontalAlignment = HorizontalAlignment.Right;
        heading.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(heading);

        FrameworkElement value;
        if (fingerprint is not null)
        {
            // The key type comes from the change as a whole, so the same suffix goes on both rows.
            // For example, "SHA256:abc" with type "ssh-ed25519" shows as "SHA256:abc
            // (ssh-ed25519)".
            var field = SshKeysWindow.Selectable(fingerprint + (Change.KeyType is { } keyType ? " (" + keyType + ")" : ""), Typo.MonoSmall, true, true);
            field.Name = name;
            // The automation name is the row title, while the field's text holds the fingerprint
            // itself.
            System.Windows.Automation.AutomationProperties.SetName(field, title);
            value = field;
        }
        else
        {
            // Keeps the same element name as the fingerprint field, so the row can be found by
            // name whether or not a value exists.
            value = SheetParts.Text(L.T("non disponible"), Typo.Body, SheetParts.Secondary);
            value.Name = name;
        }
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Retire l'ancienne clé du serveur puis relance la connexion, après confirmation.
    /// En cas d'échec, le message d'erreur est affiché et le bouton réactivé.
    /// </summary>
    private async Task RemoveAndReconnectAsync()
    {
        // Ignores clicks while a removal is still running.
        if (_working) return;
        var ask = L.F("Priritro retire seulement les lignes de « %@ » du fichier known_hosts "+
                      "indiqué (une copie est gardée dans known_hosts.old), puis relance la connexion. "+
                      "ssh vous montrera l'empreinte de la nouvelle clé : comparez-la avec celle du "+
                      "serveur avant de répondre « yes ».", Change.EntryName ?? "");
        if (!await SheetAlert.ConfirmAsync(Owner!, L.T("Retirer l'ancienne clé de ce serveur ?"),
            ask, L.T("Retirer l'ancienne clé et se reconnecter"), destructive: true)) return;

        // Set only after confirmation. If the user cancels, nothing changes and the button stays
        // usable.
        _working = true;
        if (_reinstalled is { } reinstalled) reinstalled.IsEnabled = false;
        // Clears the error from an earlier failed attempt before retrying.
        _error.Visibility = Visibility.Collapsed;
        string? error;
        // Any exception except OutOfMemoryException becomes the error text, so a thrown failure
        // and a returned message end up on the same path.
        try { error = await _request.RemoveOldKey(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { error = ex.Message; }
        // Reset before the result is checked, so a failed attempt can be retried.
        _working = false;
        if (error is not null)
        {
            _error.Text = error;
            _error.Visibility = Visibility.Visible;
            // Re-enables the button only on failure. On success the sheet closes instead.
            if (_reinstalled is { } r) r.IsEnabled = true;
            return;
        }
        // The sheet closes with the same false result as refusal, and the reconnect is started
        // through the callback after the sheet is gone.
        Close(false);
        _request.Reconnect();
    }

    /// <summary>Pour les tests.</summary>
    public void PressReinstalled() => _reinstalled?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
