/*
 * Shows a modal window that answers an ssh prompt in one of two ways. For an unknown host key it
 * offers Refuse and Accept buttons. For the other kinds it shows a PasswordBox for a typed secret.
 * Ask builds the dialog, shows it modally and turns the outcome into an AskPassAnswer. That answer
 * is Cancel when the dialog is not confirmed, the ASCII bytes "yes" or "no" for host keys, or
 * otherwise the typed secret encoded as UTF-8 inside a SecretBuffer.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

public sealed class AskPassDialog : Window
{
    readonly PasswordBox _secret;
    string? _choice;

    AskPassDialog(Window? owner, string title, string prompt, AskPassKind kind)
    {
        // An owner is only attached while it is visible. Without one, the dialog centers on the
        // screen and stays Topmost so it is not left behind other windows.
        if (owner is not null && owner.IsVisible)
            Owner = owner;
        Title = title;
        Style = (Style)Application.Current.FindResource("PriritroWindow");
        SizeToContent = SizeToContent.Height;
        Width = 560;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Topmost = Owner is null;
        WindowChrome.UseThemedTitleBar(this);

        StackPanel root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(new TextBlock
        {
            Text = kind == AskPassKind.AcceptHostKey
                ? L.T("Le serveur présente une clé d'hôte inconnue. Vérifiez l'empreinte avant d'accepter : ssh pose la question suivante.")
                : kind == AskPassKind.RetryPassword
                    ? L.T("Le mot de passe enregistré a été refusé. Tapez le bon mot de passe (il n'est pas enregistré).")
                    : L.T("ssh demande :"),
            Foreground = AppTheme.Brush(kind == AskPassKind.RetryPassword ? "WarningBrush" : "SecondaryTextBrush"),
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The server-supplied prompt is shown in a monospace block, passed through
        // ServerText.Clean with a limit of 4000 rather than displayed raw.
        root.Children.Add(new Border
        {
            Background = AppTheme.Brush("FieldBrush"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new TextBlock
            {
                Text = ServerText.Clean(prompt, 4000),
                FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = Typo.MonoPrompt,
                Name = "PromptText"
            }
        });

        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 16, 0, 0);

        // In host-key mode _secret is never assigned and stays null, which is why Ask reads it
        // only for the other kinds.
        if (kind == AskPassKind.AcceptHostKey)
        {
            // Refuse takes both Enter and Escape, so neither key accepts an unknown host key.
            Button refuse = new Button
            {
                Content = L.T("Refuser"),
                Margin = new Thickness(0, 0, 8, 0),
                Name = "RefuseButton",
                IsCancel = true,
                IsDefault = true
            };
            refuse.Click += (_, _) => { _choice = "no"; DialogResult = true; };
            Button accept = new Button
            {
                Content = L.T("Accepter et mémoriser la clé"),
                Name = "AcceptButton",
                Style = (Style)FindResource("Primary")
            };
            accept.Click += (_, _) => { _choice = "yes"; DialogResult = true; };
            buttons.Children.Add(refuse);
            buttons.Children.Add(accept);
        }
        else
        {
            // The secret box is added only in password mode, between the prompt block and the
            // buttons.
            _secret = new PasswordBox
            {
                Margin = new Thickness(0, 14, 0, 0),
                Name = "SecretBox"
            };
            root.Children.Add(_secret);
            Button cancel = new Button { Content = L.T("Annuler"), Margin = new Thickness(0, 0, 8, 0), Name = "CancelButton", IsCancel = true };
            Button send = new Button { Content = L.T("Envoyer"), Name = "SendButton", IsDefault = true, Style = (Style)FindResource("Primary") };
            send.Click += (_, _) => DialogResult = true;
            buttons.Children.Add(cancel);
            buttons.Children.Add(send);
            // Focus moves to the box once the window has loaded, so typing goes straight into it.
            Loaded += (_, _) => _secret.Focus();
        }

        root.Children.Add(buttons);
        Content = root;
    }

    public static AskPassAnswer Ask(Window? owner, string title, string prompt, AskPassKind kind)
    {
        AskPassDialog dialog = new AskPassDialog(owner, title, prompt, kind);
        // Any result other than true, such as closing the window or cancelling, yields
        // AskPassAnswer.Cancel.
        if (dialog.ShowDialog() != true)
            return AskPassAnswer.Cancel;
        if (kind == AskPassKind.AcceptHostKey)
            return new AskPassAnswer(SecretBuffer.CopyOf(System.Text.Encoding.ASCII.GetBytes(dialog._choice ?? "no")));
        return new AskPassAnswer(Utf8(dialog._secret));
    }

    /// <summary>
    /// Copies the SecureString into unmanaged UTF-16 memory and reads it through a span of Length
    /// chars. It sizes a SecretBuffer to the exact UTF-8 byte count and encodes into it, so "é"
    /// takes 1 char but 2 bytes. The finally block zeroes and frees the unmanaged copy and clears
    /// the box, even if allocation or encoding throws.
    /// </summary>
    static unsafe SecretBuffer Utf8(PasswordBox box)
    {
        using System.Security.SecureString ss = box.SecurePassword;
        nint p = Marshal.SecureStringToGlobalAllocUnicode(ss);
        try
        {
            ReadOnlySpan<char> span = new ReadOnlySpan<char>(p.ToPointer(), ss.Length);
            SecretBuffer buffer = SecretBuffer.Allocate(System.Text.Encoding.UTF8.GetByteCount(span));
            System.Text.Encoding.UTF8.GetBytes(span, buffer.Span);
            return buffer;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(p);
            box.Clear();
        }
    }
}
