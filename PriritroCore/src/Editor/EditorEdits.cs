namespace Priritro.Core.Editor;

/// <summary>
/// Replacement of a text range by its new content and the selection it leaves,
/// in character (UTF-16) offsets.
/// </summary>
public readonly record struct TextEdit(int Start, int Length, string Text, int SelectionStart, int SelectionLength);

/// <summary>Parameters of typing: tabulation width and mode, automatic indentation.</summary>
public readonly record struct TypingOptions(int TabWidth, bool InsertSpaces, bool AutoIndent)
{
    /// <summary>
    /// A zero or negative width still yields one space; a width of 4 gives four spaces.
    /// </summary>
    public string IndentUnit => InsertSpaces ? new string(' ', Math.Max(1, TabWidth)) : "\t";
}
