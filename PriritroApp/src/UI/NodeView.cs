using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

// =====================================================================
//  NodeView — l'élément unique du socle des listes latérales
//
//  Il y a UN seul type d'élément pour toutes les listes de la barre
//  latérale : Maison (sections Serveurs, Modèles, Terminaux), Équipe et
//  Favoris. Une "section" est une liste verticale d'éléments ;
//  l'application rend toutes les sections de la même façon.
//
//  NodeView porte l'IDENTITÉ (qui il est, où il va) et les propriétés
//  dérivées (LockVisibility, AlertVisibility, CountText, ToolTip…).
//  Ses couleurs viennent des ressources du thème.
// =====================================================================

/// <summary>En-tête d'une section, dessiné par le socle lui-même.</summary>
public sealed record SidebarHeader(
    string? Warning = null,   // avertissement (⚠ clignotant, clic) ; ex. chemin introuvable
    string? PlusHelp  = null, // … « Ajouter »
    string? MoreHelp  = null, // … « Rechercher & ajouter »
    bool     Buttons   = true,// ⚙
    string? Info      = null);// ⓘ Aide

/// <summary>Encadré contextuel.</summary>
public sealed record SidebarNote(
    string  Id,
    string  Text,
    string  Symbol,
    string? TintKey   = null, // ex. "Home.Secondary" / "Side.Hint"
    string? ToolTip   = null,
    bool    Dismissable = false, // ⊗ : l'utilisateur peut la fermer
    bool    IsAction    = false);// bouton cliquable

/// <summary>Une section = une liste verticale dans la colonne de gauche.</summary>
public sealed record SidebarSection(
    string                         Id,
    string                         Title,
    IReadOnlyList<SessionNode>     Nodes,
    string?                        EmptyHint  = null,
    string?                        RootFolder = null,
    SidebarHeader?                 Header     = null,
    IReadOnlyList<SidebarNote>?    Before     = null,
    IReadOnlyList<SidebarNote>?    After      = null,
    Func<SessionNode, RowDecor>?   Decorate   = null);

/// <summary>
///  Un élément dans l'UI : une instance par ligne de la liste latérale.<br/>
///  <para>
///  Son rôle est de reformuler un SessionNode sous forme de propriétés liables directement par XAML.
/// </para>
/// </summary>
public sealed class NodeView : INotifyPropertyChanged
{
    public const double IndentPerLevel = 13.0;
    bool _expanded;
    bool _dropTarget;
    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // Changer cette propriété notifie ChevronSymbol/ChevronWidth/ChevronHeight.
    public bool IsExpanded
    {
        get => _expanded;
        // The chevron properties have no backing field and are computed from _expanded, so their
        // names must be raised here too, or bindings keep showing the old arrow. Unlike
        // IsDropTarget, this raises even when the value is unchanged.
        set { _expanded = value; Raise("IsExpanded", "ChevronSymbol", "ChevronWidth", "ChevronHeight"); }
    }
    public const string TeamSectionPrefix = "team.";
    /// <summary>
    /// Ordinal prefix match, so an empty SectionId is never a team section.
    /// </summary>
    public bool IsTeam => SectionId.StartsWith(TeamSectionPrefix, StringComparison.Ordinal);

    // Identité dans l'arbre.
    public required RowKind Kind { get; init; }
    public required string Id { get; init; }
    public required string Name { get; init; }
    // La colonne source est portée par chaque ligne : Home liste
    // plusieurs sections (Serveurs/Modèles/Terminaux), l'arbre nécessaire
    // pour identifier une ligne doit donc inclure cette section.
    public string SectionId { get; init; } = "";
    public string NodeId { get; init; } = "";
    public string? FolderPath { get; init; }   // chemin complet (dossiers, racine, entrées)
    public Session? Session { get; init; }

    // Hiérarchie.
    public int Level { get; init; }
    public NodeView? Parent { get; init; }
    public List<NodeView> Children { get; } = new();
    public int Count { get; init; }            // nombre d'entrées (dossiers)

    // Décoration (fournie par la section).
    public RowDecor? Decor { get; init; }
    /// <summary>
    /// The section prefix keeps expansion state separate when the same NodeId appears in several
    /// sections. For example, SectionId "team.ops" and NodeId "a/b" give "team.ops|a/b".
    /// </summary>
    public string ExpandKey => SectionId + "|" + NodeId;
    public SidebarNote? Note { get; init; }
    public SidebarHeader? HeaderInfo { get; init; }

    // Type de rôle.
    public bool IsFolder     => Kind == RowKind.Folder;
    public bool IsHeader     => Kind == RowKind.Header;
    /// <summary>
    /// A header with a FolderPath is a root folder; a header without one is only a section title.
    /// </summary>
    public bool IsRoot       => Kind == RowKind.Header && FolderPath is not null;
    public bool IsSelectable => Kind is RowKind.Folder or RowKind.Session;
    public bool IsClickable  => Kind == RowKind.Action;   // encadré contextuel cliquable

