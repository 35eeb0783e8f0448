/*
 * Exposes S3 object storage through the same remote-file interface as the SFTP and FTP clients,
 * with buckets shown as top-level folders and key prefixes as subfolders. Every public operation
 * parses its path into a bucket and key, describes one request as a Spec, and passes it to
 * ExecuteAsync, which relies on Build to address the request and sign it with SigV4 for the region
 * remembered for that bucket. S3 error replies are turned into SftpStatusException values so
 * callers can handle every protocol the same way. Listings, tree deletes and folder renames page
 * through results with ListPaging. Large uploads are split into parts that are sent concurrently
 * and then assembled.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using Priritro.Core.Editor;
using Priritro.Core.Localization;
using Priritro.Core.Sftp;

namespace Priritro.Core.S3;

/// Client HTTP(S) avec signature SigV4 : au même titre que SftpClient et FtpClient, il sait tout seul
/// parler au serveur. Chaque action publique est un aller-retour (ou plus) et porte son propre CancellationToken :
/// l'appelant sait donc annuler un listage d'un bucket de millions d'objets, borner le temps d'un envoi.
public sealed partial class S3Client : IRemoteFileClient, IAsyncDisposable, ITreeDeleting
{
	/// <summary>
	/// ListAsync stops once a folder yields more than this many entries. The check runs after each
	/// page, so up to one extra page of up to 1000 keys may be read before it throws.
	/// </summary>
	public const int MaximumEntries = 250_000;
	/// <summary>
	/// UploadAsync switches to multipart at this size, inclusive: a file of exactly 64 MiB is sent
	/// in parts.
	/// </summary>
	public const long DefaultMultipartThreshold = 64L * 1024 * 1024;
	public const long DefaultMinimumPartSize = 16L * 1024 * 1024;
	/// <summary>
	/// Kept below S3's limit of 10,000 parts per upload. PartSize grows the part size so that a
	/// file never needs more parts than this.
	/// </summary>
	public const long MaximumParts = 9000;
	/// <summary>
	/// The number of part uploads MultipartUploadAsync keeps in flight at once.
	/// </summary>
	public const int PartConcurrency = 4;

	private readonly S3Transport _transport;
	private bool _closed;
	/// <summary>
	/// Shared attributes returned for the root, for buckets and for prefixes that act as folders.
	/// They carry only a mode value, with no size or time.
	/// </summary>
	private static readonly SftpAttributes DirectoryAttributes = new(null, null, null, 16877, null, null);

	/// <summary>
	/// IsLoginRefused matches errors by this text, so any message built from it must start with it.
	/// </summary>
	public static string LoginRefused => L.T("Clé d'accès ou clé secrète refusée par le serveur.");

	/// <summary>
	/// The match is on the message prefix, so it also catches the SignatureDoesNotMatch message,
	/// which is formatted with LoginRefused in front.
	/// </summary>
	public static bool IsLoginRefused(Exception e) =>
		e is SftpStatusException status && status.Message.StartsWith(LoginRefused, StringComparison.OrdinalIgnoreCase);

	public Configuration Config { get; }

	public string ProtocolName => "S3";

	public bool IsOpen => !_closed;

	/// <summary>
	/// Add and remove do nothing: handlers are never stored, so this client never raises Closed.
	/// </summary>
	public event Action<Exception>? Closed
	{
		add { }
		remove { }
	}

	public long MultipartThreshold { get; set; } = DefaultMultipartThreshold;

	public long MinimumPartSize { get; set; } = DefaultMinimumPartSize;

	/// <summary>
	/// Bucket name to region, for buckets found outside the configured region. It is guarded by
	/// _lock because multipart parts sign requests from several threads.
	/// </summary>
	private readonly Dictionary<string, string> _regions = [];
	private readonly Lock _lock = new();

	private S3Client(Configuration configuration)
	{
		Config = configuration;
		// The transport is built from the port, certificate pins and prompt only; host and URL
		// come from each request that Build makes.
		_transport = new(configuration.Endpoint.EffectivePort, configuration.Pins, configuration.AskCertificate);
	}

	/// Se connecte ET vérifie la hiérarchie choisie, sans quoi des erreurs évidentes (point d'accès refusé,
	/// identifiants d'un autre service) n'apparaîtraient qu'au premier dossier.
	public static async Task<S3Client> ConnectAsync(Configuration configuration, CancellationToken token = default)
	{
		var endpoint = configuration.Endpoint;
		// Plain http is accepted only for local-network hosts. Any other host is refused before a
		// client is even built.
		if (!endpoint.Secure && !S3Endpoint.IsLocalAddress(endpoint.Host))
			throw Status(SftpStatusCode.Failure, "S3 : " + L.F("Priritro refuse le http vers « %@ » : utilisez https, ou l'adresse IP du serveur sur le réseau local (ou un nom en .local)", endpoint.Host), null);

		var client = new S3Client(configuration);
		var start = S3Path.Parse(configuration.StartPath);
		try
		{
			// With no bucket in the start path, a GET with no bucket lists the buckets; otherwise
			// a HEAD checks the chosen bucket, so bad keys or a wrong endpoint fail here.
			await client.ExecuteAsync(new(start.Bucket == null ? "GET" : "HEAD") { Bucket = start.Bucket }, null, token);
		}
		catch (SftpStatusException answer) when (answer.Code == (uint)SftpStatusCode.PermissionDenied && start.Bucket != null)
		{
		}
		catch
		{
			// Any other failure disposes the half-built client, which also disposes the
			// credentials, before rethrowing. A denied HEAD on a named bucket is tolerated,
			// because the catch above swallows it and the client is still returned.
			await client.DisposeAsync();
			throw;
		}
		return client;
	}

	/// Taille d'une partie : assez grande pour rester sous MaximumParts parties, arrondie au mégaoctet.
	/// Une part ne descend jamais sous la taille minimale imposée par le serveur pour toutes les parties sauf la dernière.
	public static long PartSize(long size, long minimum = DefaultMinimumPartSize)
	{
		// Rounds up the bytes per part needed to stay within MaximumParts, then rounds up to a
		// whole MiB. For 500 GiB (536,870,912,000 bytes): needed is 59,652,324, which rounds up to
		// 57 MiB (59,768,832), giving 8,983 parts. For 10 GiB the result is only 2 MiB, so the 16
		// MiB minimum wins.
		var needed = (size + MaximumParts - 1) / MaximumParts;
		var megabytes = (needed + 1_048_576 - 1) / 1_048_576 * 1_048_576;
		return Math.Max(minimum, megabytes);
	}

	/// Nombre de parties du dernier envoi multipart.
	public int LastPartCount { get; private set; }

	/// Région apprise pour ce bucket, à défaut celle de la configuration.
	private string RegionFor(string? bucket)
	{
		// Requests with no bucket, such as listing buckets, always use the configured region.
		if (bucket == null)
			return Config.Region;
		lock (_lock)
			return _regions.GetValueOrDefault(bucket) ?? Config.Region;
	}

	private void LearnRegion(string region, string bucket)
	{
		lock (_lock)
			_regions[bucket] = region;
	}

	/// <summary>
	/// Turns a Spec into an HttpRequestMessage. The body comes from Body first, then from a file
	/// slice, and a PUT or POST with neither gets an explicit empty body.
	/// </summary>
	private HttpRequestMessage Build(Spec spec, string region)
	{
		var target = Config.Endpoint.Target(spec.Bucket, spec.Key, region, spec.Query);
		var request = new HttpRequestMessage(new HttpMethod(spec.Method), target.Url) { Version = HttpVersion.Version11 };
		request.Headers.Host = target.HostHeader;
		if (spec.Body != null)
			request.Content = ProgressContent.FromBytes(spec.Body, spec.Progress);
		else if (spec.File is { } file)
			request.Content = ProgressContent.FromFile(file.Path, file.Offset, file.Length, spec.Progress);
		else if (spec.Method is "PUT" or "POST")
			request.Content = ProgressContent.FromBytes(ReadOnlyMemory<byte>.Empty, null);

		foreach (var (name, value) in spec.Headers)
		{
			// HttpClient keeps content headers on the content, not on the request. These two are
			// therefore moved there, and they are dropped when the request has no content.
			if (name is "content-type" or "content-md5")
				request.Content?.Headers.TryAddWithoutValidation(name, value);
			else
				request.Headers.TryAddWithoutValidation(name, value);
		}
		// Anonymous credentials send the request unsigned, without the date, hash or Authorization
		// headers.
		if (Config.Credentials.IsAnonymous)
			return request;

		var now = DateTimeOffset.UtcNow;
		var stamp = S3Signer.Timestamps(now).Item1;
		// File uploads bring a hash computed beforehand, because the stream is only read while
		// sending. In-memory bodies are hashed here, and requests with no body use the
		// empty-payload hash.
		var payloadHash = spec.PayloadHash ?? (spec.Body != null ? S3Signer.Sha256Hex(spec.Body) : S3Signer.EmptyPayloadHash);
		var signedHeaders = new Dictionary<string, string>
		{
			["host"] = target.HostHeader,
			["x-amz-date"] = stamp,
			["x-amz-content-sha256"] = payloadHash,
		};
		// The host, date and payload hash headers are always signed. Every x-amz-* header and
		// content-md5 from the Spec are signed as well, so the server rejects any change to them.
		foreach (var (name, value) in spec.Headers)
		{
			if (name.StartsWith("x-amz-", StringComparison.Ordinal) || name == "content-md5")
				signedHeaders[name] = value;
		}
		request.Headers.TryAddWithoutValidation("x-amz-date", stamp);
		request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
		// The same `now` feeds both the x-amz-date header and the signature, so the two timestamps
		// always agree.
		request.Headers.TryAddWithoutValidation("Authorization", S3Signer.Authorization(Config.Credentials, region, now, spec.Method, target.EncodedPath, spec.Query, signedHeaders, payloadHash));
		return request;
	}

	/// <summary>
	/// Prefers the x-amz-bucket-region header. When that header is missing or empty, it falls back
	/// to the region named in the XML error body, and returns null if neither has one.
	/// </summary>
	public static string? RegionHint(S3Transport.Reply reply)
	{
		var header = reply.Header("x-amz-bucket-region");
		if (header == null || header.Length <= 0)
			return S3Xml.ParseError(reply.Body)?.Region;
		return header;
	}

	private static SftpStatusException Status(SftpStatusCode code, string message, string? path) =>
		new((uint)code, message, path);

	/// <summary>
	/// Maps a failed reply to an SftpStatusException. The S3 error code in the body is checked
	/// first; the HTTP status is used only when that code is unknown or absent.
	/// </summary>
	public static SftpStatusException Error(S3Transport.Reply reply, string? path)
	{
		var status = reply.StatusCode;
		var error = S3Xml.ParseError(reply.Body);
		var code = error?.Code ?? "";
		switch (code)
		{
			case "InvalidAccessKeyId":
			case "SignatureDoesNotMatch":
			case "InvalidToken":
			case "ExpiredToken":
			case "TokenRefreshRequired":
			case "AuthorizationHeaderMalformed":
				// Credential errors carry a null path, so the message is about the login rather
				// than a file. SignatureDoesNotMatch adds a hint about the region and clock.
				return Status(SftpStatusCode.Failure, code == "SignatureDoesNotMatch" ? L.F("%@ Vérifiez aussi la région et l'heure de ce PC.", LoginRefused) : LoginRefused, null);
			case "RequestTimeTooSkewed":
				return Status(SftpStatusCode.Failure, L.T("L'horloge de ce PC et celle du serveur diffèrent de plus de 15 minutes : la signature est refusée."), null);
			case "NoSuchBucket":
			case "NoSuchKey":
			case "NotFound":
				// Not-found and denied errors carry an empty message, leaving the wording to
				// whoever displays the status code.
				return Status(SftpStatusCode.NoSuchFile, "", path);
			case "AccessDenied":
			case "AllAccessDisabled":
			case "AccountProblem":
				return Status(SftpStatusCode.PermissionDenied, "", path);
			case "BucketNotEmpty":
				return Status(SftpStatusCode.Failure, L.T("le bucket n'est pas vide"), path);
			case "BucketAlreadyExists":
			case "BucketAlreadyOwnedByYou":
				return Status(SftpStatusCode.Failure, L.T("ce nom de bucket existe déjà (les noms sont uniques)"), path);
			case "InvalidBucketName":
				return Status(SftpStatusCode.Failure, L.T("nom de bucket invalide (3 à 63 caractères : minuscules, chiffres, points et tirets)"), path);
			case "ServiceUnavailable":
			case "SlowDown":
			case "InternalError":
				return Status(SftpStatusCode.Failure, L.F("service S3 surchargé ou indisponible (%@)", code), path);
			case "EntityTooLarge":
			case "EntityTooSmall":
				return Status(SftpStatusCode.Failure, L.F("taille refusée par le serveur (%@)", code), path);
		}
		return status switch
		{
			401 => Status(SftpStatusCode.Failure, LoginRefused, null),
			403 => Status(SftpStatusCode.PermissionDenied, "", path),
			404 => Status(SftpStatusCode.NoSuchFile, "", path),
			301 or 307 => Status(SftpStatusCode.Failure, L.T("le bucket se trouve dans une autre région ou sur un autre point d'accès : vérifiez la région de la session"), path),
			_ => Status(SftpStatusCode.Failure, Clean(error?.Message is { Length: > 0 } message ? message : code.Length != 0 ? code : L.F("erreur HTTP %lld", status)), path),
		};
	}

	/// <summary>
	/// Replaces every control character with a space and keeps at most 300 characters, so text from
	/// the server stays on one line and stays short.
	/// </summary>
	private static string Clean(string text)
	{
		var cleaned = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
		return cleaned.Length <= 300 ? cleaned : cleaned[..300];
	}

	/// <summary>
	/// Turns a transport exception into a user-facing message plus a flag that the tuple names
	/// Retry. A certificate the user refused wins over everything else, and a timeout-style
	/// cancellation reads as "server not responding".
	/// </summary>
	private (string Message, bool Retry) Describe(Exception e)
	{
		var endpoint = Config.Endpoint;
		if (_transport.CertificateRefused)
			return (L.T("certificat du serveur non approuvé"), false);
		if (e is OperationCanceledException)
			return (L.T("le serveur ne répond pas"), true);

		// Walks the whole InnerException chain, because socket and TLS errors usually arrive
		// wrapped in an HttpRequestException.
		for (var inner = e; inner != null; inner = inner.InnerException)
		{
			if (inner is AuthenticationException)
				return (TlsRefused(), false);
			if (inner is SocketException socket)
			{
				switch (socket.SocketErrorCode)
				{
					case SocketError.HostNotFound:
					case SocketError.NoData:
						return (L.F("hôte « %@ » introuvable", endpoint.Host), false);
					case SocketError.TryAgain:
						// TryAgain is a temporary DNS failure, so it gets the same text as
						// HostNotFound but with the flag set.
						return (L.F("hôte « %@ » introuvable", endpoint.Host), true);
					case SocketError.ConnectionRefused:
						return (L.F("connexion refusée par « %@ » (port %@)", endpoint.Host, endpoint.EffectivePort), true);
					case SocketError.TimedOut:
						return (L.T("le serveur ne répond pas"), true);
					case SocketError.NetworkDown:
					case SocketError.NetworkUnreachable:
					case SocketError.ConnectionAborted:
					case SocketError.ConnectionReset:
					case SocketError.HostUnreachable:
						return (L.T("réseau indisponible"), true);
				}
			}
		}
		if (e is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
			return (L.F("hôte « %@ » introuvable", endpoint.Host), false);
		if (e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
			return (TlsRefused(), false);
		// Any other error uses its own cleaned message, and the flag is set only for
		// HttpRequestException.
		return (Clean(e.Message), e is HttpRequestException);

		string TlsRefused() => endpoint.Secure
			? L.T("connexion TLS impossible : le serveur n'est peut-être pas en HTTPS (décochez « Connexion chiffrée »)")
			: L.T("connexion refusée");
	}

	/// <summary>
	/// "." or an empty path resolves to the configured start path, or "/" when that path is empty.
	/// Any other path is made absolute and then normalized, and no request is sent.
	/// </summary>
	public Task<string> RealPathAsync(string path, CancellationToken token = default)
	{
		if (path is "." or "")
			return Task.FromResult(SftpPath.Normalized(Config.StartPath.Length == 0 ? "/" : Config.StartPath));
		return Task.FromResult(SftpPath.Normalized(path.StartsWith('/') ? path : "/" + path));
	}

	/// <summary>
	/// Returns null for names that SftpPath rejects and for "." or "..", so callers can skip object
	/// keys that would not make a usable file name.
	/// </summary>
	private static SftpEntry? Entry(string name, bool directory, ulong? size = null, DateTimeOffset? modified = null)
	{
		if (!SftpPath.IsSafeName(name) || name is "." or "..")
			return null;
		// The modification time is clamped into the uint range: dates before 1970 become 0 and
		// dates too far in the future become uint.MaxValue.
		uint? time = modified is { } at ? (uint)Math.Clamp(at.ToUnixTimeSeconds(), 0L, uint.MaxValue) : null;
		var attributes = new SftpAttributes(directory ? null : size, null, null, (uint)(directory ? 16877 : 33188), null, time);
		return new SftpEntry(name, name, attributes);
	}

	/// <summary>
	/// Builds a ListObjectsV2 query. A null delimiter makes the listing recursive, and keys are
	/// requested URL-encoded.
	/// </summary>
	private static List<(string, string)> ListQuery(string prefix, string? delimiter, int maxKeys, string? continuation)
	{
		var query = new List<(string, string)> { ("list-type", "2") };
		if (delimiter != null)
			query.Add(("delimiter", delimiter));
		query.Add(("encoding-type", "url"));
		query.Add(("max-keys", maxKeys.ToString(CultureInfo.InvariantCulture)));
		if (prefix.Length > 0)
			query.Add(("prefix", prefix));
		if (continuation != null)
			query.Add(("continuation-token", continuation));
		return query;
	}

	/// <summary>
	/// Lists one folder level. Common prefixes become folders and objects become files, collected
	/// across every page of up to 1000 keys.
	/// </summary>
	public async Task<List<SftpEntry>> ListAsync(string path, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null)
			return await ListBucketsAsync(token);

		var entries = new List<SftpEntry>();
		// The same name can come back as a prefix and as an object, or again on a later page. Only
		// the first occurrence is kept, and on a given page prefixes are handled first.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		string? marker = null;
		var paging = new ListPaging(path);
		do
		{
			token.ThrowIfCancellationRequested();
			var page = S3Xml.ParseList((await ExecuteAsync(new("GET") { Bucket = bucket, Query = ListQuery(target.Prefix, "/", 1000, marker) }, path: path, token: token)).Body);
			foreach (var prefix in page.Prefixes)
			{
				if (!prefix.StartsWith(target.Prefix, StringComparison.Ordinal))
					continue;
				// If the target prefix is "a/", the common prefix "a/b/" yields the folder name
				// "b".
				var name = prefix[target.Prefix.Length..].Trim('/');
				if (Entry(name, true) is { } entry && seen.Add(name))
					entries.Add(entry);
			}
			foreach (var item in page.Objects)
			{
				if (!item.Key.StartsWith(target.Prefix, StringComparison.Ordinal))
					continue;
				var name = item.Key[target.Prefix.Length..];
				// Skips the folder's own marker object (nothing left after the prefix), as well as
				// keys ending in "/", which are folder markers already reported as prefixes.
				if (name.Length == 0 || name.EndsWith('/'))
					continue;
				if (Entry(name, false, item.Size, item.Modified) is { } entry && seen.Add(name))
					entries.Add(entry);
			}
			if (entries.Count > MaximumEntries)
				throw Status(SftpStatusCode.Failure, L.F("plus de %lld éléments dans ce dossier : ouvrez un sous-dossier", MaximumEntries), path);
			marker = paging.Next(page);
		} while (marker != null);
		return entries;
	}

	/// <summary>
	/// Buckets are sorted by ordinal name and shown with their creation date as the modification
	/// time. Names that Entry rejects are dropped.
	/// </summary>
	private async Task<List<SftpEntry>> ListBucketsAsync(CancellationToken token)
	{
		var reply = await ExecuteAsync(new("GET"), path: "/", token: token);
		return S3Xml.ParseBuckets(reply.Body)
			.OrderBy(b => b.Name, StringComparer.Ordinal)
			.Select(b => Entry(b.Name, true, null, b.Created))
			.OfType<SftpEntry>()
			.ToList();
	}

	/// <summary>
	/// Resolves a path to attributes. The root is always a folder; a bucket is a folder once a HEAD
	/// on it succeeds; a key is first tried as an object.
	/// </summary>
	public async Task<SftpAttributes> StatAsync(string path, bool followLinks = true, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null)
			return DirectoryAttributes;
		if (target.Key.Length == 0)
		{
			await ExecuteAsync(new("HEAD") { Bucket = bucket }, path: path, token: token);
			return DirectoryAttributes;
		}
		try
		{
			var reply = await ExecuteAsync(new("HEAD") { Bucket = bucket, Key = target.Key }, path: path, token: token);
			var length = reply.ContentHeaders?.ContentLength;
			// A missing or negative Content-Length leaves the size unknown.
			ulong? size = length is >= 0 ? (ulong)length.Value : null;
			var modified = reply.ContentHeaders?.LastModified ?? (reply.Header("Last-Modified") is { } header ? S3Xml.DateFromHttp(header) : null);
			uint? time = modified is { } at ? (uint)Math.Clamp(at.ToUnixTimeSeconds(), 0L, uint.MaxValue) : null;
			return new SftpAttributes(size, null, null, 33188, null, time);
		}
		catch (SftpStatusException missing) when (missing.IsNoSuchFile)
		{
			// Un « dossier » S3 n'est qu'un préfixe : il existe dès qu'un objet le porte.
			var page = S3Xml.ParseList((await ExecuteAsync(new("GET") { Bucket = bucket, Query = ListQuery(target.Prefix, "/", 1, null) }, path: path, token: token)).Body);
			// When nothing at all sits under the prefix, the original not-found error is rethrown
			// unchanged.
			if (page.Objects.Count == 0 && page.Prefixes.Count == 0)
				throw;
			return DirectoryAttributes;
		}
	}

	/// <summary>
	/// A path that is only a bucket creates that bucket; a deeper path writes an empty marker
	/// object whose key is the path plus "/".
	/// </summary>
	public async Task MakeDirectoryAsync(string path, uint mode = 493, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null)
			throw Status(SftpStatusCode.OpUnsupported, "", path);
		if (target.Key.Length == 0)
		{
			// The bucket request body may be null, and the XML content type is added only when
			// there is a body.
			var body = S3Xml.CreateBucketRequest(Config.Region);
			var headers = new Dictionary<string, string>();
			if (body != null)
				headers["content-type"] = "application/xml";
			await ExecuteAsync(new("PUT") { Bucket = bucket, Body = body, Headers = headers }, path: path, token: token);
			return;
		}
		await ExecuteAsync(new("PUT") { Bucket = bucket, Key = target.Key + "/", Body = [] }, path: path, token: token);
	}

	public async Task RemoveFileAsync(string path, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null || target.Key.Length == 0)
			throw Status(SftpStatusCode.OpUnsupported, "", path);
		await ExecuteAsync(new("DELETE") { Bucket = bucket, Key = target.Key }, path: path, token: token);
	}

	/// <summary>
	/// Deletes a bucket, or only the "/" marker object of a folder. Objects stored under the prefix
	/// are left untouched; DeleteTreeAsync removes them.
	/// </summary>
	public async Task RemoveDirectoryAsync(string path, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null)
			throw Status(SftpStatusCode.OpUnsupported, "", path);
		if (target.Key.Length == 0)
		{
			await ExecuteAsync(new("DELETE") { Bucket = bucket }, path: path, token: token);
			return;
		}
		await ExecuteAsync(new("DELETE") { Bucket = bucket, Key = target.Key + "/" }, path: path, token: token);
	}

	public Task SetPermissionsAsync(string path, uint mode, CancellationToken token = default) =>
		throw Status(SftpStatusCode.OpUnsupported, L.T("S3 n'a pas de droits Unix"), path);

	public async Task CreateFileAsync(string path, uint mode = 420, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null || target.Key.Length == 0)
			throw Status(SftpStatusCode.Failure, L.T("Ouvrez d'abord un bucket : la racine ne contient que des buckets, on ne peut pas y créer de fichier."), null);
		// Checks for an existing file first, so creating never replaces an object with an empty
		// one.
		if (await RemoteFileTree.ExistsAsync(this, path, token))
			throw Status(SftpStatusCode.Failure, L.T("existe déjà"), path);
		await ExecuteAsync(new("PUT") { Bucket = bucket, Key = target.Key, Body = [] }, path: path, token: token);
	}

	/// <summary>
	/// Counts the batch delete requests that received a reply, including batches whose reply listed
	/// failed keys.
	/// </summary>
	public int DeleteBatches { get; private set; }

	/// Supprime par lots tous les objets sous le préfixe, puis le bucket lui-même si le chemin en est la racine.
	public async Task DeleteTreeAsync(string path, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null)
		{
			throw Status(SftpStatusCode.OpUnsupported, "", path);
		}

		string? marker = null;
		var paging = new ListPaging(path);
		do
		{
			token.ThrowIfCancellationRequested();
			// No delimiter is passed, so each page lists keys at every depth below the prefix, and
			// each page is deleted before the next is fetched.
			var page = S3Xml.ParseList((await ExecuteAsync(new("GET") { Bucket = bucket, Query = ListQuery(target.Prefix, null, 1000, marker) }, path: path, token: token)).Body);
			var keys = page.Objects.Select(o => o.Key).Where(k => target.Prefix.Length == 0 || k.StartsWith(target.Prefix, StringComparison.Ordinal)).ToList();
			if (keys.Count > 0)
			{
				await DeleteKeysAsync(keys, bucket, path, token);
			}
			marker = paging.Next(page);
		} while (marker != null);

		// Only a bucket root path also deletes the bucket, once every page has been emptied.
		if (target.Key.Length == 0)
		{
			await RemoveDirectoryAsync(path, token);
		}
	}

	/// <summary>
	/// Deletes up to 1000 keys in one POST ?delete request, the batch limit S3 sets. The body must
	/// come with its Content-MD5, computed here over the exact bytes sent.
	/// </summary>
	private async Task DeleteKeysAsync(IReadOnlyList<string> keys, string bucket, string path, CancellationToken token)
	{
		var body = S3Xml.DeleteRequest(keys);
		var spec = new Spec("POST")
		{
			Bucket = bucket,
			Query = [new("delete", "")],
			Body = body,
			Headers = new() { ["content-md5"] = Convert.ToBase64String(MD5.HashData(body)), ["content-type"] = "application/xml" },
		};
		var reply = await ExecuteAsync(spec, path: path, token: token);
		DeleteBatches++;
		// The reply can succeed as a whole while listing keys that failed; the first failure, if
		// any, is thrown with its key.
		var failure = S3Xml.ParseDeleteFailures(reply.Body).FirstOrDefault();
		if (failure != null)
		{
			throw Status(SftpStatusCode.Failure, Clean(failure.Key + " : " + (failure.Message.Length == 0 ? failure.Code : failure.Message)), path);
		}
	}

	/// Un fichier se recopie puis s'efface. Un dossier se recopie objet par objet - S3 n'a pas d'opération de
	/// déplacement - puis les originaux par lots, comme un vidage.
	public async Task RenameAsync(string from, string to, CancellationToken token = default)
	{
		var source = S3Path.Parse(from);
		var destination = S3Path.Parse(to);
		if (source.Bucket == null || destination.Bucket == null || source.Key.Length == 0 || destination.Key.Length == 0)
			throw Status(SftpStatusCode.OpUnsupported, L.T("un bucket ne se renomme pas"), from);
		bool isDirectory;
		try
		{
			// A failed Stat is treated as a file, so a missing source surfaces as the error from
			// CopyAsync.
			isDirectory = (await StatAsync(from, true, token)).IsDirectory;
		}
		catch (SftpStatusException)
		{
			isDirectory = false;
		}
		if (!isDirectory)
		{
			// The copy must succeed before the source is deleted; if it fails, the original is
			// left in place.
			await CopyAsync(source.Bucket, source.Key, destination.Bucket, destination.Key, from, token);
			await RemoveFileAsync(from, token);
			return;
		}
		string? marker = null;
		var paging = new ListPaging(from);
		var moved = new List<string>();
		do
		{
			token.ThrowIfCancellationRequested();
			var page = S3Xml.ParseList((await ExecuteAsync(new("GET") { Bucket = source.Bucket, Query = ListQuery(source.Prefix, null, 1000, marker) }, path: from, token: token)).Body);
			foreach (var item in page.Objects.Where(o => o.Key.StartsWith(source.Prefix, StringComparison.Ordinal)))
			{
				// Keys keep their part below the source prefix: with prefixes "a/" and "b/",
				// "a/x/y.txt" becomes "b/x/y.txt", and the marker "a/" becomes "b/".
				await CopyAsync(source.Bucket, item.Key, destination.Bucket, destination.Prefix + item.Key[source.Prefix.Length..], from, token);
				moved.Add(item.Key);
			}
			marker = paging.Next(page);
		} while (marker != null);
		// Originals are deleted only after every copy has succeeded, in batches of 1000. A rename
		// that fails partway leaves all sources in place, possibly beside some copies.
		for (var start = 0; start < moved.Count; start += 1000)
			await DeleteKeysAsync(moved.Skip(start).Take(1000).ToList(), source.Bucket, from, token);
	}

	/// <summary>
	/// Server-side copy: a PUT with an empty body and the source named in x-amz-copy-source, so no
	/// data passes through this client.
	/// </summary>
	private async Task CopyAsync(string sourceBucket, string sourceKey, string bucket, string key, string path, CancellationToken token)
	{
		var spec = new Spec("PUT")
		{
			Bucket = bucket,
			Key = key,
			Body = [],
			Headers = new() { ["x-amz-copy-source"] = "/" + S3Signer.Encode(sourceBucket, false) + "/" + S3Signer.Encode(sourceKey, true) },
		};
		var reply = await ExecuteAsync(spec, path: path, token: token);
		// A copy can answer with a success status yet carry an error in its body, so the body is
		// checked as well.
		if (S3Xml.ErrorInSuccessBody(reply.Body) is { } failure)
		{
			throw Status(SftpStatusCode.Failure, Clean(failure.Message.Length == 0 ? failure.Code : failure.Message), path);
		}
	}

	/// <summary>
	/// Gives the object's plain URL, for recording where a download came from. It returns null for
	/// paths without an object, or when the endpoint cannot build an address.
	/// </summary>
	public string? SourceUrl(string remotePath)
	{
		var location = S3Path.Parse(remotePath);
		if (location.Bucket == null || location.Key.Length == 0)
			return null;
		try
		{
			return Config.Endpoint.Target(location.Bucket, location.Key, RegionFor(location.Bucket)).Url.OriginalString;
		}
		catch (SftpException)
		{
			return null;
		}
	}

	public async Task DownloadAsync(string remote, string local, IProgress<(ulong Transferred, ulong? Total)>? progress = null, string? sourceUrl = null, CancellationToken token = default)
	{
		var location = S3Path.Parse(remote);
		var bucket = location.Bucket;
		if (bucket == null || location.Key.Length == 0)
			throw Status(SftpStatusCode.OpUnsupported, "", remote);

		// Creates the local file, or truncates an existing one, and the GET streams the object
		// straight into it.
		var file = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
		try
		{
			await ExecuteAsync(new("GET") { Bucket = bucket, Key = location.Key, Download = file, Progress = progress }, path: remote, token: token);
			var size = (ulong)file.Length;
			// The file is closed before MarkOfTheWeb runs, and the final progress report uses the
			// length measured before closing.
			await file.DisposeAsync();
			MarkOfTheWeb.Mark(local, sourceUrl);
			progress?.Report((size, size));
		}
		catch
		{
			await file.DisposeAsync();
			// On any failure the partial file is deleted. An IOException while deleting is
			// ignored, so the original error is the one rethrown.
			try { File.Delete(local); } catch (IOException) { }
			throw;
		}
	}

	public async Task UploadAsync(string local, string remote, IProgress<(ulong Transferred, ulong? Total)>? progress = null, CancellationToken token = default)
	{
		var target = S3Path.Parse(remote);
		var bucket = target.Bucket;
		if (bucket == null || target.Key.Length == 0)
			throw Status(SftpStatusCode.Failure, L.T("Ouvrez d'abord un bucket : la racine ne contient que des buckets, on ne peut pas y envoyer de fichiers."), null);

		var size = new FileInfo(local).Length;
		var type = ContentType(local);
		if (size >= MultipartThreshold)
		{
			await MultipartUploadAsync(local, size, bucket, target.Key, type, remote, progress, token);
			return;
		}
		// The SigV4 signature needs the payload hash before the request starts, so the whole file
		// is read once to hash it, on the thread pool, and then read again while sending.
		var hash = await Task.Run(() => S3Signer.Sha256HexOfFile(local, 0, size), token);
		// ProgressRelay calls the caller's IProgress directly, and the total is always the file
		// size measured before sending.
		var relay = progress == null ? null : new ProgressRelay((done, _) => progress.Report((done, (ulong)size)));
		var spec = new Spec("PUT")
		{
			Bucket = bucket,
			Key = target.Key,
			File = (local, 0, size),
			PayloadHash = hash,
			Headers = new() { ["content-type"] = type },
			Progress = relay,
		};
		await ExecuteAsync(spec, path: remote, token: token);
		progress?.Report(((ulong)size, (ulong)size));
	}

	/// <summary>
	/// Opens a multipart upload, sends parts concurrently, then completes it with the part list. On
	/// any failure, the running parts are cancelled and the upload is aborted.
	/// </summary>
	private async Task MultipartUploadAsync(string local, long size, string bucket, string key, string contentType, string path, IProgress<(ulong, ulong?)>? progress, CancellationToken token)
	{
		var partSize = PartSize(size, MinimumPartSize);
		// Le type doit être posé à l'ouverture de l'envoi.
		var opening = await ExecuteAsync(new("POST") { Bucket = bucket, Key = key, Query = [new("uploads", "")], Headers = new() { ["content-type"] = contentType } }, path: path, token: token);
		// Without an upload id there is nothing to abort, so this throws before the try block that
		// does the cleanup.
		var uploadId = S3Xml.ParseUploadId(opening.Body) ?? throw Status(SftpStatusCode.Failure, L.T("réponse S3 inattendue à l'ouverture de l'envoi"), path);

		// Bytes sent, keyed by part number. A part that reports again replaces its earlier value
		// instead of adding to it, so the total stays correct, and it is capped at the file size.
		var sent = new Dictionary<int, ulong>();
		void relay(int part, ulong bytes)
		{
			ulong done;
			lock (sent)
			{
				sent[part] = bytes;
				done = sent.Values.Aggregate(0UL, (a, b) => a + b);
			}
			progress?.Report((Math.Min(done, (ulong)size), (ulong)size));
		}
		// Cancelling this linked source stops the sibling parts when one of them fails, without
		// touching the caller's token.
		using var parts = CancellationTokenSource.CreateLinkedTokenSource(token);
		var running = new List<Task<(int, string)>>();
		try
		{
			var etags = new Dictionary<int, string>();
			long offset = 0;
			var number = 0;
			while (offset < size || running.Count > 0)
			{
				// Keeps up to PartConcurrency parts running. For 100 MiB with 16 MiB parts, parts
				// 1 to 4 start at once, and each part that finishes makes room for the next; part
				// 7 carries the last 4 MiB.
				while (offset < size && running.Count < PartConcurrency)
				{
					number++;
					// Part number, offset and length are copied into locals so each task keeps its
					// own values rather than the loop's changing ones.
					var part = number;
					var start = offset;
					var length = Math.Min(partSize, size - offset);
					offset += length;
					running.Add(Task.Run(async () =>
					{
						var hash = S3Signer.Sha256HexOfFile(local, start, length);
						var uploaded = await ExecuteAsync(new("PUT")
						{
							Bucket = bucket,
							Key = key,
							Query = [new("partNumber", part.ToString(CultureInfo.InvariantCulture)), new("uploadId", uploadId)],
							File = (local, start, length),
							PayloadHash = hash,
							Progress = new ProgressRelay((done, _) => relay(part, done)),
						}, path: path, token: parts.Token);
						relay(part, (ulong)length);
						return (part, uploaded.Header("ETag") ?? "");
					}, parts.Token));
				}
				var finished = await Task.WhenAny(running);
				running.Remove(finished);
				// Awaiting the finished task rethrows its failure, which sends control to the
				// catch block below.
				var (finishedPart, etag) = await finished;
				etags[finishedPart] = etag;
			}
			LastPartCount = etags.Count;
			// Every part needs its ETag for the completion request, so a part whose reply had no
			// ETag fails the whole upload.
			if (etags.Values.Any(e => e.Length == 0))
			{
				throw Status(SftpStatusCode.Failure, L.T("le serveur n'a pas renvoyé l'empreinte d'une partie"), path);
			}

			// La réponse de CompleteMultipartUpload peut annoncer un succès avec un corps d'erreur.
			var assembled = await ExecuteAsync(new("POST")
			{
				Bucket = bucket,
				Key = key,
				Query = [new("uploadId", uploadId)],
				Headers = new() { ["content-type"] = "application/xml" },
				Body = S3Xml.CompleteRequest(etags.OrderBy(e => e.Key).Select(e => (e.Key, e.Value))),
			}, path: path, token: token);
			if (S3Xml.ErrorInSuccessBody(assembled.Body) is { } failure)
			{
				throw Status(SftpStatusCode.Failure, Clean(failure.Message.Length == 0 ? failure.Code : failure.Message), path);
			}
			progress?.Report(((ulong)size, (ulong)size));
		}
		catch
		{
			// Les parties en cours se terminent avant le nettoyage.
			parts.Cancel();
			// Waits for the cancelled parts to stop before aborting, so no part is still being
			// written once the upload is gone. Only the listed exception types are ignored here.
			try { await Task.WhenAll(running); } catch (Exception cleanup) when (cleanup is SftpException or OperationCanceledException or IOException or HttpRequestException) { }

			// Un envoi abandonné continue d'occuper le stockage sans se donner à voir dans les listages.
			try { await ExecuteAsync(new("DELETE") { Bucket = bucket, Key = key, Query = [new("uploadId", uploadId)] }, path: path, token: CancellationToken.None); }
			catch (SftpException) { }
			throw;
		}
	}

	public async Task<(byte[] Content, SftpAttributes Attributes)> ReadFileAsync(string path, long limit, CancellationToken token = default)
	{
		var attributes = await StatAsync(path, true, token);
		if (attributes.IsDirectory)
			throw new SftpException(L.T("Ce n'est pas un fichier."));
		// Rejects the object before downloading when its size is known to be over the limit. The
		// size reported is clamped to long.
		if (attributes.Size is { } size && size > (ulong)limit)
			throw new FileTooLargeException((long)Math.Min(size, long.MaxValue), limit);

		var location = S3Path.Parse(path);
		// Limit is an int, so the cap stays at int.MaxValue - 1 even when the caller allows more.
		var cap = (int)Math.Min(limit, int.MaxValue - 1);
		try
		{
			var reply = await ExecuteAsync(new("GET") { Bucket = location.Bucket!, Key = location.Key, Limit = cap }, path: path, token: token);
			return (reply.Body, attributes);
		}
		catch (SftpProtocolException)
		{
			// An SftpProtocolException from the read is reported as the file being one byte over
			// the limit.
			throw new FileTooLargeException(limit + 1, limit);
		}
	}

	public async Task WriteFileAsync(string path, ReadOnlyMemory<byte> data, CancellationToken token = default)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		if (bucket == null || target.Key.Length == 0)
			throw Status(SftpStatusCode.OpUnsupported, "", path);

		// Spec.Body is an array, so the data is copied. The content type comes from the key's
		// extension.
		var spec = new Spec("PUT") { Bucket = bucket, Key = target.Key, Body = data.ToArray(), Headers = new() { ["content-type"] = ContentType(target.Key) } };
		await ExecuteAsync(spec, path: path, token: token);
	}

	/// Url complète valable pour qui la détient jusqu'à son expiration : la signature couvre le chemin
	/// et le délai, les changer rend l'adresse inutilisable.
	public string PresignedUrl(string path, int expires, DateTimeOffset? now = null)
	{
		var target = S3Path.Parse(path);
		var bucket = target.Bucket;
		// A presigned link needs an object and real credentials, because anonymous access has no
		// key to sign with.
		if (bucket == null || target.Key.Length == 0 || Config.Credentials.IsAnonymous)
			throw Status(SftpStatusCode.OpUnsupported, L.T("un lien présigné demande un objet et une clé d'accès"), path);

		// Le bucket peut se trouver ailleurs que la région de la configuration : l'adresse porte la bonne signature.
		var region = RegionFor(bucket);
		var request = Config.Endpoint.Target(bucket, target.Key, region);
		// Expiry is clamped from 1 second to 7 days (604,800 seconds). A zero or negative value
		// therefore becomes 1 second, and longer values become 7 days.
		var signed = S3Signer.PresignedQuery(Config.Credentials, region, now ?? DateTimeOffset.UtcNow, Math.Clamp(expires, 1, 7 * 86400), "GET", request.HostHeader, request.EncodedPath, []);
		// The address is built from the signed host header and encoded path, so it matches exactly
		// what the signature covers.
		return $"{(Config.Endpoint.Secure ? "https" : "http")}://{request.HostHeader}{request.EncodedPath}?{S3Signer.CanonicalQuery(signed)}";
	}

	/// Un type est envoyé ici pour ne pas tomber sur celui par défaut du serveur.
	public static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
	{
		".txt" or ".log" or ".md" => "text/plain",
		".htm" or ".html" => "text/html",
		".css" => "text/css",
		".csv" => "text/csv",
		".js" => "text/javascript",
		".json" => "application/json",
		".xml" => "application/xml",
		".pdf" => "application/pdf",
		".zip" => "application/zip",
		".tgz" or ".gz" => "application/gzip",
		".tar" => "application/x-tar",
		".png" => "image/png",
		".jpg" or ".jpeg" => "image/jpeg",
		".gif" => "image/gif",
		".webp" => "image/webp",
		".svg" => "image/svg+xml",
		".mp4" => "video/mp4",
		".mp3" => "audio/mpeg",
		_ => "application/octet-stream",
	};

	public ValueTask DisposeAsync()
	{
		// Also disposes the credentials taken from the Configuration, so those credentials should
		// not be handed to another client afterwards.
		_closed = true;
		_transport.Dispose();
		Config.Credentials.Dispose();
		return ValueTask.CompletedTask;
	}

	public sealed record Configuration(
		S3Endpoint Endpoint,
		string Region,
		S3Credentials Credentials,
		string StartPath = "/")
	{
		/// <summary>
		/// Each Configuration gets its own MemoryCertificatePins unless a pin store is supplied.
		/// </summary>
		public Core.Net.ICertificatePins Pins { get; init; } = new Core.Net.MemoryCertificatePins();
		public Func<Core.Net.CertificatePrompt, bool>? AskCertificate { get; init; }
	}

	/// <summary>
	/// Describes one request: target, query, headers, and the body as bytes, a file slice or
	/// nothing. Download is the stream that receives a GET's body.
	/// </summary>
	private sealed record Spec(string Method)
	{
		public string? Bucket { get; init; }
		public string? Key { get; init; }
		public List<(string Name, string Value)> Query { get; init; } = [];
		public Dictionary<string, string> Headers { get; init; } = [];
		public byte[]? Body { get; init; }
		public (string Path, long Offset, long Length)? File { get; init; }
		/// <summary>
		/// When null, Build hashes Body, or uses the empty-payload hash when there is no Body.
		/// </summary>
		public string? PayloadHash { get; init; }
		public IProgress<(ulong Done, ulong? Total)>? Progress { get; init; }
		public Stream? Download { get; init; }
		/// <summary>
		/// Defaults to 16 MiB; ReadFileAsync replaces it with the caller's cap.
		/// </summary>
		public int Limit { get; init; } = 16 * 1024 * 1024;
	}

	/// <summary>
	/// Guards a listing loop. It returns the next continuation token, or null when the last page
	/// was not truncated.
	/// </summary>
	private sealed class ListPaging(string path)
	{
		public const int MaximumPages = 2000;
		private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
		private int _pages;

		/// Un jeton déjà vu ou trop de pages interrompt le listage : un serveur qui boucle ne le fait pas tourner sans fin.
		public string? Next(S3Xml.ListPage page)
		{
			var token = page.Truncated ? page.NextToken : null;
			if (token == null) return null;
			// At most 2000 pages are fetched, about two million keys at 1000 per page. A token the
			// server has already sent ends the listing at once.
			if (++_pages >= MaximumPages || !_seen.Add(token))
				throw Status(SftpStatusCode.Failure, L.T("le serveur S3 ne cesse de renvoyer des pages de résultats : listage interrompu"), path);
			return token;
		}
	}

	/// IProgress ouvre un contexte de synchronisation : rapporter depuis le flux d'un envoi coûterait un saut de fil par lecture.
	private sealed class ProgressRelay(Action<ulong, ulong?> report) : IProgress<(ulong Done, ulong? Total)>
	{
		public void Report((ulong Done, ulong? Total) value) => report(value.Done, value.Total);
	}
}
