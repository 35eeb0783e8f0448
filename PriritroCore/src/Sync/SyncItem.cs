namespace Priritro.Core.Sync;

/// <summary>
/// One unit of replicated state. The Type/Id pair names the entity the item belongs to
/// (for example, type "password", id "office").
/// </summary>
/// <remarks>
/// Modified is the author's wall-clock time and Counter is the author's change counter.
/// Device identifies the authoring device. Deleted marks a tombstone, which carries no
/// Data. All properties use init instead of set.
/// </remarks>
public sealed record SyncItem
{
    /// <summary>Creates an item; a tombstone always drops its data.</summary>
    /// <param name="id">The id of the entity the item belongs to.</param>
    /// <param name="type">The type of the entity the item belongs to.</param>
    /// <param name="modified">The author's wall-clock time of the change.</param>
    /// <param name="counter">The author's counter at the change.</param>
    /// <param name="device">The authoring device.</param>
    /// <param name="deleted">Whether the item is a tombstone.</param>
    /// <param name="data">The item's data; ignored for a tombstone.</param>
    public SyncItem(string id, string type, long modified, ulong counter, string device, bool deleted = false, SyncValue? data = null)
    {
        // Id, Modified, Counter and Device are stored here but left out of SameContent, so copies
        // of one change written by different devices, or at different times, compare as the same
        // content.
        Id = id;
        Type = type;
        Modified = modified;
        Counter = counter;
        Device = device;
        Deleted = deleted;
        // A tombstone keeps no data, whatever the caller passes, so any two tombstones of the same
        // type always count as the same content in SameContent. For example, deleted true with
        // data set still yields Data null.
        Data = deleted ? null : data;
    }

    /// <summary>The id of the entity the item belongs to.</summary>
    public string Id { get; init; }

    /// <summary>The type of the entity the item belongs to.</summary>
    public string Type { get; init; }

    /// <summary>The author's wall-clock time of the change.</summary>
    public long Modified { get; init; }

    /// <summary>The author's counter at the change.</summary>
    public ulong Counter { get; init; }

    /// <summary>The authoring device.</summary>
    public string Device { get; init; }

    /// <summary>Whether the item is a tombstone.</summary>
    public bool Deleted { get; init; }

    /// <summary>The item's data; null for a tombstone.</summary>
    public SyncValue? Data { get; init; }

    /// <summary>
    /// Returns whether another item carries the same type, tombstone state and data: the
    /// same change, regardless of where it was authored or when.
    /// </summary>
    /// <param name="other">The item to compare against.</param>
    /// <returns>True when the item and the other agree on type, tombstone state and data.</returns>
    public bool SameContent(SyncItem other) =>
        Type == other.Type &&
        Deleted == other.Deleted &&
        System.Collections.Generic.EqualityComparer<SyncValue?>.Default.Equals(Data, other.Data);
}
