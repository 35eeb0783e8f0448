using System;
using System.Collections.Generic;
using System.Media;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sync;

using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Size = System.Windows.Size;

namespace Priritro.App.UI;

/// <summary>Rendus communs de la clé de synchronisation (QR code et groupes), pour l'onglet, la
/// feuille de partage et l'impression, qui doivent avoir le même aspect.</summary>
public static class SyncKeyViews
{
    /// <summary>Taille d'UN module du QR code, en points.</summary>
    public const double ModulePoints = 4;

    /// <summary>Le QR code en niveaux de gris, un pixel par module, entouré de sa zone calme de
    /// quatre modules.</summary>
    public static BitmapSource QrBitmap(ReadOnlySpan<byte> secret)
    {
        var matrix = QrCode.Encode(SyncKeyCode.QrPayload(secret), null);
        // The quiet zone adds four white modules on each side. A 25-module matrix gives a 33-pixel
        // square, which is 132 points wide at ModulePoints 4.
        int quiet = 4;
        int side = matrix.Size + 2 * quiet;
        byte[] pixels = new byte[side * side];
        // Gray8 stores one byte per pixel: 255 is the white background and 0 marks a dark module.
        Array.Fill(pixels, (byte)255);
        for (int row = 0; row < matrix.Size; row++)
        {
            for (int col = 0; col < matrix.Size; col++)
            {
                // Each module is shifted by the quiet zone on both axes.
                if (matrix[row, col]) pixels[(row + quiet) * side + col + quiet] = 0;
            }
        }
        // The stride equals side because each row is side bytes long. At 96 dpi one pixel is one
        // device-independent unit before scaling.
        BitmapSource bitmap = BitmapSource.Create(side, side, 96, 96, PixelFormats.Gray8, null, pixels, side);
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Le QR code prêt à l'emploi : chaque module agrandi sans lissage, pour que le
    /// scanner de l'autre appareil lise des bords nets.</summary>
    public static Image QrImage(ReadOnlySpan<byte> secret, string name = "SyncKeyQr")
    {
        BitmapSource bitmap = QrBitmap(secret);
        var image = new Image
        {
            Source = bitmap,
            Name = name,
            Width = bitmap.PixelWidth * ModulePoints,
            Height = bitmap.PixelHeight * ModulePoints,
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };
        // Nearest-neighbour scaling and aliased edges keep each module a solid square; smoothing
        // would blur the borders between modules.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetEdgeMode(image, EdgeMode.Aliased);
        AutomationProperties.SetName(image, L.T("QR code de votre clé de synchronisation"));
        return image;
    }

    /// <summary>Les groupes de la clé, sur deux rangées de sept ; le dernier, de contrôle, dans la
    /// couleur atténuée.</summary>
    public static Grid GroupsGrid(ReadOnlySpan<byte> secret, Brush main, Brush faint, double fontSize, FontFamily mono)
    {
        IReadOnlyList<string> groups = SyncKeyCode.Groups(secret);
        var grid = new Grid
        {
            Name = "SyncKeyGroups",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The grid has room for 14 groups, seven per row, and index 13 is the last one, drawn
        // faint.
        for (int col = 0; col < 7; col++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int row = 0; row < 2; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < groups.Count; i++)
        {
            // Groups are spaced 10 units apart except in the first column, and the second row sits
            // 8 units lower.
            var label = new TextBlock
            {
                Name = "KeyGroup" + (i + 1),
                Text = groups[i],
                FontFamily = mono,
                FontSize = fontSize,
                FontWeight = FontWeights.Medium,
                Foreground = i == 13 ? faint : main,
                Margin = new Thickness(i % 7 == 0 ? 0 : 10, i < 7 ? 0 : 8, 0, 0),
            };
            // Group i goes to row i / 7 and column i % 7, so index 8 lands in row 1, column 1.
            Grid.SetRow(label, i / 7);
            Grid.SetColumn(label, i % 7);
            grid.Children.Add(label);
        }
        return grid;
    }

    /// <summary>La carte QR + clé de l'onglet de réglages : l'une à côté de l'autre, prêtes à scanner.</summary>
    public static Border Card(ReadOnlySpan<byte> secret)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Image qr = QrImage(secret, "SyncKeyQr");
        qr.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(qr);
        Grid groups = GroupsGrid(secret, SheetParts.Label, SheetParts.Tertiary, Typo.Callout,
            (FontFamily)Application.Current.FindResource("MonoFont"));
        groups.Margin = new Thickness(18, 0, 0, 0);
        stack.Children.Add(groups);

        var card = new Border
        {
            Name = "SyncKeyCard",
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            Child = stack,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Mac.SheetGroup");
        return card;
    }

    /// <summary>Le secret dans le presse-papiers (effacé au bout de deux minutes), ou un bip si le
    /// presse-papiers le refuse.</summary>
    public static void Copy(ReadOnlySpan<byte> secret)
    {
        try
        {
            // The clipboard receives the same display string that is printed at the bottom of the
            // sheet, and it is cleared after two minutes.
            SecretClipboard.Copy(SyncKeyCode.DisplayString(secret).AsSpan(), TimeSpan.FromMinutes(2));
        }
        catch (ExternalException)
        {
            // ExternalException is what clipboard access throws when another process holds it, and
            // the beep is the only feedback.
            SystemSounds.Beep.Play();
        }
    }

    /// <summary>La feuille papier, à garder en lieu sûr ; un format A4 à 96 ppp sert de repli si
    /// l'imprimante ne donne pas sa zone imprimable.</summary>
    public static void Print(Window owner, ReadOnlySpan<byte> secret)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        // 793 × 1122 units is A4 at 96 dpi: 210 mm / 25.4 × 96 ≈ 793.7, and 297 mm gives ≈ 1122.5.
        // Each fallback applies on its own when the driver reports zero for that dimension.
        FrameworkElement page = PrintPage(secret,
            dialog.PrintableAreaWidth > 0 ? dialog.PrintableAreaWidth : 793,
            dialog.PrintableAreaHeight > 0 ? dialog.PrintableAreaHeight : 1122);
        try
        {
            // A cancellation during spooling is ignored, and other print system errors produce
            // only a beep.
            dialog.PrintVisual(page, L.T("Priritro - clé de synchronisation"));
        }
        catch (PrintingCanceledException)
        {
        }
        catch (PrintSystemException)
        {
            SystemSounds.Beep.Play();
        }
    }

    /// <summary>Papier clair et encre noire, quelle que soit l'apparence de l'application.</summary>
    private static FrameworkElement PrintPage(ReadOnlySpan<byte> secret, double width, double height)
    {
        // Fixed colours are used instead of theme resources, so a dark theme never reaches the
        // paper.
        Brush ink = Brushes.Black;
        Brush muted = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        Brush faint = new SolidColorBrush(Color.FromRgb(153, 153, 153));
        var font = (FontFamily)Application.Current.FindResource("UiFont");
        var mono = (FontFamily)Application.Current.FindResource("MonoFont");

        TextBlock PrintField(string text, double size, Brush brush, FontWeight? weight = null,
                             double top = 0, FontFamily? family = null) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontWeight = weight ?? FontWeights.Normal,
            FontFamily = family ?? font,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };

        // A 48-unit margin on both sides matches width - 96, so on a 793-unit page the content is
        // 697 units wide.
        var stack = new StackPanel
        {
            Margin = new Thickness(48),
            Width = width - 96,
        };
        stack.Children.Add(PrintField(L.T("Priritro - clé de synchronisation"), 24, ink, FontWeights.Bold));
        stack.Children.Add(PrintField(
            L.T("Gardez cette feuille en lieu sûr. Si vous perdez tous vos appareils, cette clé est le seul moyen de retrouver vos sessions, identifiants et réglages. Sans elle et sans vos appareils, personne ne peut les récupérer, pas même l'auteur d'Priritro."),
            14, ink, top: 18));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        row.Children.Add(QrImage(secret, "SyncKeyQr"));
        Grid groups = GroupsGrid(secret, ink, faint, 14, mono);
        groups.Margin = new Thickness(20, 0, 0, 0);
        row.Children.Add(groups);
        stack.Children.Add(new Border
        {
            Child = row,
            Padding = new Thickness(16),
            Margin = new Thickness(0, 18, 0, 0),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
        });

        stack.Children.Add(PrintField(
            L.T("Pour ajouter un ordinateur : Priritro › Réglages › Synchronisation › « J'ai déjà activé la synchro », puis tapez cette clé."),
            12, muted, top: 18));
        stack.Children.Add(PrintField(SyncKeyCode.DisplayString(secret), 12, ink, top: 18, family: mono));

        var page = new Border
        {
            Background = Brushes.White,
            Child = stack,
            Width = width,
            Height = height,
        };
        // Mise en page forcée avant l'impression : le visuel n'est jamais affiché à l'écran.
        page.Measure(new Size(width, height));
        page.Arrange(new Rect(0, 0, width, height));
        page.UpdateLayout();
        return page;
    }
}
