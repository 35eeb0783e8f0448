namespace Priritro.Core.Editor;

/// <summary>Sorte d'un jeton de coloration ; chaque thème de <see cref="EditorThemes"/> donne une couleur à chacune.</summary>
public enum TokenKind
{
    Keyword,
    String,
    Comment,
    Number,
    Function,
    Type,
    Variable,
    Property,
    Attribute,
    Tag,
    Error,
    Warning,
}