    // Hauteur de ligne.
    public double RowHeight => Kind switch
    {
        RowKind.Header => 28,
        // un encadré = une carte à hauteur libre
        RowKind.Hint   => double.NaN,
        _              => 28
    };

    public double NoteFontSize => Kind == RowKind.Action ? Typo.Body : Typo.Callout;

    // La flèche d'un dossier se choisit une seule fois ici ;
    // les colonnes la reçoivent en propriété, sans repasser par SessionIcons.
    public string ChevronSymbol => IsExpanded ? "chevron.down" : "chevron.right";
    /// <summary>
    /// The same glyph is drawn in a swapped box: 7×4 when pointing down, 4×7 when pointing right.
    /// </summary>
    public double ChevronWidth  => IsExpanded ? 7 : 4;
    public double ChevronHeight => IsExpanded ? 4 : 7;

    // Retrait par niveau (0 à la racine).
    public Thickness Indent => new(Level * IndentPerLevel, 0, 0, 0);

    // Visibilité des propriétés dérivées du RowKind.
    public Visibility HeaderVisibility       => Kind == RowKind.Header ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HintVisibility         => Kind == RowKind.Hint ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ItemVisibility         => IsSelectable ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ChevronVisibility      => IsFolder ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CountVisibility        => IsFolder ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoteVisibility         => Kind is RowKind.Hint or RowKind.Action ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DismissVisibility      => Note is { Dismissable: true } ? Visibility.Visible : Visibility.Collapsed;

    // Pour un encadré (Note) :
    public string NoteSymbol     => Note?.Symbol ?? "";
    /// <summary>
    /// The note's own TintKey wins for the symbol only. NoteTextBrush ignores it and always follows
    /// the row kind.
    /// </summary>
    public Brush  NoteBrush      => AppTheme.Brush(Note?.TintKey
                                        ?? (Kind == RowKind.Action ? "Side.Label" : "Home.Secondary"));
    public Brush  NoteTextBrush  => AppTheme.Brush(Kind == RowKind.Action ? "Side.Label" : "Home.Secondary");

    // Pour un en-tête de section :
    public Visibility HeaderButtonsVisibility => HeaderInfo?.Buttons == true ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WarningVisibility       => HeaderInfo?.Warning is not null ? Visibility.Visible : Visibility.Collapsed;
    public string?     WarningTip             => HeaderInfo?.Warning;
    public Visibility InfoVisibility          => HeaderInfo?.Info is not null ? Visibility.Visible : Visibility.Collapsed;
    public string?     InfoTip                => HeaderInfo?.Info;
    public string?     PlusHelp               => HeaderInfo?.PlusHelp;
    public string?     MoreHelp               => HeaderInfo?.MoreHelp;

    // Pour un dossier :
    public Visibility LockVisibility => Decor?.Lock == true ? Visibility.Visible : Visibility.Collapsed;
    public string     AlertTip       => L.T("Une personne demande à rejoindre ce dossier.");
    public Visibility AlertVisibility => Decor?.Alert == true ? Visibility.Visible : Visibility.Collapsed;

    // Propriétés récupérées de RowDecor
    public string CountText => Decor?.Trailing ?? Count.ToString(CultureInfo.CurrentCulture);
    public string? Symbol =>
        Decor?.Symbol
        ?? (Session is not null
            ? SessionIcons.Symbol(Session)
            : "folder.fill");

    /// <summary>
    /// Fallback order: the decor's resource, used only if it resolves to a Color; then the
    /// session's tint; then the theme's "Side.Folder". Gold is used when that resource is missing
    /// or there is no Application.
    /// </summary>
    public Color Tint =>
        Decor?.TintKey is { } key && Application.Current?.TryFindResource(key) is Color c
            ? c
            : Session is not null
                ? SessionIcons.Tint(Session)
                : Application.Current?.TryFindResource("Side.Folder") is Color f ? f : Colors.Gold;

    public FontWeight Weight => IsFolder ? FontWeights.SemiBold : FontWeights.Normal;
    
    public string? ToolTip
    {
        get
        {
            // Une pastille d'état passe avant l'aide niveau encadré.
            if (Decor?.ToolTip is { } t) return t;
            if (Note?.ToolTip is { } nt) return nt;
            if (Session is not { } s) return null;
            string tip = $"{SessionTypeInfo.Label(s.Type)} - "
                       + (s.Username.Length == 0 ? "" : s.Username + "@") + s.Host;
            if (s.Port != SessionTypeInfo.DefaultPort(s.Type)) tip += ":" + s.Port;
            if (s.Type == SessionType.Ssh && s.Ssh.AgentForwarding) tip += L.T("\nAgent forwarding activé");
            return tip;
        }
    }

    // Surbrillance de la ligne cible d'un déplacement par glisser-déposer.
    public bool IsDropTarget
    {
        get => _dropTarget;
        // Returning early on the same value avoids a notification on every drag-over event while
        // the pointer stays on one row.
        set { if (_dropTarget == value) return; _dropTarget = value; Raise(nameof(IsDropTarget)); }
    }
}
