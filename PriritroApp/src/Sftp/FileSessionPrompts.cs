/*
 * Shows modal sheets asking for a connection secret, certificate trust, a presigned-link lifetime
 * and an upload-clash choice, and turns each answer into a plain result. Two sheets are built here
 * from a shared body and button row, and the other two reuse the general alert sheet. The
 * certificate prompt blocks a background caller while the UI thread shows it. Dismissing any
 * prompt yields a refusal, null or Cancel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Priritro.Core;
using Priritro.Core.Localization;
using Priritro.Core.Net;
using Priritro.Core.Sftp;
using Priritro.Core.Vault;

namespace Priritro.App.Sftp;

public static class FileSessionPrompts
{
    /// <summary>
    /// Queues ask on the application dispatcher and blocks the caller until its unwrapped task
    /// finishes. With no dispatcher, or when already on the UI thread, it returns refused without
    /// asking, since blocking that thread on work queued to itself would never finish.
    /// </summary>
    private static T OnUiThread<T>(Func<Task<T>> ask, T refused)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) return refused;
        try
        {
            return dispatcher.InvokeAsync(ask).Task.Unwrap().GetAwaiter().GetResult();
        }
        catch (TaskCanceledException)
        {
            // A cancelled dispatcher operation counts as a refusal.
            return refused;
        }
    }

    /// <summary>
    /// Secret is set only by the primary button; cancelling clears the box and leaves Secret null.
    /// </summary>
    private sealed class SecretSheet : SheetContent
    {
        private readonly PasswordBox _box;
        public SecretBuffer? Secret { get; private set; }

        public SecretSheet(Window? owner, string title, string message)
        {
            Owner = owner;
            // The width is 304 and the height is NaN, so the height follows the content.
            SheetSize = new Size(304, double.NaN);
            Title = title;

            var panel = AlertBody(title, message);
            _box = new PasswordBox { Name = "SecretBox", Margin = new Thickness(0, 12, 0, 0) };
            _box.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.PasswordBox");
            // The prompt message doubles as the box's accessible name.
            AutomationProperties.SetName(_box, message);
            panel.Children.Add(_box);

            var primary = SheetParts.Button(L.T("Se connecter"), null, "AlertPrimary", true);
            var secondary = SheetParts.Button(L.T("Annuler"), null, "AlertSecondary", false);
            // The conversion runs before Close, so Secret is ready when ShowAsync completes.
            primary.Click += (_, _) => { Secret = Utf8(_box); Close(true); };
            secondary.Click += (_, _) => { _box.Clear(); Close(false); };
            panel.Children.Add(Buttons(primary, secondary));

            Content = panel;
            DefaultButton = primary;
            CancelButton = secondary;
            InitialFocus = _box;
        }

        /// <summary>
        /// Encodes the password as UTF-8 into a buffer sized to the exact byte count, so "é" takes
        /// 2 bytes. The unmanaged UTF-16 copy is zeroed and freed, and the box cleared, in finally
        /// even if encoding throws.
        /// </summary>
        private static unsafe SecretBuffer Utf8(PasswordBox box)
        {
            using var secure = box.SecurePassword;
            var pointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                var chars = new ReadOnlySpan<char>((void*)pointer, secure.Length);
                var buffer = SecretBuffer.Allocate(
                    System.Text.Encoding.UTF8.GetByteCount(chars));
                System.Text.Encoding.UTF8.GetBytes(chars, buffer.Span);
                return buffer;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                box.Clear();
            }
        }
    }

    /// <summary>
    /// Resolves to the secret only when the sheet closes with true; any other result gives null.
    /// </summary>
    public static async Task<SecretBuffer?> AskSecretAsync(
        Window? owner, string title, string message)
    {
        var sheet = new SecretSheet(owner, title, message);
        return await sheet.ShowAsync() == true ? sheet.Secret : null;
    }

    /// <summary>
    /// Must be called off the UI thread; on it, or with no application, it returns false without
    /// asking. Refuse is index 0 and the cancel button, so only the trust button, index 1, returns
    /// true.
    /// </summary>
    public static bool AskCertificate(Window? owner, CertificatePrompt prompt) =>
        OnUiThread(async () =>
        {
            var (title, message, trust) = CertificateTrust.PromptTexts(prompt);
            var sheet = new AlertSheet(
                owner, title, message, [L.T("Refuser"), trust], cancelIndex: 0);
            return await sheet.AskAsync() == 1;
        }, false);

    private sealed class PresignSheet : SheetContent
    {
        /// <summary>
        /// The keys are localised for display in this order, so combo box indexes match array
        /// indexes.
        /// </summary>
        private static readonly (string Key, int Seconds)[] Durations =
            { ("1 heure", 3600), ("24 heures", 86400), ("7 jours", 604800) };
        private readonly ComboBox _picker;

        /// <summary>
        /// With nothing selected (-1), the first entry is used: 3600 seconds.
        /// </summary>
        public int Seconds => Durations[Math.Max(_picker.SelectedIndex, 0)].Seconds;

        public PresignSheet(Window? owner, string name)
        {
            Owner = owner;
            SheetSize = new Size(304, double.NaN);
            Title = L.F("Lien présigné pour « %@ »", name);

            var panel = AlertBody(Title,
                L.T("Toute personne qui a ce lien peut télécharger le fichier jusqu'à son expiration. Il n'est pas possible de le révoquer avant, sauf en changeant la clé d'accès."));
            _picker = new ComboBox
            {
                Name = "DurationPicker", Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 200,
            };
            _picker.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.PopUp");
            foreach (var (key, _) in Durations)
                _picker.Items.Add(L.T(key));
            // Preselects 24 hours, so accepting at once yields 86400.
            _picker.SelectedIndex = 1;
            AutomationProperties.SetName(_picker, L.T("Durée"));
            panel.Children.Add(_picker);

            var primary = SheetParts.Button(L.T("Copier le lien"), null, "AlertPrimary", true);
            var secondary = SheetParts.Button(L.T("Annuler"), null, "AlertSecondary", false);
            primary.Click += (_, _) => Close(true);
            secondary.Click += (_, _) => Close(false);
            panel.Children.Add(Buttons(primary, secondary));

            Content = panel;
            DefaultButton = primary;
            CancelButton = secondary;
            InitialFocus = _picker;
        }
    }

    /// <summary>
    /// Null when cancelled, otherwise the chosen lifetime in seconds.
    /// </summary>
    public static async Task<int?> AskPresignDurationAsync(Window? owner, string name)
    {
        var sheet = new PresignSheet(owner, name);
        return await sheet.ShowAsync() == true ? sheet.Seconds : null;
    }

    /// <summary>
    /// Replace is offered only when CanReplace, with Keep both first and Cancel last. With replace
    /// the order is KeepBoth, Replace, Cancel and cancelIndex is 2; without it, the order is
    /// KeepBoth, Cancel and cancelIndex is 1. The apply-to-all box appears only if offerApplyToAll.
    /// </summary>
    public static async Task<(UploadConflictChoice Choice, bool ApplyToAll)>
        AskUploadConflictAsync(Window? owner, UploadConflict conflict, bool offerApplyToAll)
    {
        var message = L.F("« %@ » existe déjà dans %@.", conflict.Name, conflict.RemoteDirectory);
        var advice = conflict.CanReplace
            ? L.T("Voulez-vous le remplacer par celui que vous envoyez ? L'ancien n'est supprimé qu'une fois le nouveau entièrement envoyé. Avec « Garder les deux », le nouveau reçoit un numéro dans son nom.")
            : L.T("Un dossier et un fichier ne peuvent pas se remplacer. Avec « Garder les deux », le nouveau reçoit un numéro dans son nom.");

        var buttons = new List<(string Title, UploadConflictChoice Choice)>
        {
            (L.T("Garder les deux"), UploadConflictChoice.KeepBoth),
        };
        if (conflict.CanReplace) buttons.Add((L.T("Remplacer"), UploadConflictChoice.Replace));
        buttons.Add((L.T("Annuler"), UploadConflictChoice.Cancel));

        var sheet = new AlertSheet(
            owner,
            message,
            advice,
            [.. buttons.Select(button => button.Title)],
            cancelIndex: buttons.Count - 1,
            checkBox: offerApplyToAll ? L.T("Appliquer à tous") : null);
        var index = await sheet.AskAsync();
        // Any index outside the list, such as -1, becomes Cancel with ApplyToAll false.
        return index is >= 0 && index < buttons.Count
            ? (buttons[index].Choice, sheet.Checked)
            : (UploadConflictChoice.Cancel, false);
    }

    /// <summary>
    /// Shared top of both custom sheets: a 52-pixel tile, then the bold title and the message, both
    /// wrapping.
    /// </summary>
    private static StackPanel AlertBody(string title, string message)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(20, 22, 20, 16),
        };
        panel.Children.Add(new PriritroTile
        {
            Width = 52, Height = 52,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        });
        panel.Children.Add(new TextBlock
        {
            Name = "AlertTitle", Text = title, FontSize = Typo.Body,
            FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));
        panel.Children.Add(new TextBlock
        {
            Name = "AlertMessage", Text = message, FontSize = Typo.Body,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 9, 0, 0),
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));
        return panel;
    }

    /// <summary>
    /// Equal outer columns sit around an 8-pixel gap. Secondary stays in the default column 0 and
    /// primary goes to column 2, so the primary action sits on the right.
    /// </summary>
    private static Grid Buttons(Button primary, Button secondary)
    {
        var row = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var button in new[] { primary, secondary })
        {
            button.Height = 28;
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        }
        row.Children.Add(secondary);
        Grid.SetColumn(primary, 2);
        row.Children.Add(primary);
        return row;
    }
}
