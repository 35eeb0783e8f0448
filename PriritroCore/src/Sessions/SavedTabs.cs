using System.Text.Json;
using Priritro.Core.Vault;

namespace Priritro.Core.Sessions;

/// Un rang des onglets enregistrés : la session de l'onglet, ou null pour un onglet sans session.
public sealed record SavedTab(Session? Session);

/// Les onglets à rouvrir au démarrage, conservés ensemble en un seul élément du coffre.
public sealed class SavedTabs
{
    public List<SavedTab> Tabs { get; } = [];
    public int? Selected { get; set; }

    /// Identifiant de l'élément de coffre qui les contient.
    public static readonly Guid ItemId = Guid.Parse("00000000-0000-4000-8000-00000000E0E2");

    public const string ItemKind = "openTabs";
    public const int MaxTabs = 64;

    /// Rassemble les sessions des onglets, dans l'ordre affiché, et l'index de l'onglet choisi.
    /// Les onglets VNC et les shells dont la session n'est pas enregistrée sont sautés.
    public static SavedTabs Collect(IEnumerable<(Session? Session, bool Selected)> tabs, Func<Guid, bool> isStored)
    {
        var saved = new SavedTabs();
        foreach ((Session? session, bool selected) in tabs)
        {
            // VNC tabs are always skipped; a shell tab is kept only when its session is stored; a
            // tab without a session stays as an empty row.
            SavedTab? tab = session switch
            {
                { Type: SessionType.Vnc } => null,
                { Type: SessionType.Shell } s when !isStored(s.Id) => null,
                { } => new SavedTab(session),
                _ => new SavedTab(null),
            };
            if (tab is null) continue;
            // Taken before Add, so the index counts kept tabs only, not the position in the input.
            if (selected) saved.Selected = saved.Tabs.Count;
            saved.Tabs.Add(tab);
        }
        return saved;
    }

    /// Sessions à rouvrir, une par onglet : la session enregistrée du même identifiant si elle existe,
    /// sinon la copie conservée ; null pour un onglet sans session.
    public IReadOnlyList<Session?> ToOpen(Func<Guid, Session?> stored)
    {
        var list = new List<Session?>();
        // The stored session wins over the saved copy, so edits made since saving apply.
        list.AddRange(Tabs.Select(t => t.Session is { } session ? (stored(session.Id) ?? session).Clone() : null));
        return list.AsReadOnly();
    }

    /// Copie sans les onglets dont la session a été supprimée ; la sélection suit son onglet.
    public SavedTabs WithoutDeleted(Func<Guid, bool> isDeleted)
    {
        var kept = new SavedTabs();
        for (int i = 0; i < Tabs.Count; i++)
        {
            Session? session = Tabs[i].Session;
            // Rows without a session are never dropped here.
            if (session is not null && isDeleted(session.Id)) continue;
            // If the selected tab is dropped, Selected stays null.
            if (Selected == i) kept.Selected = kept.Tabs.Count;
            kept.Tabs.Add(Tabs[i]);
        }
        return kept;
    }

    public byte[] ToJson()
    {
        using var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteStartArray("tabs");
        foreach (SavedTab tab in Tabs)
        {
            writer.WriteStartObject();
            if (tab.Session is { } session)
            {
                writer.WritePropertyName("session");
                writer.WriteRawValue(session.ToJson(), skipInputValidation: true);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Omitted when nothing is selected; FromJson then leaves Selected null.
        if (Selected is { } selected) writer.WriteNumber("selected", selected);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// Analyse la forme persistée ; une rangée mal formée est sautée et l'index de sélection suit
    /// la rangée choisie pour que la session sélectionnée reste la bonne.
    public static SavedTabs FromJson(ReadOnlySpan<byte> json)
    {
        // JsonDocument.Parse needs ReadOnlyMemory, and the document keeps reading that memory
        // while it is alive.
        byte[] copy = json.ToArray();
        using var document = JsonDocument.Parse(copy, new JsonDocumentOptions { MaxDepth = MaxTabs });
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("tabs", out JsonElement tabs) || tabs.ValueKind != JsonValueKind.Array)
            throw new JsonException("Onglets : objet avec « tabs » attendu.");
        // A missing, non-numeric or out-of-range "selected" means no selection.
        int? selected = root.TryGetProperty("selected", out var selectedElement)
            && selectedElement.ValueKind == JsonValueKind.Number
            && selectedElement.TryGetInt32(out int value) ? value : null;
        var result = new SavedTabs();
        int index = 0;
        foreach (JsonElement element in tabs.EnumerateArray())
        {
            // Rows past the 64th are ignored, a selected one included.
            if (result.Tabs.Count >= MaxTabs) break;
            // Counts every row, skipped or not, because "selected" indexes the array as written:
            // selected 2 with row 1 unreadable becomes Selected 1.
            int current = index++;
            if (element.ValueKind != JsonValueKind.Object) continue;
            SavedTab tab;
            // No "session" property, or a null one, is a tab without session.
            if (!element.TryGetProperty("session", out var embedded) || embedded.ValueKind == JsonValueKind.Null)
                tab = new SavedTab(null);
            else
            {
                // A row whose session fails to parse is dropped instead of failing the whole load.
                try { tab = new SavedTab(Session.FromJson(System.Text.Encoding.UTF8.GetBytes(embedded.GetRawText()))); }
                catch (Exception e) when (e is JsonException or FormatException or ArgumentException or InvalidOperationException) { continue; }
            }
            if (selected == current) result.Selected = result.Tabs.Count;
            result.Tabs.Add(tab);
        }
        return result;
    }

    public static SavedTabs? Load(Vault.Vault vault)
    {
        VaultItem? item = vault.Contents.Get(ItemKind, ItemId);
        if (item is not { Deleted: false, Data: { } data }) return null;
        // Damaged data reads as no saved tabs.
        try { return FromJson(data.ReadOnlySpan); }
        catch (JsonException) { return null; }
    }

    /// L'ensemble va en un seul élément de coffre. Retourne false — et ne sauvegarde rien — tant que
    /// le contenu n'a pas changé.
    public bool Save(Vault.Vault vault, TimeProvider? clock = null)
    {
        byte[] encoded = ToJson();
        VaultItem? existing = vault.Contents.Get(ItemKind, ItemId);
        // Unchanged bytes skip both the Put and the vault save.
        if (existing is { Deleted: false, Data: { } data } && data.ReadOnlySpan.SequenceEqual(encoded))
            return false;
        vault.Contents.Put(new VaultItem { Id = ItemId, Kind = ItemKind, Modified = (clock ?? TimeProvider.System).GetUtcNow(), Data = SecretBuffer.CopyOf(encoded) });
        vault.Save();
        return true;
    }

    public static bool Clear(Vault.Vault vault, TimeProvider? clock = null)
    {
        // False when no live item exists; nothing is saved then.
        if (vault.Contents.Get(ItemKind, ItemId) is not { Deleted: false }) return false;
        vault.Contents.Delete(ItemKind, ItemId, (clock ?? TimeProvider.System).GetUtcNow());
        vault.Save();
        return true;
    }
}
