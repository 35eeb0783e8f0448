/*
 * Holds the vault's decrypted items and converts them to and from the JSON payload that the vault
 * encrypts as a whole. Items are keyed by kind and id. Put replaces an entry and disposes the data
 * it held. Delete swaps in a tombstone instead of removing the key, so the deletion is still
 * written out by Serialize. Deserialize copies each item's raw data slice into its own
 * SecretBuffer, and disposing the contents disposes every item.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Priritro.Core.Localization;

namespace Priritro.Core.Vault;

/// <summary>
/// A content item. Everything is opaque to the container: <see cref="Kind"/> lets each feature
/// interpret <see cref="Data"/> without the vault knowing anything about it. Item names are
/// encrypted like the rest of the contents.
/// </summary>
public sealed class VaultItem : IDisposable
{
    public required Guid Id { get; init; }

    /// <summary>Identifier of the feature that owns the item.</summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Round-trips only to whole seconds in UTC, because FormatDate drops fractions of a second.
    /// </summary>
    public required DateTimeOffset Modified { get; init; }

    /// <summary>Tombstone: <see cref="Data"/> is dropped.</summary>
    public bool Deleted { get; init; }

    /// <summary>Item payload: raw JSON, serialized as-is. Null on a tombstone.</summary>
    public SecretBuffer? Data { get; init; }

    /// <summary>
    /// Only the payload buffer holds secret bytes; tombstones have nothing to release.
    /// </summary>
    public void Dispose() => Data?.Dispose();
}

/// <summary>
/// The encrypted part of the vault: a set of items of every kind, serialized as JSON and encrypted
/// as a whole (including names and sizes).
/// </summary>
public sealed class VaultContents : IDisposable
{
    /// <summary>
    /// Deserialize rejects any other value, including a payload with no "format" property at all.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>Safety limit against an invented huge length.</summary>
    public const int MaxPayloadLength = 64 * 1024 * 1024;

    /// <summary>
    /// Keyed by the pair, so the same Guid under two different kinds makes two separate entries.
    /// </summary>
    private readonly Dictionary<(string Kind, Guid Id), VaultItem> _items = new();

    /// <summary>
    /// Includes tombstones; use Live to skip them.
    /// </summary>
    public IReadOnlyCollection<VaultItem> Items => _items.Values;

    /// <summary>Items of a kind, tombstones excluded.</summary>
    public IEnumerable<VaultItem> Live(string kind)
    {
        return _items.Values.Where(i => i.Kind == kind && !i.Deleted);
    }

    public VaultItem? Get(string kind, Guid id)
    {
        // Returns tombstones as well; null means the pair was never stored.
        return _items.GetValueOrDefault((kind, id));
    }

    public void Put(VaultItem item)
    {
        var key = (item.Kind, item.Id);
        // The reference check matters when the same instance is put again: disposing it would
        // leave the stored item pointing at a freed buffer.
        if (_items.Remove(key, out var replaced) && !ReferenceEquals(replaced, item))
        {
            replaced.Dispose();
        }
        _items[key] = item;
    }

    /// <summary>Tombstone over whatever is there; no-op if the item is unknown.</summary>
    public void Delete(string kind, Guid id, DateTimeOffset when)
    {
        if (!_items.ContainsKey((kind, id)))
        {
            return;
        }
        // Put disposes the previous item's data, so the payload does not stay in memory after a
        // delete.
        Put(new VaultItem { Id = id, Kind = kind, Modified = when, Deleted = true });
    }

    /// <summary>Plaintext JSON of the contents, in a zeroing buffer (sensitive data).</summary>
    public SecretBuffer Serialize()
    {
        // The writer's scratch memory is zeroed when disposed; ToSecretBuffer copies the result
        // out first.
        using var buffer = new ZeroingBufferWriter(4096);
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { SkipValidation = false }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", FormatVersion);
            writer.WriteStartArray("items");
            // Sorting by kind (ordinal), then by id, makes the output independent of dictionary
            // order, so equal contents serialize to equal bytes.
            foreach (var item in _items.Values.OrderBy(i => i.Kind, StringComparer.Ordinal).ThenBy(i => i.Id))
            {
                writer.WriteStartObject();
                writer.WriteString("id", item.Id.ToString("D").ToUpperInvariant());
                writer.WriteString("kind", item.Kind);
                writer.WriteString("modified", FormatDate(item.Modified));
                writer.WriteBoolean("deleted", item.Deleted);
                // A tombstone never writes "data", even if an item was built with both Deleted and
                // Data set.
                if (item.Data is { } data && !item.Deleted)
                {
                    writer.WritePropertyName("data");
                    // With validation on, the stored data must be exactly one well-formed JSON
                    // value, or the writer throws.
                    writer.WriteRawValue(data.ReadOnlySpan, skipInputValidation: false);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return buffer.ToSecretBuffer();
    }

    /// <summary>Rebuilds the contents from their JSON (the source document stays with the caller).</summary>
    public static VaultContents Deserialize(ReadOnlySpan<byte> json)
    {
        // Checked before any parsing, so an oversized payload (above 64 MiB) allocates nothing.
        if (json.Length > MaxPayloadLength)
        {
            throw new InvalidDataException(L.T("Contenu du coffre trop gros."));
        }
        var contents = new VaultContents();
        try
        {
            var reader = new Utf8JsonReader(json, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 64 });
            Expect(ref reader, JsonTokenType.StartObject);
            int? format = null;
            // Properties may come in any order; the format is only checked after the loop.
            while (Next(ref reader) == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("format"u8))
                {
                    Next(ref reader);
                    // A non-number value makes GetInt32 throw InvalidOperationException, which is
                    // turned into InvalidDataException below.
                    format = reader.GetInt32();
                }
                else if (reader.ValueTextEquals("items"u8))
                {
                    Expect(ref reader, JsonTokenType.StartArray);
                    while (Next(ref reader) == JsonTokenType.StartObject)
                    {
                        // Goes through Put, so a later duplicate (kind, id) replaces and disposes
                        // an earlier one.
                        contents.Put(ReadItem(ref reader, json));
                    }
                    // Reached when the array holds something other than an object, such as a bare
                    // number.
                    if (reader.TokenType != JsonTokenType.EndArray)
                    {
                        throw new InvalidDataException(L.T("Liste d'éléments mal formée."));
                    }
                }
                else
                {
                    // Next moves onto the value; Skip then passes over a whole nested object or
                    // array.
                    Next(ref reader);
                    reader.Skip();
                }
            }
            if (format is not FormatVersion)
            {
                throw new InvalidDataException(L.F("Contenu de coffre au format %lld inconnu.", format?.ToString(CultureInfo.InvariantCulture) ?? "?"));
            }
            return contents;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // Frees the buffers of the items already read before the error.
            contents.Dispose();
            throw new InvalidDataException(L.T("Contenu du coffre illisible."), ex);
        }
        catch
        {
            contents.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Called with the reader on an item's StartObject; returns with the reader on that item's
    /// EndObject.
    /// </summary>
    private static VaultItem ReadItem(ref Utf8JsonReader reader, ReadOnlySpan<byte> json)
    {
        Guid? id = null;
        string? kind = null;
        DateTimeOffset? modified = null;
        var deleted = false;
        SecretBuffer? data = null;
        try
        {
            while (Next(ref reader) == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("id"u8))
                {
                    Next(ref reader);
                    id = Guid.Parse(reader.GetString()!);
                }
                else if (reader.ValueTextEquals("kind"u8))
                {
                    Next(ref reader);
                    kind = reader.GetString();
                }
                else if (reader.ValueTextEquals("modified"u8))
                {
                    Next(ref reader);
                    modified = ParseDate(reader.GetString()!);
                }
                else if (reader.ValueTextEquals("deleted"u8))
                {
                    Next(ref reader);
                    deleted = reader.GetBoolean();
                }
                else if (reader.ValueTextEquals("data"u8))
                {
                    Next(ref reader);
                    if (reader.TokenType != JsonTokenType.Null)
                    {
                        // The value starts at TokenStartIndex and ends at BytesConsumed once it is
                        // skipped: an object starting at offset 100 that is 7 bytes long gives end
                        // 107 and a slice of 7 bytes. The int casts fit because of the 64 MiB
                        // limit.
                        var start = (int)reader.TokenStartIndex;
                        reader.Skip();
                        var end = (int)reader.BytesConsumed;
                        // If "data" appears twice, the earlier copy is freed and the last one
                        // wins.
                        data?.Dispose();
                        data = SecretBuffer.CopyOf(json.Slice(start, end - start));
                    }
                }
                else
                {
                    Next(ref reader);
                    reader.Skip();
                }
            }
            // An empty kind counts as missing.
            if (id is null || string.IsNullOrEmpty(kind) || modified is null)
            {
                throw new InvalidDataException(L.T("Élément du coffre incomplet (id, kind, modified)."));
            }
            if (!deleted && data is null)
            {
                throw new InvalidDataException(L.T("Élément du coffre sans données."));
            }
            var item = new VaultItem { Id = id.Value, Kind = kind, Modified = modified.Value, Deleted = deleted, Data = deleted ? null : data };
            if (deleted)
            {
                // A tombstone keeps no payload, even when the JSON carried one.
                data?.Dispose();
            }
            // Cleared so the finally block does not free the buffer that the item now owns.
            data = null; // ownership transferred to the item
            return item;
        }
        finally
        {
            // On any failure, frees the copy made for the "data" property.
            data?.Dispose();
        }
    }

    public static string FormatDate(DateTimeOffset date)
    {
        // Always UTC with a literal Z and no fractional seconds, for example "…T14:05:09Z".
        return date.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
    }

    public static DateTimeOffset ParseDate(string text)
    {
        // Text without an offset is taken as UTC; the result is converted to UTC.
        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    private static JsonTokenType Next(ref Utf8JsonReader reader)
    {
        // Read returns false only when the input ends, so a cut-off payload is reported as
        // truncated.
        if (!reader.Read())
        {
            throw new InvalidDataException(L.T("Contenu du coffre tronqué."));
        }
        return reader.TokenType;
    }

    private static void Expect(ref Utf8JsonReader reader, JsonTokenType type)
    {
        if (Next(ref reader) != type)
        {
            throw new InvalidDataException(L.T("Contenu du coffre mal formé."));
        }
    }

    public void Dispose()
    {
        foreach (var item in _items.Values)
        {
            item.Dispose();
        }
        _items.Clear();
    }
}
