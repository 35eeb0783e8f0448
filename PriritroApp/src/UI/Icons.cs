/*
 * Maps icon names to glyph strings in the embedded icon font. IconText looks these constants up by
 * field name through reflection. It checks the same names against FilledNames to pick the filled
 * or the regular font face. Renaming a constant therefore changes the name that callers and
 * FilledNames must use.
 */
namespace Priritro.App.UI;

/// <summary>
/// Glyphes d'icônes de la police embarquée, rendus dans <see cref="IconText.Regular"/> ou
/// <see cref="IconText.Filled"/>.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each constant must stay public and static, because IconText.Glyph finds it by name with
    /// those binding flags and throws for an unknown name.
    /// </summary>
    public const string Session = "\uEE7B";
    public const string Tools = "\uF8C1";
    public const string Split = "\uF467";
    public const string Macros = "\uF66C";
    public const string Monitoring = "\uF4C8";
    public const string Lock = "\uE790";
    public const string Settings = "\uF6AA";
    public const string Help = "\uF648";
    public const string Heart = "\uF47E";
    public const string Star = "\uF719";
    public const string Folder = "\uF41D";
    public const string FolderOutline = "\uF419";
    public const string Home = "\uF481";
    public const string Add = "\uF10A";
    public const string Dismiss = "\uF368";
    public const string Search = "\uF690";
    public const string Flash = "\uE626";
    /// <summary>
    /// Console and ConsoleFilled hold the same string; only ConsoleFilled is in FilledNames, so the
    /// two differ solely in the font they are drawn with.
    /// </summary>
    public const string Console = "\uEE6F";
    public const string Desktop = "\uF35A";
    public const string ScreenShare = "\uEABB";
    public const string Cloud = "\uF2E5";
    public const string Plug = "\uE99A";
    public const string Globe = "\uF45B";
    public const string Cellular = "\uF272";
    public const string FolderSync = "\uE652";
    public const string Back = "\uF15C";
    public const string Forward = "\uF182";
    public const string Up = "\uF19C";
    public const string Refresh = "\uF13E";
    public const string Upload = "\uF1A5";
    public const string Download = "\uF151";
    /// <summary>
    /// Equal to Folder, but Folder is listed in FilledNames and FolderAdd is not, so the same glyph
    /// is drawn in the filled and the regular font respectively.
    /// </summary>
    public const string FolderAdd = "\uF41D";
    public const string Delete = "\uF34D";
    public const string Document = "\uF379";
    public const string Link = "\uF4E5";
    public const string Key = "\uF4B7";
    public const string Tunnel = "\uF18E";
    public const string Play = "\uF612";
    public const string Stop = "\uF773";
    public const string Warning = "\uF86A";
    public const string Checkmark = "\uF295";
    public const string Copy = "\uF32C";
    public const string Edit = "\uF3DE";
    public const string Chevron = "\uF2A1";
    public const string Keyboard = "\uF4B9";
    public const string Info = "\uF4A4";
    public const string Hourglass = "\uEF6C";
    public const string Palette = "\uF2F6";
    public const string ChatMultiple = "\uF8EB";
    public const string DataLine = "\uF343";

    /// <summary>
    /// These names are all in FilledNames, so they are always drawn in the filled face.
    /// </summary>
    public const string ConsoleFilled = "\uEE6F";
    public const string DocumentFilled = "\uE564";
    public const string KeyFilled = "\uF4C1";
    public const string ImportFilled = "\uE588";
    public const string InboxFilled = "\uE7C6";

    /// <summary>
    /// No Sym-prefixed name appears in FilledNames, so every one of them is rendered in the regular
    /// face.
    /// </summary>
    public const string SymServer = "\uF72C";
    /// <summary>
    /// A surrogate pair: two UTF-16 code units forming one character, so the string's Length is 2
    /// yet it draws as a single glyph.
    /// </summary>
    public const string SymExternalDrive = "\uDB80\uDF06";
    public const string SymInternalDrive = "\uF76C";
    public const string SymDatabase = "\uE467";
    public const string SymCpu = "\uF35C";
    public const string SymMemory = "\uE9F3";
    public const string SymBox = "\uE1BC";
    public const string SymCube = "\uF336";
    public const string SymCloudCheck = "\uE39A";
    public const string SymNetwork = "\uF58A";
    public const string SymRouter = "\uF679";
    public const string SymDesktopTower = "\uDB80\uDD1B";
    public const string SymLaptop = "\uF4C4";
    public const string SymTv = "\uEDC3";
    public const string SymPrinter = "\uF62B";
    public const string SymGamepad = "\uEEB9";
    public const string SymCamera = "\uF255";
    public const string SymAntenna = "\uF4F1";
    public const string SymBraces = "\uE1D6";
    public const string SymToolbox = "\uF82F";
    public const string SymWrenchScrewdriver = "\uEE88";
    /// <summary>
    /// Same string as Settings; both are rendered in the regular face.
    /// </summary>
    public const string SymGear = "\uF6AA";
    public const string SymBug = "\uE207";
    public const string SymBeaker = "\uF1D8";
    public const string SymShieldLock = "\uEAD1";
    public const string SymShield = "\uF6BF";
    public const string SymChart = "\uF340";
    public const string SymPulse = "\uE702";
    public const string SymArchive = "\uF13A";
    public const string SymMail = "\uF507";
    public const string SymBuilding = "\uF205";
    public const string SymBriefcase = "\uF1FD";
    public const string SymStar = "\uF710";
    public const string SymHeart = "\uF47A";
    public const string SymFlag = "\uF40C";
    public const string SymBookmark = "\uF1F6";
    public const string SymBolt = "\uE619";
    public const string SymFlame = "\uEF6A";
    public const string SymLeaf = "\uE75B";
    public const string SymDrop = "\uE591";
    public const string SymSnowflake = "\uF89C";
    public const string SymSun = "\uF8A2";
    public const string SymMoon = "\uF87E";
    public const string SymSparkles = "\uEB34";
    /// <summary>
    /// FilledNames holds field names produced by nameof, not glyph strings. Lookups compare the
    /// kind name with the default string comparer, which is case-sensitive. It contains 17 entries.
    /// </summary>
    public const string SymPaw = "\uDB81\uDF84";

    /// <summary>Les icônes à rendre dans la police pleine.</summary>
    public static readonly HashSet<string> FilledNames =
    [
        nameof(Split), nameof(Macros), nameof(Help), nameof(Heart), nameof(Star), nameof(Folder),
        nameof(Flash), nameof(Play), nameof(Stop), nameof(Hourglass), nameof(Palette), nameof(ChatMultiple),
        nameof(ConsoleFilled), nameof(DocumentFilled), nameof(KeyFilled), nameof(ImportFilled),
        nameof(InboxFilled)
    ];
}
