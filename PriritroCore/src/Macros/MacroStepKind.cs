namespace Priritro.Core.Macros;

/// <summary>Sorte d'étape d'une macro : du texte à envoyer, ou une pause.</summary>
public enum MacroStepKind
{
    Text,
    Sleep,
}
