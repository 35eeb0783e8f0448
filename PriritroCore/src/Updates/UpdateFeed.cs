using System.Globalization;
using System.Text.Json;
using Priritro.Core.Localization;

namespace Priritro.Core.Updates;

/// <summary>
/// The only error type this layer throws. Callers catch exactly this one — an
/// update failure is never fatal to the application.
/// </summary>
public sealed class UpdateException : Exception
{
	public UpdateException(UpdateErrorKind kind, string? reason = null) : base(Describe(kind, reason))
	{
		Kind = kind;
	}

	public UpdateErrorKind Kind { get; }

	/// <summary>
	/// Every kind other than the two named falls to the unreachable-server message, with a null
	/// reason passed as an empty string.
	/// </summary>
	private static string Describe(UpdateErrorKind kind, string? reason)
	{
		return kind switch
		{
			UpdateErrorKind.NotConfigured => L.T("Le serveur de mises à jour n'est pas encore configuré."),
			UpdateErrorKind.InvalidFeed => L.T("Le fichier de mises à jour reçu n'est pas lisible."),
			_ => L.F("Impossible de joindre le serveur de mises à jour (%@).", reason ?? ""),
		};
	}
}

/// <summary>
/// One release entry.
/// </summary>
public sealed record UpdateRelease(
	string Version,
	DateTimeOffset PublishedAt,
	Uri Url,
	string? Sha256 = null,
	string? Notes = null,
	Uri? ArchiveUrl = null,
	string? ArchiveSha256 = null)
{
	private static readonly System.Text.RegularExpressions.Regex Hex64 =
		new(@"^[0-9a-fA-F]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

	/// <summary>
	/// Whether this release can be installed without opening a download page.
	/// Both the address and the digest are trusted only when the feed, itself
	/// signed, supplied them together.
	/// </summary>
	public bool IsInstallable
	{
		get
		{
			// All four must hold. A digest without an address, or an address without a digest,
			// leaves the release to a download page.
			return ArchiveUrl is { } archiveUrl
				&& ArchiveSha256 is { } digest
				&& UpdateConfig.IsAllowed(archiveUrl)
				&& Hex64.IsMatch(digest);
		}
	}
}

/// <summary>
/// A release's version number made of its dot-separated numeric components. A
/// missing component counts as zero, so 1.4 and 1.4.0 are the same version.
/// </summary>
public sealed class VersionNumber : IComparable<VersionNumber>
{
	public IReadOnlyList<long> Parts { get; }

	public bool IsPrerelease { get; }

	private VersionNumber(long[] parts, bool prerelease)
	{
		Parts = parts;
		IsPrerelease = prerelease;
	}

	/// <summary>
	/// Parses a version such as <c>1.4.2</c>, <c>1.4</c> or <c>1.5-beta1</c>.
	/// Anything unrecognized is <see langword="null"/>, which callers treat as
	/// "not an update" rather than as an error worth reporting.
	/// </summary>
	public static VersionNumber? Parse(string? text)
	{
		if (text is null) return null;
		string trimmed = text.Trim(' ', '\t');
		int dash = trimmed.IndexOf('-');
		// Everything after the first dash is dropped, so 1.5-beta1 and 1.5-beta2 compare as equal.
		// The dash only marks a prerelease.
		string core = dash < 0 ? trimmed : trimmed[..dash];
		if (core.Length == 0) return null;

		var parts = new List<long>();
		foreach (string part in core.Split('.'))
		{
			// A limit of 18 characters keeps every accepted value below long.MaxValue (about
			// 9.2e18), so parsing never overflows. An empty part, as in 1..4 or 1.4., rejects the
			// whole version.
			if (part.Length == 0
				|| part.Length > 18
				|| !long.TryParse(part, NumberStyles.AllowLeadingSign,
					CultureInfo.InvariantCulture, out var number)
				|| number < 0
				|| part.StartsWith('-'))
			{
				return null;
			}
			parts.Add(number);
		}
		return new VersionNumber(parts.ToArray(), dash >= 0);
	}

	public int CompareTo(VersionNumber? other)
	{
		// Any version sorts after null.
		if (other is null) return 1;
		// Shorter lists are padded with zeros, so [1,4] against [1,4,0] reaches the prerelease
		// check as a tie.
		int width = Math.Max(Parts.Count, other.Parts.Count);
		for (int index = 0; index < width; index++)
		{
			long mine = index < Parts.Count ? Parts[index] : 0;
			long theirs = index < other.Parts.Count ? other.Parts[index] : 0;
			if (mine != theirs) return mine < theirs ? -1 : 1;
		}
		// A beta1 of 1.5 is older than 1.5.
		if (IsPrerelease == other.IsPrerelease) return 0;
		return IsPrerelease ? -1 : 1;
	}

	public static bool operator <(VersionNumber a, VersionNumber b) => a.CompareTo(b) < 0;
	public static bool operator >(VersionNumber a, VersionNumber b) => a.CompareTo(b) > 0;
	public static bool operator <=(VersionNumber a, VersionNumber b) => a.CompareTo(b) <= 0;
	public static bool operator >=(VersionNumber a, VersionNumber b) => a.CompareTo(b) >= 0;
}

/// <summary>
/// What the update feed says about a version that is no longer supported.
/// </summary>
public sealed record RequiredUpdate(string ObsoleteUpTo, UpdateRelease Release);

/// <summary>
/// The signed list the update server publishes.
/// </summary>
public sealed record UpdateFeed(
	IReadOnlyList<UpdateRelease> Releases,
	string? ObsoleteUpTo = null)
{
	/// <summary>The largest feed accepted before parsing.</summary>
	public const int MaximumSize = 256_000;

	/// <summary>
	/// Checks the signature, then parses. Parsing before authenticating would
	/// let an unsigned response trigger it; here a forgery never reaches it.
	/// </summary>
	/// <exception cref="UpdateException">
	/// <see cref="UpdateErrorKind.InvalidFeed"/> when the signature does not
	/// match the body.
	/// </exception>
	public static UpdateFeed Decode(ReadOnlySpan<byte> body, string signature, byte[] publicKey)
	{
		// The size check runs first, so an oversized body is never passed to verification.
		if (body.Length > MaximumSize || !Ed25519Signature.Verify(publicKey, body, signature))
		{
			throw new UpdateException(UpdateErrorKind.InvalidFeed, null);
		}
		return Decode(body);
	}

	public static UpdateFeed Decode(ReadOnlySpan<byte> body)
	{
		// The size check is repeated here because this overload can be called without a signature.
		if (body.Length > MaximumSize)
		{
			throw new UpdateException(UpdateErrorKind.InvalidFeed, null);
		}

		try
		{
			// Nesting beyond 16 levels makes parsing throw JsonException, which becomes
			// InvalidFeed.
			using var document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("releases", out JsonElement list)
				|| list.ValueKind != JsonValueKind.Array)
			{
				throw new UpdateException(UpdateErrorKind.InvalidFeed, null);
			}

			var releases = new List<UpdateRelease>();
			foreach (JsonElement item in list.EnumerateArray())
			{
				releases.Add(ReadRelease(item));
			}

			// An empty releases array is accepted and yields a feed with no releases.
			return new UpdateFeed(releases, OptionalString(root, "obsoleteUpTo"));
		}
		catch (Exception exception)
			when (exception is JsonException or FormatException
				or InvalidOperationException or KeyNotFoundException)
		{
			// Only parsing failures land here: a missing property, a value of the wrong JSON kind,
			// or malformed or too deeply nested JSON. The UpdateException from the shape check is
			// not in the filter and passes through unchanged.
			throw new UpdateException(UpdateErrorKind.InvalidFeed, null);
		}
	}

	private static UpdateRelease ReadRelease(JsonElement item)
	{
		if (item.ValueKind != JsonValueKind.Object) throw new FormatException();
		string version = item.GetProperty("version").GetString() ?? throw new FormatException();
		DateTimeOffset published = ParseDate(item.GetProperty("publishedAt").GetString());
		Uri url = ParseUri(item.GetProperty("url").GetString()) ?? throw new FormatException();
		string? archive = OptionalString(item, "archiveURL");
		// An archiveURL that is present but not absolute rejects the whole feed rather than being
		// dropped.
		Uri? archiveUrl = archive is null ? null : ParseUri(archive) ?? throw new FormatException();
		return new UpdateRelease(
			version,
			published,
			url,
			OptionalString(item, "sha256"),
			OptionalString(item, "notes"),
			archiveUrl,
			OptionalString(item, "archiveSHA256"));
	}

	private static string? OptionalString(JsonElement element, string name)
	{
		// An absent property and an explicit null both give null. Any other non-string value makes
		// GetString throw, which rejects the feed.
		if (!element.TryGetProperty(name, out JsonElement value)
			|| value.ValueKind == JsonValueKind.Null)
		{
			return null;
		}
		return value.GetString() ?? throw new FormatException();
	}

	private static DateTimeOffset ParseDate(string? text)
	{
		// A date with no offset at all is not accepted, so the value always
		// names one unambiguous instant. Two fixed-width shapes accept optional
		// fractional seconds.
		string[] formats = ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];
		if (text is null || !DateTimeOffset.TryParseExact(
				text,
				formats,
				CultureInfo.InvariantCulture,
				DateTimeStyles.None,
				out DateTimeOffset parsed))
		{
			throw new FormatException();
		}
		return parsed;
	}

	private static Uri? ParseUri(string? text)
	{
		return text is not null
			&& Uri.TryCreate(text, UriKind.Absolute, out Uri? parsed)
			? parsed
			: null;
	}
}
