namespace Priritro.Core.Palette;

/// <summary>The selection state shared by every palette, kept free of UI types so every rule stays testable.
/// The view reads <see cref="Sections"/> and writes <see cref="Text"/>, <see cref="Select"/> and <see cref="Move"/>.</summary>
public sealed class PaletteModel
{
    /// <summary>
    /// Raised after every refresh, every Select that changes the id, and every Move over a
    /// non-empty list.
    /// </summary>
    public event System.Action? Changed;

    public PaletteModel(PaletteCatalog? catalog = null, string text = "")
    {
        // A null catalog becomes an empty one, which gives no sections and a null selection.
        Load(catalog ?? new PaletteCatalog(), text);
    }

    /// <summary>Replaces the catalog and the text in one refresh. Lets the palette reload off the UI thread.</summary>
    public void Load(PaletteCatalog catalog, string text)
    {
        _catalog = catalog;
        _text = text;
        // Refreshing always resets the highlight to the first row.
        Refresh();
    }

    public PaletteCatalog Catalog => _catalog;

    public string Text
    {
        get => _text;
        set
        {
            // Setting the same text skips the refresh, so the current highlight is kept.
            if (value == _text) return;
            _text = value;
            Refresh();
        }
    }

    private string _text = "";
    private PaletteCatalog _catalog = new();

    public IReadOnlyList<PaletteSection> Sections { get; private set; } = System.Array.Empty<PaletteSection>();
    public string? SelectedId { get; private set; }

    /// <summary>
    /// Rebuilt on each access, with sections flattened in their own order.
    /// </summary>
    public IReadOnlyList<PaletteRow> Rows => [.. Sections.SelectMany(static s => s.Rows)];

    /// <summary>
    /// Null when SelectedId matches no current row.
    /// </summary>
    public PaletteItem? SelectedItem => Rows.FirstOrDefault(r => r.Id == SelectedId)?.Item;

    public void Select(string id)
    {
        // The id is not checked against Rows. An unknown id makes SelectedItem null until the next
        // Move.
        if (id == SelectedId) return;
        SelectedId = id;
        Changed?.Invoke();
    }

    private void Refresh()
    {
        Sections = PaletteEngine.Sections(_text, _catalog);
        // Null when the search yields no rows.
        SelectedId = Rows.FirstOrDefault()?.Id;
        Changed?.Invoke();
    }

    /// <summary>Moves the highlight by <paramref name="delta"/> rows, wrapping around.</summary>
    public void Move(int delta)
    {
        var ids = Rows.Select(r => r.Id).ToList();
        // With no rows, nothing changes and Changed is not raised.
        if (ids.Count == 0) return;
        // A missing or stale selection jumps to the first row, whatever the delta.
        var index = SelectedId is null ? -1 : ids.IndexOf(SelectedId);
        // The double modulo keeps negative deltas in range. With 3 rows at index 0 and delta -1,
        // ((-1 % 3) + 3) % 3 = 2, so the highlight wraps to the last row.
        SelectedId = index < 0 ? ids[0] : ids[((index + delta) % ids.Count + ids.Count) % ids.Count];
        Changed?.Invoke();
    }
}
