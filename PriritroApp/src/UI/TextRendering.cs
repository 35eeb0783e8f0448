using System.Windows;
using System.Windows.Media;

namespace Priritro.App.UI;

/// <summary>
/// How text is drawn across the app: the modes go into the application resources under
/// "Ui.TextFormattingMode" and "Ui.TextRenderingMode", which popups read, and become the default of
/// every window.
/// </summary>
public static class TextRendering
{
    public static void Start(Application app)
    {
        app.Resources["Ui.TextFormattingMode"] = TextFormattingMode.Ideal;
        app.Resources["Ui.TextRenderingMode"] = TextRenderingMode.ClearType;
        TextOptions.TextRenderingModeProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(TextRenderingMode.ClearType, FrameworkPropertyMetadataOptions.Inherits));
    }
}
