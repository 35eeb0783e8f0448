/*
 * Builds the editor's modal questions on top of two sheets. Each public wrapper passes localized
 * title, message and button labels to AskAsync, and each Confirm method turns the returned index
 * into a bool by comparing it with the position of its accepting button. AskAsync creates an
 * AlertSheet, optionally paints one button red after finding it by name in the sheet's logical
 * tree, and then awaits the answer. AskOpenChoiceAsync maps its index to a FileOpenChoice; its
 * third button chains into ChooseProgram's file dialog once the sheet has returned. PromptAsync
 * uses PromptSheet and reads the field's text only after the sheet closes with true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Microsoft.Win32;
using static Priritro.Core.Localization.L;

namespace Priritro.App.Editor;

/// <summary>Shared choice prompts for the editor.</summary>
internal static class EditorSheets
{
    /// <summary>A Mac alert sheet returning the tapped button's index.</summary>
    public static async Task<int> AskAsync(Window owner, string title,
        string message, string[] buttons, int cancelIndex,
        int? destructive = null)
    {
        var sheet = new AlertSheet(owner, title, message, buttons, cancelIndex);
        // The red brush is applied before the sheet is awaited, so it is already set when the
        // sheet is shown. If no button carries the expected name, the prompt still works and the
        // button is simply left uncolored. SetResourceReference keeps the brush tracking theme
        // resource changes.
        if (destructive is { } i
            && FindButton(sheet, i) is { } target)
            target.SetResourceReference(Control.ForegroundProperty,
                "Sys.RedBrush");
        return await sheet.AskAsync();
    }

    /// <summary>
    /// Searches depth-first and returns the first Button whose Name matches, or null when none
    /// does.
    /// </summary>
    private static Button? FindButton(DependencyObject root, int index)
    {
        // Example: index 0 looks for AlertPrimary, 1 looks for AlertSecondary, and 2 looks for
        // AlertButton2.
        var name = index switch { 0 => "AlertPrimary", 1 => "AlertSecondary",
            _ => $"AlertButton{index}" };
        // The root itself is tested before its children, so a match at the root ends the search
        // immediately.
        if (root is Button { Name: { } n } b && n == name) return b;
        // LogicalTreeHelper can also yield plain objects such as string content; these are not
        // DependencyObjects and are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject d && FindButton(d, index) is { } f)
                return f;
        return null;
    }

    /// <summary>The unsaved-changes prompt for closing a tab.</summary>
    public static Task<int> SaveChangesAsync(Window owner, string fileName)
        => AskAsync(owner, F("Enregistrer les modifications de « %@ » ?", fileName),
            T("Sans enregistrement, elles seront perdues."),
            [T("Enregistrer"), T("Ne pas enregistrer"), T("Annuler")],
            cancelIndex: 2, destructive: 1);

    /// <summary>Quit with modified files — names visible (RELIABILITY §3).</summary>
    public static Task<int> QuitWithUnsavedAsync(Window owner,
        IReadOnlyList<string> names)
        => AskAsync(owner, names.Count == 1
                ? T("Un fichier n'est pas enregistré")
                : F("%lld fichiers ne sont pas enregistrés", names.Count),
            string.Join("\n", names.Select(n => "• " + n)),
            [names.Count == 1 ? T("Enregistrer et quitter")
                : T("Tout enregistrer et quitter"), T("Quitter sans enregistrer"),
                T("Annuler")],
            cancelIndex: 2, destructive: 1);

    /// <summary>Lock with modified files — same three-way choice as quit.</summary>
    public static Task<int> SaveAllBeforeLockAsync(Window owner, IReadOnlyList<string> names)
        => AskAsync(owner, F("%lld fichiers ne sont pas enregistrés", names.Count),
            string.Join("\n", names.Select(n => "• " + n)),
            [T("Tout enregistrer"), T("Ne pas enregistrer"), T("Annuler")],
            cancelIndex: 2, destructive: 1);

    /// <summary>Activate + remote + "modified since you opened it" confirm.</summary>
    public static async Task<bool> ConfirmReloadAsync(Window owner, string fileName)
        => await AskAsync(owner, F("Recharger « %@ » ?", fileName),
            T("Les modifications non enregistrées seront perdues."),
            [T("Recharger"), T("Annuler")],
            cancelIndex: 1, destructive: 0) == 0;

    /// <summary>The file changed on the server behind our back (RELIABILITY §3).</summary>
    public static async Task<bool> ConfirmOverwriteAsync(Window owner,
        string fileName, DateTimeOffset changed)
        => await AskAsync(owner, F("« %@ » a changé sur le serveur", fileName),
            F("Le fichier a été modifié depuis son ouverture dans Priritro (%@). ",
                changed.LocalDateTime.ToString("d MMM yyyy HH:mm:ss",
                    System.Globalization.CultureInfo.CurrentCulture))
            + T("L'enregistrer maintenant écrasera ces changements."),
            [T("Écraser"), T("Annuler")],
            cancelIndex: 1, destructive: 0) == 0;

    /// <summary>Save a non-UTF-8 file as UTF-8 after lossy substitutions?</summary>
    public static async Task<bool> ConfirmUtf8Async(Window owner, string encodingName)
        => await AskAsync(owner, F("Caractères impossibles à enregistrer en %@", encodingName),
            T("Le texte contient des caractères que cet encodage ne sait pas représenter. Enregistrer en UTF-8 ?"),
            [T("Enregistrer en UTF-8"), T("Annuler")], cancelIndex: 1) == 0;

    /// <summary>The double consent for opening a file with the system's program.</summary>
    public static async Task<bool> ConfirmSystemOpenAsync(Window owner, string fileName)
        => await AskAsync(owner, T("Ouvrir ce fichier avec le système ?"),
            F("« %@ » peut exécuter des commandes sur ce PC une fois ouvert. ",
                Core.Editor.FileOpenRules.ShownName(fileName, 120))
            + T("Ne l'ouvrez que si vous connaissez son contenu et faites confiance au serveur."),
            [T("Annuler"), T("Ouvrir")], cancelIndex: 0) == 1;

    /// <summary>The one-time open-with question: Mac's alert, three
    /// choices — text editor, default program, or an .exe the user picks.
    /// Null when cancelled.</summary>
    public static async Task<Core.Settings.FileOpenChoice?> AskOpenChoiceAsync(
        Window owner, string fileName)
    {
        // Annuler sits at index 3 and is the cancel index. The first two labels come from
        // FileOpenRules so they are derived from the same choices returned below.
        int picked = await AskAsync(owner, T("Avec quel programme ouvrir vos fichiers ?"),
            F("Vous ouvrez « %@ ». Priritro retient ce choix pour tous les fichiers du navigateur SFTP, ", fileName)
            + T("sans vous le redemander. Vous pourrez le changer dans Réglages › Éditeur, ou fichier par fichier avec clic droit › Ouvrir avec…"),
            [Core.Editor.FileOpenRules.Label(Core.Editor.FileOpenRules.BuiltIn),
             Core.Editor.FileOpenRules.Label(Core.Editor.FileOpenRules.SystemDefault),
             T("Choisir un programme…"), T("Annuler")], cancelIndex: 3);
        // Example: picked 2 opens the program dialog. If that dialog is dismissed or returns a
        // non-.exe name, the result is null, just as for Annuler. Index 3 and any other value also
        // give null.
        return picked switch
        {
            0 => Core.Editor.FileOpenRules.BuiltIn,
            1 => Core.Editor.FileOpenRules.SystemDefault,
            2 => ChooseProgram(owner) is { } exe ? Core.Editor.FileOpenRules.App(exe) : null,
            _ => null,
        };
    }

    /// <summary>Pick a program by file — "Ouvrir avec…" offers it upfront,
    /// and the first-use question has a button for it.</summary>
    public static string? ChooseProgram(Window owner)
    {
        // The dialog allows a single existing file, filtered to .exe and starting in the Program
        // Files folder.
        var panel = new OpenFileDialog
        {
            Title = T("Choisir un programme"),
            Filter = T("Programmes") + " (*.exe)|*.exe",
            InitialDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles),
            CheckFileExists = true,
            Multiselect = false,
            // A picked shortcut resolves to the program it points to.
            DereferenceLinks = true,
        };
        // ShowDialog returns a bool?, so only an explicit true counts. The extension is checked
        // again because the filter alone does not stop a typed name; for example, a chosen
        // "tool.bat" yields null.
        return panel.ShowDialog(owner) == true
            && panel.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? panel.FileName : null;
    }

    /// <summary>A one-line text prompt (tab rename). Null = cancelled.</summary>
    public static async Task<string?> PromptAsync(Window owner, string title,
        string message, string defaultValue = "")
    {
        // PromptSheet owns the text field, and its Value is read only after the sheet has closed.
        var sheet = new PromptSheet(owner, title, message, defaultValue);
        // Both false and null count as cancelled.
        if (await sheet.ShowAsync() != true) return null;
        // Surrounding spaces are removed. An entry of only whitespace, such as "   ", trims to
        // empty and is reported as null, exactly like cancelling.
        var value = sheet.Value.Trim();
        return value.Length == 0 ? null : value;
    }
}

/// <summary>An alert-style one-line prompt: the app tile, a text field.</summary>
internal sealed class PromptSheet : SheetContent
{
    /// <summary>
    /// Created once in the constructor; Value exposes its live text, which PromptAsync reads after
    /// closing.
    /// </summary>
    private readonly TextBox _field;
    public string Value => _field.Text;

    public PromptSheet(Window owner, string title, string message,
        string defaultValue)
    {
        Owner = owner;
        // Width is fixed at 304. The height is left as NaN, WPF's value for automatic sizing, so
        // the sheet grows with a wrapped title or message.
        SheetSize = new Size(304, double.NaN);
        Title = title;

        // Children stack top to bottom: tile, bold title, optional message, text field, then the
        // button row, each spaced by its top margin.
        var stack = new StackPanel { Margin = new Thickness(20, 22, 20, 16) };
        stack.Children.Add(new PriritroTile
        {
            Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Left,
        });
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = Typo.Body, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0),
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));
        // The message block is skipped when the message is empty, so no blank 9-pixel gap appears
        // under the title.
        if (message.Length > 0)
            stack.Children.Add(new TextBlock
            {
                Text = message, FontSize = Typo.Body,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 9, 0, 0),
            }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));

        _field = new TextBox
        {
            Name = "PromptField", Text = defaultValue, Height = 24,
            Margin = new Thickness(0, 12, 0, 0), FontSize = Typo.Body,
        };
        _field.SetResourceReference(FrameworkElement.StyleProperty,
            "Sheet.RoundedTextBox");
        // The field has no visible label of its own, so the title is given as its accessible name.
        System.Windows.Automation.AutomationProperties.SetName(_field, title);
        // Selecting on Loaded, once the field is in the tree, means the first keystroke replaces
        // the default text instead of appending to it.
        _field.Loaded += (_, _) => _field.SelectAll();
        stack.Children.Add(_field);

        // These names follow the same scheme FindButton searches for at indexes 0 and 1.
        var ok = SheetParts.Button(T("OK"), null, "AlertPrimary", true);
        var cancel = SheetParts.Button(T("Annuler"), null, "AlertSecondary", false);
        // Both buttons get the same height and stretch across their equal-width columns.
        foreach (var button in new Button[] { ok, cancel })
        {
            button.Height = 28;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        // OK closes with true and Annuler with false; PromptAsync keeps the text only for true.
        ok.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        // The row has three columns: two equal star columns separated by a fixed 8-pixel gap.
        var row = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // Cancel gets no column set, so it takes column 0 on the left, while OK goes to column 2
        // on the right.
        row.Children.Add(cancel);
        Grid.SetColumn(ok, 2);
        row.Children.Add(ok);
        stack.Children.Add(row);

        Content = stack;
        // OK is the default button and Annuler the cancel button, and the text field receives the
        // initial focus.
        DefaultButton = ok;
        CancelButton = cancel;
        InitialFocus = _field;
    }
}
