/*
 * Builds AWS Signature Version 4 signatures for S3, either as an Authorization header value or as
 * presigned query parameters. Both paths take the UTC timestamps, build a canonical request from
 * method, encoded path, sorted query, headers and payload hash, then hash it into a string to sign
 * with the algorithm, timestamp and scope. Signature then applies HMAC-SHA256 with the key from
 * the credentials and zeroes that key afterwards.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.S3;

public static class S3Signer
{
    public const string Algorithm = "AWS4-HMAC-SHA256";

    /// <summary>
    /// SHA-256 hex of zero bytes, usable as the payload hash of a request without a body.
    /// </summary>
    public static readonly string EmptyPayloadHash = Sha256Hex([]);

    public const string UnsignedPayload = "UNSIGNED-PAYLOAD";

    public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

    public static string Sha256Hex(ReadOnlySpan<byte> data) => Hex(SHA256.HashData(data));

    /// <summary>
    /// Hashes from offset for length bytes, or to the end of the file when length is null, reading
    /// in 1 MiB blocks. Reaching end of file early just ends the loop, so a file shorter than
    /// length hashes the bytes it has without error.
    /// </summary>
    public static string Sha256HexOfFile(string path, long offset = 0, long? length = null)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        stream.Seek(offset, SeekOrigin.Begin);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        var remaining = length ?? long.MaxValue;
        while (remaining > 0)
        {
            var n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (n == 0)
                break;
            digest.AppendData(buffer, 0, n);
            remaining -= n;
        }
        return Hex(digest.GetHashAndReset());
    }

    /// <summary>
    /// The unreserved set that is never percent-encoded: ASCII digits and letters, plus hyphen,
    /// underscore, dot and tilde.
    /// </summary>
    static bool Unreserved(byte c)
        => c is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'Z')
            or (>= (byte)'a' and <= (byte)'z') or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~';

    /// <summary>
    /// Percent-encodes the UTF-8 bytes with uppercase hex, so "a b/é" becomes "a%20b%2F%C3%A9", or
    /// "a%20b/%C3%A9" when keepSlash is set for paths.
    /// </summary>
    public static string Encode(string text, bool keepSlash = false)
    {
        StringBuilder builder = new(text.Length);
        foreach (var c in Encoding.UTF8.GetBytes(text))
            if (Unreserved(c))
                builder.Append((char)c);
            else if (c == (byte)'/' && keepSlash)
                builder.Append('/');
            else
                builder.Append('%').Append(c.ToString("X2", CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>
    /// Names and values are encoded before sorting, so order is by encoded bytes; duplicate names
    /// are kept and ordered by value. An empty query yields an empty string.
    /// </summary>
    public static string CanonicalQuery(IEnumerable<(string Name, string Value)> query)
        => string.Join('&', query
            .Select(q => (Name: Encode(q.Name), Value: Encode(q.Value)))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + p.Value));

    /// <summary>
    /// Converts to UTC first; Amz has the form yyyyMMddTHHmmssZ and Day is its eight-digit date
    /// prefix used in the scope.
    /// </summary>
    public static (string Amz, string Day) Timestamps(DateTimeOffset date)
    {
        var when = date.UtcDateTime;
        var day = when.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return (day + when.ToString("'T'HHmmss'Z'", CultureInfo.InvariantCulture), day);
    }

    public static string Scope(string day, string region)
        => $"{day}/{region}/s3/aws4_request";

    /// <summary>
    /// Lowercases names and collapses runs of spaces and tabs to one space, trimming the ends, so "
    /// a \t b " signs as "a b". Every header line ends with a newline.
    /// </summary>
    static (string Canonical, string SignedHeaders) CanonicalHeaders(IReadOnlyDictionary<string, string> headers)
    {
        var sorted = headers
            .Select(h => (Name: h.Key.ToLowerInvariant(),
                          Value: string.Join(' ', h.Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))))
            .OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        return (string.Concat(sorted.Select(h => h.Name + ":" + h.Value + "\n")),
            string.Join(';', sorted.Select(h => h.Name)));
    }

    /// <summary>
    /// The derived key is zeroed in finally, even when hashing throws.
    /// </summary>
    static string Signature(S3Credentials credentials, string day, string region, string toSign)
    {
        var key = credentials.SigningKey(day, region);
        try
        {
            return Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Every header passed is signed, so the dictionary must match what is sent; encodedPath is
    /// used as given and must already be encoded.
    /// </summary>
    public static string Authorization(S3Credentials credentials, string region, DateTimeOffset date,
        string method, string encodedPath, IEnumerable<(string Name, string Value)> query,
        IReadOnlyDictionary<string, string> headers, string payloadHash)
    {
        var (amz, day) = Timestamps(date);
        var (canonicalHeaders, signedHeaders) = CanonicalHeaders(headers);
        // canonicalHeaders ends with a newline, so the join leaves the empty line before the
        // signed-header list.
        var request = string.Join('\n', method, encodedPath, CanonicalQuery(query), canonicalHeaders, signedHeaders, payloadHash);
        var scope = Scope(day, region);
        var toSign = string.Join('\n', Algorithm, amz, scope, Sha256Hex(Encoding.UTF8.GetBytes(request)));
        return $"{Algorithm} Credential={credentials.AccessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={Signature(credentials, day, region, toSign)}";
    }

    /// <summary>
    /// Works on a copy of the query, adds the X-Amz parameters, signs only the host header with an
    /// unsigned payload, and appends the signature last, outside the signed query. Values come back
    /// unencoded; expires is in seconds.
    /// </summary>
    public static List<(string Name, string Value)> PresignedQuery(S3Credentials credentials, string region,
        DateTimeOffset date, int expires, string method, string host, string encodedPath,
        IEnumerable<(string Name, string Value)> query)
    {
        var (amz, day) = Timestamps(date);
        var extended = query.ToList();
        extended.Add(("X-Amz-Algorithm", Algorithm));
        extended.Add(("X-Amz-Credential", credentials.AccessKey + "/" + Scope(day, region)));
        extended.Add(("X-Amz-Date", amz));
        extended.Add(("X-Amz-Expires", expires.ToString(CultureInfo.InvariantCulture)));
        extended.Add(("X-Amz-SignedHeaders", "host"));
        var request = string.Join('\n', method, encodedPath, CanonicalQuery(extended), "host:" + host + "\n", "host", UnsignedPayload);
        var scope = Scope(day, region);
        var toSign = string.Join('\n', Algorithm, amz, scope, Sha256Hex(Encoding.UTF8.GetBytes(request)));
        extended.Add(("X-Amz-Signature", Signature(credentials, day, region, toSign)));
        return extended;
    }
}
