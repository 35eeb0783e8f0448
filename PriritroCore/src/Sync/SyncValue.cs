/*
 * Holds a JSON value as one of seven kinds in an immutable node, and converts it to and from UTF-8
 * bytes. Parse walks a Utf8JsonReader recursively through Read, building lists for arrays and
 * ordinal dictionaries for objects. Write and ToBytes emit object members in ordinal key order, so
 * two equal documents serialize to the same bytes whatever their member order. Equality and
 * hashing treat Int and Double as one numeric space, so Int(5) equals Double(5.0) and both hash
 * alike.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Priritro.Core.Sync;

/// <summary>
/// Immutable, language-neutral JSON-compatible document model.
/// </summary>
public sealed class SyncValue : IEquatable<SyncValue>
{
    public static readonly SyncValue Null = new(Kind.Null, null);

    public enum Kind
    {
        Null,
        Bool,
        Int,
        Double,
        String,
        Array,
        Object,
    }

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        SkipValidation = false,
    };

    /// <summary>
    /// Boxed bool, long, double or string, a List for arrays or a Dictionary for objects; which one
    /// is fixed by Type, and every cast below relies on that pairing.
    /// </summary>
    private readonly object? _value;

    public Kind Type { get; }

    private SyncValue(Kind kind, object? value)
    {
        Type = kind;
        _value = value;
    }

    public static SyncValue Of(bool value) => new(Kind.Bool, value);

    public static SyncValue Of(long value) => new(Kind.Int, value);

    public static SyncValue Of(double value) => new(Kind.Double, value);

    public static SyncValue Of(string value) => new(Kind.String, value);

    /// <summary>
    /// ToList builds a new list, so later changes to the caller's collection do not reach this
    /// node.
    /// </summary>
    public static SyncValue Of(IEnumerable<SyncValue> items) => new(Kind.Array, items.ToList());

    /// <summary>
    /// The dictionary constructor throws on a duplicate key, so Object("a", x), ("a", y) fails
    /// rather than keeping one.
    /// </summary>
    public static SyncValue Of(IEnumerable<KeyValuePair<string, SyncValue>> fields) =>
        new(Kind.Object, new Dictionary<string, SyncValue>(fields, StringComparer.Ordinal));

    public static SyncValue Object(params (string Name, SyncValue Value)[] fields) =>
        Of(fields.Select(f => new KeyValuePair<string, SyncValue>(f.Name, f.Value)));

    public bool IsObject => Type == Kind.Object;

    public string? AsString => Type == Kind.String ? (string?)_value : null;

    public bool? AsBool => Type == Kind.Bool ? (bool?)_value : null;

    public long? AsInt => Type == Kind.Int ? (long?)_value : null;

    /// <summary>
    /// Int values are widened to double, so longs beyond 2^53 come back rounded, e.g.
    /// 9007199254740993 yields 9007199254740992.
    /// </summary>
    public double? AsNumber =>
        Type switch
        {
            Kind.Int => (long)_value!,
            Kind.Double => (double)_value!,
            _ => null,
        };

    public IReadOnlyList<SyncValue>? AsArray => Type == Kind.Array ? (List<SyncValue>)_value! : null;

    public IReadOnlyDictionary<string, SyncValue>? AsObject =>
        Type == Kind.Object ? (Dictionary<string, SyncValue>)_value! : null;

    /// <summary>
    /// Returns C# null both for a missing key and for a non-object node; a member holding JSON null
    /// returns the Null singleton instead.
    /// </summary>
    public SyncValue? this[string key] =>
        AsObject is { } obj && obj.TryGetValue(key, out var value) ? value : null;

    /// <summary>Parses a JSON document. Object member order is not preserved.</summary>
    public static SyncValue Parse(ReadOnlySpan<byte> json)
    {
        // Nesting deeper than 64 levels makes the reader throw before Read recurses further.
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64,
        });
        if (!reader.Read())
        {
            throw new JsonException("JSON vide.");
        }
        var result = Read(ref reader);
        // A second successful Read means more content follows the root value.
        if (reader.Read())
        {
            throw new JsonException("Texte après la valeur.");
        }
        return result;
    }

    /// <summary>
    /// Expects the reader positioned on the value's first token and leaves it on that value's last
    /// token, which lets the array and object loops below resume with their own Read.
    /// </summary>
    private static SyncValue Read(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return Null;
            case JsonTokenType.True:
                return Of(true);
            case JsonTokenType.False:
                return Of(false);
            case JsonTokenType.String:
                return Of(reader.GetString()!);
            case JsonTokenType.Number:
                // Integers keep their exact type. Fractions and floating forms are stored as
                // doubles and canonicalized when re-serialized.
                return reader.TryGetInt64(out var integer)
                    ? Of(integer)
                    : reader.GetDouble() is var f && double.IsFinite(f)
                        ? Of(f)
                        : throw new JsonException("Nombre hors limites.");
            case JsonTokenType.StartArray:
                var items = new List<SyncValue>();
                // Each nested Read consumes a whole child container, so the next Read here lands
                // on the following element or the closing bracket.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    items.Add(Read(ref reader));
                }
                return Of(items);
            case JsonTokenType.StartObject:
                var members = new Dictionary<string, SyncValue>(StringComparer.Ordinal);
                // The loop ends on EndObject; a repeated member name overwrites, so the last
                // occurrence wins.
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    var name = reader.GetString()!;
                    reader.Read();
                    members[name] = Read(ref reader);
                }
                return Of(members);
            default:
                throw new JsonException("Jeton JSON inattendu.");
        }
    }

    /// <summary>Serializes with sorted object members.</summary>
    public byte[] ToBytes()
    {
        // The writer is disposed in the inner block so it flushes into the stream before ToArray
        // copies the bytes.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            Write(writer);
        }
        return stream.ToArray();
    }

    public void Write(Utf8JsonWriter writer)
    {
        switch (Type)
        {
            case Kind.Null:
                writer.WriteNullValue();
                return;
            case Kind.Bool:
                writer.WriteBooleanValue((bool)_value!);
                return;
            case Kind.Int:
                writer.WriteNumberValue((long)_value!);
                return;
            case Kind.Double:
                // Doubles are written in shortest round-trip form, so an input of 1.50 comes back
                // as 1.5.
                writer.WriteNumberValue((double)_value!);
                return;
            case Kind.String:
                writer.WriteStringValue((string)_value!);
                return;
            case Kind.Array:
                writer.WriteStartArray();
                foreach (var item in (List<SyncValue>)_value!)
                {
                    item.Write(writer);
                }
                writer.WriteEndArray();
                return;
            // Only Object remains here, since every other kind returns above.
            default:
                writer.WriteStartObject();
                // Ordinal sorting makes the byte output independent of dictionary enumeration
                // order.
                foreach (var member in ((Dictionary<string, SyncValue>)_value!).OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(member.Key);
                    member.Value.Write(writer);
                }
                writer.WriteEndObject();
                return;
        }
    }

    /// <summary>
    /// Lets callers build their own Utf8JsonWriter with the same escaping as ToBytes.
    /// </summary>
    public static JsonWriterOptions Options => WriterOptions;

    public bool Equals(SyncValue? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Int(5) must equal Double(5) so values round-tripped through another runtime compare
        // equal regardless of how their serializer chose to write numbers.
        var leftIsNumber = Type is Kind.Int or Kind.Double;
        var rightIsNumber = other.Type is Kind.Int or Kind.Double;
        if (leftIsNumber && rightIsNumber)
        {
            return AsNumber == other.AsNumber;
        }
        if (Type != other.Type)
        {
            return false;
        }

        switch (Type)
        {
            case Kind.Null:
                return true;
            case Kind.Bool:
                return (bool)_value! == (bool)other._value!;
            case Kind.String:
                return string.Equals((string)_value!, (string)other._value!, StringComparison.Ordinal);
            case Kind.Array:
                var left = (List<SyncValue>)_value!;
                var right = (List<SyncValue>)other._value!;
                // Arrays compare element by element in order; objects below compare by key lookup,
                // so member order is ignored.
                return left.Count == right.Count && left.Zip(right).All(p => p.First.Equals(p.Second));
            default:
                var leftMembers = (Dictionary<string, SyncValue>)_value!;
                var rightMembers = (Dictionary<string, SyncValue>)other._value!;
                return leftMembers.Count == rightMembers.Count
                    && leftMembers.All(p => rightMembers.TryGetValue(p.Key, out var v) && p.Value.Equals(v));
        }
    }

    public override bool Equals(object? obj) => Equals(obj as SyncValue);

    /// <summary>
    /// Numbers hash through their double value, keeping Int(5) and Double(5.0) in one bucket as
    /// Equals requires. Arrays fold hashes in order, while objects combine with XOR so member order
    /// does not change the result. String hashes are randomized per process, so these values must
    /// not be stored.
    /// </summary>
    public override int GetHashCode() =>
        Type switch
        {
            Kind.Null => 0,
            Kind.Bool => (bool)_value! ? 1 : 2,
            Kind.Int or Kind.Double => AsNumber!.Value.GetHashCode(),
            Kind.String => ((string)_value!).GetHashCode(StringComparison.Ordinal),
            Kind.Array => ((List<SyncValue>)_value!).Aggregate(17, (h, v) => h * 31 + v.GetHashCode()),
            _ => ((Dictionary<string, SyncValue>)_value!).Aggregate(
                19,
                (h, p) => h ^ (p.Key.GetHashCode(StringComparison.Ordinal) * 31 + p.Value.GetHashCode())),
        };

    /// <summary>
    /// Shows only the kind, never the content.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"SyncValue({Type})");
}
