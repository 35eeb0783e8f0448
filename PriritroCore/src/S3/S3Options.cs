using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.S3;

using static Priritro.Core.Localization.L;

/// <summary>Libelles des modes d'adressage.</summary>
public static class S3AddressingInfo
{
    /// <summary>
    /// Any value other than Path or VirtualHosted, including Auto and undefined ones, gets the
    /// automatic label.
    /// </summary>
    public static string Label(this S3Addressing addressing) => addressing switch
    {
        S3Addressing.Path => T("Dans le chemin (MinIO, la plupart des NAS)"),
        S3Addressing.VirtualHosted => T("Sous-domaine du bucket (AWS, Scaleway…)"),
        _ => T("Automatique"),
    };
}

/// <summary>Specifiques de la connexion S3, stockees dans la connexion comme les autres protocoles.</summary>
public sealed class S3Options
{
    /// <summary>Region de signature ; us-east-1 pour les serveurs self-hosted.</summary>
    [JsonPropertyName("region")]
    public string Region { get; set; } = "us-east-1";

    /// <summary>Connexion en HTTPS.</summary>
    [JsonPropertyName("secure")]
    public bool Secure { get; set; } = true;

    [JsonPropertyName("addressing")]
    public S3Addressing Addressing { get; set; }

    /// <summary>Chemin de depart ; vide couvre le compte entier.</summary>
    [JsonPropertyName("bucket")]
    public string Bucket { get; set; } = "";

    /// <summary>Cles inconnues, conservees telles quelles.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public S3Options Clone()
    {
        // The shallow copy shares only strings and bools; Extra is copied so edits to one
        // instance's unknown keys do not reach the other.
        var clone = (S3Options)MemberwiseClone();
        clone.Extra = Extra == null ? null : new Dictionary<string, JsonElement>(Extra);
        return clone;
    }

    /// <summary>Relecture tolerante : valeurs absentes ou de mauvais type gardent leur defaut.</summary>
    public static S3Options FromJson(JsonElement element)
    {
        var result = new S3Options();
        if (element.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var item in element.EnumerateObject())
        {
            switch (item.Name)
            {
                case "region" when item.Value.ValueKind == JsonValueKind.String:
                    result.Region = item.Value.GetString()!;
                    break;
                case "secure" when item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                    result.Secure = item.Value.GetBoolean();
                    break;
                case "addressing" when item.Value.ValueKind == JsonValueKind.String:
                    result.Addressing = item.Value.GetString() switch
                    {
                        "path" => S3Addressing.Path,
                        "virtualHosted" => S3Addressing.VirtualHosted,
                        _ => S3Addressing.Auto,
                    };
                    break;
                case "bucket" when item.Value.ValueKind == JsonValueKind.String:
                    result.Bucket = item.Value.GetString()!;
                    break;
                // A known key with the wrong type falls here and is dropped rather than kept in
                // Extra, so it cannot be written back beside the typed property.
                case "region" or "secure" or "addressing" or "bucket":
                    break;
                default:
                    (result.Extra ??= [])[item.Name] = item.Value.Clone();
                    break;
            }
        }
        return result;
    }

    public JsonElement ToJson() => JsonSerializer.SerializeToElement(this);

    /// <summary>Chaines de region SigV4 : minuscules, chiffres et tirets.</summary>
    public static bool IsValidRegion(string value) => value.Length is > 0 and <= 40
        && value.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    /// <summary>Chemin de depart d'un profil bucket ; vide couvre le compte entier.</summary>
    public static bool IsValidBucketPath(string value)
    {
        // Leading and trailing slashes are ignored: "/photos/2024/" is checked as "photos/2024".
        var path = value.Trim('/');
        // A doubled slash would produce an empty segment, so it is rejected. The 1024 limit counts
        // UTF-8 bytes, not characters.
        if (System.Text.Encoding.UTF8.GetByteCount(path) > 1024 || path.Contains("//", StringComparison.Ordinal))
            return false;
        if (path.Length == 0)
            return true;
        var segments = path.Split('/');
        // The first segment must be a bucket name. Later segments only exclude "." and "..", and
        // any control character.
        return IsValidBucketName(segments[0]) && segments.Skip(1).All(p => p is not (".." or ".") && !p.Any(char.IsControl));
    }

    /// <summary>Noms de bucket communs AWS et compatibles ; les noms strictement DNS restent exiges en URL virtuelle.</summary>
    public static bool IsValidBucketName(string name) => name.Length is >= 3 and <= 255
        && char.IsAsciiLetterOrDigit(name[0]) && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}
