/*
 * Turns S3 XML response bodies into bucket lists, listing pages, error bodies, upload ids and
 * delete failures, and builds the XML bodies for delete, multipart-complete and create-bucket
 * requests. Every parser first calls Collect, which flattens the document into start and end
 * events carrying slash-joined local-name paths. Each parser then walks those events, opening a
 * record on a start event and filling the most recent record from the end events of its children.
 * Collect throws SftpProtocolException on unreadable or over-complex XML. ParseError,
 * ParseUploadId and ParseDeleteFailures turn that into null or an empty list, while ParseBuckets
 * and ParseList let it propagate.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using Priritro.Core.Localization;
using Priritro.Core.Sftp;

namespace Priritro.Core.S3;

// Décodage et encodage des réponses S3. Le parseur est un XmlReader strict (DTD interdite pour se
// protéger des entités), via un noyau commun qui produit des événements start/text/end dont les
// chemins d'éléments sont internés pour réduire la consommation mémoire.
public static class S3Xml
{
    /// <summary>
    /// Created is null when CreationDate is absent or fails DateFromIso.
    /// </summary>
    public sealed record Bucket(string Name, DateTimeOffset? Created);

    /// <summary>
    /// Mutable because ParseList fills each field separately as the end events of the child
    /// elements arrive.
    /// </summary>
    public sealed class S3Object
    {
        public ulong Size { get; set; }
        public DateTimeOffset? Modified { get; set; }
        public string Key { get; set; } = "";
        public string ETag { get; set; } = "";
    }

    public sealed class ListPage
    {
        public bool Truncated { get; set; }
        public string? NextToken { get; set; }
        public List<string> Prefixes { get; } = new();
        public List<S3Object> Objects { get; } = new();
    }

    public sealed record ErrorBody(string Code, string Message, string? Region);
    public sealed record DeleteFailure(string Key, string Code, string Message);

    // Bornes anti-hostile : guidée par les réponses du serveur distant, la complexité du XML ne
    // doit pas pouvoir épuiser la mémoire (la charge utile elle-même est déjà bornée en amont).
    public const int MaximumDepth = 16;
    /// <summary>
    /// Counts every element, tracked or not, so untracked subtrees still use up this budget.
    /// </summary>
    public const int MaximumElements = 1_000_000;
    /// <summary>
    /// Elements are recorded only while fewer than four frames are open.
    /// ListBucketResult/Contents/Owner/ID still gets a path, but anything nested below it does not.
    /// </summary>
    private const int MaximumRecordedDepth = 4;      // parcours bucket + liste : /A/B/C/D
    private const int MaximumRecordedNameLength = 64;
    /// <summary>
    /// Once this many paths exist, Intern returns -1 for new ones, so the new element and its whole
    /// subtree go untracked. Paths that were already interned keep resolving.
    /// </summary>
    private const int MaximumDistinctPaths = 10_000; // arbre de chemins internés

    private static SftpProtocolException TooComplex()
        => new(L.T("réponse XML du serveur S3 trop complexe (trop d'éléments ou trop imbriquée)"));

    /// <summary>
    /// Start events always carry empty Text. An end event carries only the element's own direct
    /// text nodes, whitespace included, because text inside child elements goes to the child's
    /// frame.
    /// </summary>
    private readonly record struct Event(bool Start, string Path, string Text);

    /// <summary>
    /// One Frame is pushed per open element. Text is null for untracked frames so their text is
    /// dropped.
    /// </summary>
    private struct Frame
    {
        public int Path;          // -1 si l'élément n'est plus suivi
        public StringBuilder? Text;
    }

    // Noyau commun : un XmlReader strict (DTD interdite) émettant des événements start/text/end vue
    // en mémoire. Les chemins d'éléments sont internés ; les sous-arbres non suivis ne gardent pas
    // de texte, et la profondeur / les identifiants gardés sont bornés.
    private static List<Event> Collect(ReadOnlySpan<byte> data)
    {
        // With DTDs prohibited, a DOCTYPE raises XmlException. The character cap of 64 × 1024 ×
        // 1024 also surfaces as XmlException, so both report as unreadable rather than too
        // complex.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = 67108864L,
        };
        var events = new List<Event>();
        var frames = new List<Frame>();
        var paths = new List<string>();
        // Keyed by parent id plus local name, so the same name under different parents gets
        // distinct ids. Namespaces are ignored.
        var identifiers = new Dictionary<(int Parent, string Name), int>();

        // The first ListBucketResult gets id 0 and path "ListBucketResult". Contents under it gets
        // id 1, "ListBucketResult/Contents". Every later Contents reuses id 1 and its path string.
        int Intern(int parent, string name)
        {
            if (identifiers.TryGetValue((parent, name), out var existing))
                return existing;
            if (paths.Count >= MaximumDistinctPaths)
                return -1;
            paths.Add(parent < 0 ? name : paths[parent] + "/" + name);
            identifiers[(parent, name)] = paths.Count - 1;
            return paths.Count - 1;
        }

        // Pops the innermost frame and emits an end event only if that frame was tracked.
        void End()
        {
            var frame = frames[^1];
            frames.RemoveAt(frames.Count - 1);
            if (frame.Path >= 0)
                events.Add(new Event(false, paths[frame.Path], frame.Text?.ToString() ?? ""));
        }

        int elements = 0;
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data.ToArray(), writable: false), settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // The checks run before the push, so at most 16 levels can be open. Once
                        // depth is exceeded, short-circuiting skips the element count.
                        if (frames.Count >= MaximumDepth || ++elements > MaximumElements)
                            throw TooComplex();
                        int parent = frames.Count > 0 ? frames[^1].Path : -1;
                        int identifier = -1;
                        // A child of an untracked element (parent -1 at non-zero depth) stays
                        // untracked.
                        if (frames.Count == 0 || parent >= 0) // les enfants d'un chemin non suivi le sont aussi
                        {
                            // Name length is measured in UTF-8 bytes. An over-long name leaves the
                            // element and its subtree untracked.
                            if (frames.Count < MaximumRecordedDepth
                                && Encoding.UTF8.GetByteCount(reader.LocalName) <= MaximumRecordedNameLength)
                            {
                                identifier = Intern(parent, reader.LocalName);
                            }
                        }
                        // A frame is pushed even for untracked elements so that EndElement pops
                        // stay balanced with starts.
                        frames.Add(new Frame
                        {
                            Path = identifier,
                            Text = identifier >= 0 ? new StringBuilder() : null,
                        });
                        if (identifier >= 0)
                            events.Add(new Event(true, paths[identifier], ""));
                        // An empty element such as <IsTruncated/> produces no EndElement node, so
                        // it is closed at once, giving a start event and an end event with empty
                        // text.
                        if (reader.IsEmptyElement)
                            End();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        if (frames.Count > 0)
                            frames[^1].Text?.Append(reader.Value);
                        break;
                    case XmlNodeType.EndElement:
                        if (frames.Count > 0)
                            End();
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // TooComplex is already an SftpProtocolException, so it passes through this catch
            // unchanged.
            throw new SftpProtocolException(L.T("réponse XML illisible du serveur S3"));
        }
        return events;
    }

    // ---- dates et URL ----

    public static DateTimeOffset? DateFromIso(string text)
    {
        // Accepts an optional fraction of up to seven digits and either Z or a numeric offset. A
        // time without a zone is taken as UTC, and the result is shifted to offset zero. Any other
        // form yields null.
        if (!DateTimeOffset.TryParseExact(
            text.Trim(),
            new[] { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK" },
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var value))
        {
            return null;
        }
        return value;
    }

    public static DateTimeOffset? DateFromHttp(string text)
    {
        // "r" is the RFC 1123 pattern used in HTTP date headers. Anything else yields null.
        if (!DateTimeOffset.TryParseExact(
            text.Trim(),
            "r",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var value))
        {
            return null;
        }
        return value;
    }

    public static string DecodeUrlEncoded(string text)
    {
        try
        {
            // '+' is turned into a space before unescaping, so "a+b%2Fc" becomes "a b/c". If
            // unescaping throws UriFormatException, the input is returned unchanged.
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
        catch (UriFormatException)
        {
            return text;
        }
    }

    // ---- parseurs de réponses ----

    public static List<Bucket> ParseBuckets(ReadOnlySpan<byte> data)
    {
        // Matches by path suffix, so the root element name is not checked. Name and CreationDate
        // end events fill the bucket opened last.
        var buckets = new List<(string Name, DateTimeOffset? Created)>();
        foreach (var e in Collect(data))
        {
            if (e.Start && e.Path.EndsWith("Buckets/Bucket", StringComparison.Ordinal))
                buckets.Add(("", null));
            else if (!e.Start && buckets.Count > 0)
            {
                if (e.Path.EndsWith("Buckets/Bucket/Name", StringComparison.Ordinal))
                    buckets[^1] = (e.Text, buckets[^1].Created);
                else if (e.Path.EndsWith("Buckets/Bucket/CreationDate", StringComparison.Ordinal))
                    buckets[^1] = (buckets[^1].Name, DateFromIso(e.Text));
            }
        }
        // Entries that never received a non-empty Name are dropped.
        return buckets.Where(b => b.Name.Length > 0).Select(b => new Bucket(b.Name, b.Created)).ToList();
    }

    /// <summary>
    /// Uses exact paths, so nothing is read unless the root is ListBucketResult. Decoding is
    /// deferred until after the loop because EncodingType may come after the keys it applies to.
    /// </summary>
    public static ListPage ParseList(ReadOnlySpan<byte> data)
    {
        var page = new ListPage();
        bool encoded = false;
        foreach (var e in Collect(data))
        {
            if (e.Start)
            {
                if (e.Path == "ListBucketResult/Contents")
                    page.Objects.Add(new S3Object());
                continue;
            }
            // Contents fields seen before any Contents start have no object to fill and are
            // ignored.
            var current = page.Objects.Count > 0 ? page.Objects[^1] : null;
            switch (e.Path)
            {
                case "ListBucketResult/EncodingType":
                    encoded = e.Text.Equals("url", StringComparison.OrdinalIgnoreCase);
                    break;
                case "ListBucketResult/IsTruncated":
                    page.Truncated = e.Text.Equals("true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "ListBucketResult/NextContinuationToken":
                    page.NextToken = e.Text;
                    break;
                case "ListBucketResult/CommonPrefixes/Prefix":
                    page.Prefixes.Add(e.Text);
                    break;
                case "ListBucketResult/Contents/Key":
                    if (current is not null) current.Key = e.Text;
                    break;
                case "ListBucketResult/Contents/Size":
                    if (current is not null)
                        current.Size = ulong.TryParse(e.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;
                    break;
                case "ListBucketResult/Contents/LastModified":
                    if (current is not null) current.Modified = DateFromIso(e.Text);
                    break;
                case "ListBucketResult/Contents/ETag":
                    // Strips surrounding quotes and spaces, so "\"abc\"" becomes abc.
                    if (current is not null) current.ETag = e.Text.Trim('"', ' ');
                    break;
            }
        }
        // Only prefixes and keys are decoded. NextToken is kept as received.
        if (encoded)
        {
            for (var i = 0; i < page.Prefixes.Count; i++)
                page.Prefixes[i] = DecodeUrlEncoded(page.Prefixes[i]);
            foreach (var o in page.Objects)
                o.Key = DecodeUrlEncoded(o.Key);
        }
        return page;
    }

    /// <summary>
    /// Returns null for empty input, for unreadable XML, and for XML with no Error/Code element.
    /// Region is taken from Region or BucketRegion, and whichever comes later in the document wins.
    /// </summary>
    public static ErrorBody? ParseError(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
            return null;
        List<Event> events;
        try { events = Collect(data); } catch (SftpProtocolException) { return null; }
        string code = "", message = "";
        string? region = null;
        bool hasCode = false;
        foreach (var e in events.Where(e => !e.Start))
        {
            switch (e.Path)
            {
                case "Error/Code": code = e.Text; hasCode = true; break;
                case "Error/Message": message = e.Text; break;
                case "Error/Region":
                case "Error/BucketRegion": region = e.Text; break;
            }
        }
        return hasCode ? new ErrorBody(code, message, region) : null;
    }

    public static string? ParseUploadId(ReadOnlySpan<byte> data)
    {
        try
        {
            // FirstOrDefault on the struct gives a default Event whose Text is null when nothing
            // matches, hence the length test.
            var value = Collect(data)
                .FirstOrDefault(e => !e.Start && e.Path == "InitiateMultipartUploadResult/UploadId" && e.Text.Length > 0)
                .Text;
            return value is { Length: > 0 } ? value : null;
        }
        catch (SftpProtocolException)
        {
            return null;
        }
    }

    public static List<DeleteFailure> ParseDeleteFailures(ReadOnlySpan<byte> data)
    {
        var failures = new List<(string Key, string Code, string Message)>();
        List<Event> events;
        // Unreadable XML yields an empty list, the same result as a response that reports no
        // failures.
        try { events = Collect(data); } catch (SftpProtocolException) { return new List<DeleteFailure>(); }
        foreach (var e in events)
        {
            // Each DeleteResult/Error start opens an empty record. Key, Code and Message end
            // events fill the newest record, and other paths leave it as is.
            if (e.Start)
            {
                if (e.Path == "DeleteResult/Error")
                    failures.Add(("", "", ""));
            }
            else if (failures.Count > 0)
                failures[^1] = e.Path switch
                {
                    "DeleteResult/Error/Key" => (e.Text, failures[^1].Code, failures[^1].Message),
                    "DeleteResult/Error/Code" => (failures[^1].Key, e.Text, failures[^1].Message),
                    "DeleteResult/Error/Message" => (failures[^1].Key, failures[^1].Code, e.Text),
                    _ => failures[^1],
                };
        }
        return failures.Select(f => new DeleteFailure(f.Key, f.Code, f.Message)).ToList();
    }

    // Les opérations "corps" de S3 comme CopyObject/CompleteMultipartUpload renvoient 200 suivi
    // d'un XML : une erreur peut être cachée dans ce 200, détectable sur la présence d'un <Error>.
    public static ErrorBody? ErrorInSuccessBody(ReadOnlySpan<byte> data) => ParseError(data);

    /// <summary>
    /// '&amp;' is replaced first so the entities added by later replacements are not escaped twice:
    /// "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
    /// </summary>
    public static string Escape(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
            .Replace("\"", "&quot;").Replace("'", "&apos;");

    /// <summary>
    /// Keys are written in enumeration order. An empty sequence still gives a Delete element
    /// containing only Quiet.
    /// </summary>
    public static byte[] DeleteRequest(IEnumerable<string> keys)
    {
        var builder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Delete><Quiet>true</Quiet>");
        foreach (var key in keys)
            builder.Append("<Object><Key>").Append(Escape(key)).Append("</Key></Object>");
        return Encoding.UTF8.GetBytes(builder.Append("</Delete>").ToString());
    }

    /// <summary>
    /// Parts are written in the order given. Numbers are formatted with the invariant culture so
    /// they contain no group separators.
    /// </summary>
    public static byte[] CompleteRequest(IEnumerable<(int Number, string Tag)> parts)
    {
        var builder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CompleteMultipartUpload>");
        foreach (var (number, tag) in parts)
            builder.Append("<Part><PartNumber>").Append(number.ToString(CultureInfo.InvariantCulture))
                .Append("</PartNumber><ETag>").Append(Escape(tag)).Append("</ETag></Part>");
        return Encoding.UTF8.GetBytes(builder.Append("</CompleteMultipartUpload>").ToString());
    }

    /// <summary>
    /// Returns null, meaning no body is built, for us-east-1 and auto. Any other region is escaped
    /// into the LocationConstraint.
    /// </summary>
    public static byte[]? CreateBucketRequest(string region)
    {
        // Pas de LocationConstraint pour us-east-1 et auto
        return region == "us-east-1" || region == "auto"
            ? null
            : Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CreateBucketConfiguration xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><LocationConstraint>"
                + Escape(region) + "</LocationConstraint></CreateBucketConfiguration>");
    }
}
