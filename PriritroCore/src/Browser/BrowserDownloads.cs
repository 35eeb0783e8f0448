namespace Priritro.Core.Browser;

using Priritro.Core.Sftp;

/// <summary>
/// Les téléchargements du navigateur. Tout venant du serveur y est hostile :
/// le nom proposé comme celui demandé dans l'entête.
/// </summary>
public static class BrowserDownloads
{
	private const int MaxName = 150;

	/// <summary>
	/// Nettoie le nom proposé par le serveur : sans chemin, sans point initial,
	/// limité en longueur et valide comme nom de fichier local.
	/// </summary>
	public static string CleanName(string suggested)
	{
		var name = (suggested ?? "").Replace("\0", "");
		// Ne garder que le dernier segment d'un chemin, en Windows (\) comme en Unix (/).
		var slash = name.LastIndexOfAny(['/', '\\']);
		if (slash >= 0) name = name[(slash + 1)..];
		// Un point initial ferait un fichier caché.
		name = name.Trim().TrimStart('.').Trim();
		if (name.Length == 0) return Localization.L.T("Téléchargement");
		if (name.Length > MaxName)
		{
			var dot = name.LastIndexOf('.');
			// An extension is kept only if it is at most 16 characters with its dot. For example,
			// a 200-character name ending in .pdf keeps its first 146 characters plus .pdf, 150 in
			// all.
			var ext = dot > 0 && name.Length - dot <= 16 ? name[dot..] : "";
			// Trailing dots and spaces left by the cut are trimmed, so the result can be shorter
			// than 150.
			name = name[..(MaxName - ext.Length)].TrimEnd('.', ' ') + ext;
		}
		var safe = SftpPath.LocalName(name);
		// Ne retomber sur le nom traduit que si le nom reçu vient d'être assaini en
		// _ ; un fichier nommé "_" reste son nom.
		return safe == "_" && name != "_" ? Localization.L.T("Téléchargement") : safe;
	}

	/// <summary>Premier nom du dossier qui ne collisionne avec rien : « x.zip » →
	/// « x 1.zip », puis « x 2.zip », et un guid au-delà. <c>taken</c>
	/// est consulté pour chaque candidat.</summary>
	public static string UniquePath(string folder, string name, System.Func<string, bool> taken)
	{
		var path = Path.Combine(folder, name);
		if (!taken(path)) return path;
		// Only the last extension is split off: archive.tar.gz gives "archive.tar 1.gz".
		var stem = Path.GetFileNameWithoutExtension(name);
		var ext = Path.GetExtension(name);
		for (var n = 1; n < 10000; n++)
		{
			path = Path.Combine(folder, $"{stem} {n}{ext}");
			if (!taken(path)) return path;
		}
		// After 9999 numbered candidates, a guid name is returned without consulting taken.
		return Path.Combine(folder, $"{stem} {Guid.NewGuid():N}{ext}");
	}

	/// <summary>
	/// Le <c>filename*=charset'lang'pourcent</c> d'un <c>Content-Disposition</c>
	/// (RFC 8187, celui qui porte les accents) ; à défaut, le <c>filename=</c>.
	/// Null sans en-tête exploitable. Ce qui sort est à assainir par
	/// <see cref="CleanName"/>.
	/// </summary>
	public static string? NameFromContentDisposition(string? header)
	{
		if (string.IsNullOrWhiteSpace(header) || header.Length > 4096) return null;
		string? plain = null;
		string? extended = null;
		foreach (var part in SplitParameters(header))
		{
			int eq = part.IndexOf('=');
			if (eq <= 0) continue;
			var key = part[..eq].Trim().ToLowerInvariant();
			var value = part[(eq + 1)..].Trim();
			if (key == "filename*")
			{
				var q1 = value.IndexOf('\'');
				var q2 = q1 < 0 ? -1 : value.IndexOf('\'', q1 + 1);
				if (q2 > q1 && q1 >= 0)
				{
					try
					{
						var charset = value[..q1];
						// Any charset other than utf-8 is decoded as Latin-1; the language between
						// the quotes is ignored.
						var encoding = charset.Equals("utf-8", StringComparison.OrdinalIgnoreCase)
							? System.Text.Encoding.UTF8 : System.Text.Encoding.Latin1;
						extended = DecodePercent(value[(q2 + 1)..], encoding);
					}
					catch (ArgumentException)
					{
					}
				}
			}
			else if (key == "filename")
			{
				plain = Unquote(value);
			}
		}
		// filename* wins over filename whatever their order; when a key repeats, its last
		// occurrence counts.
		return extended ?? plain;
	}

	/// <summary>
	/// Découpe les paramètres d'un en-tête sur les « ; » hors guillemets : un nom
	/// entre guillemets peut contenir un point-virgule.
	/// </summary>
	static IEnumerable<string> SplitParameters(string header)
	{
		var current = new System.Text.StringBuilder();
		var quoted = false;
		for (var i = 0; i < header.Length; i++)
		{
			var c = header[i];
			// Inside quotes, a backslash and the next character are kept together, so an escaped
			// quote does not end the quoted part.
			if (c == '\\' && quoted && i + 1 < header.Length)
			{
				current.Append(c).Append(header[++i]);
				continue;
			}
			if (c == '"') quoted = !quoted;
			if (c == ';' && !quoted) { yield return current.ToString(); current.Clear(); }
			else current.Append(c);
		}
		if (current.Length > 0) yield return current.ToString();
	}

	static string Unquote(string value)
	{
		if (value.Length < 2 || value[0] != '"' || value[^1] != '"') return value;
		var sb = new System.Text.StringBuilder();
		for (var i = 1; i < value.Length - 1; i++)
		{
			if (value[i] == '\\' && i + 1 < value.Length - 1) i++;
			sb.Append(value[i]);
		}
		return sb.ToString();
	}

	/// <summary>Décodage du <c>%XX</c> de <c>filename*</c>, en octets bruts puis
	/// charset annoncé : la valeur peut mêler ASCII et octets hors ASCII.</summary>
	static string DecodePercent(string value, System.Text.Encoding encoding)
	{
		var bytes = new List<byte>();
		for (var i = 0; i < value.Length; i++)
		{
			// A % not followed by two hex digits is kept as a literal.
			if (value[i] == '%' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
			{
				bytes.Add(Convert.ToByte(value[(i + 1)..(i + 3)], 16));
				i += 2;
			}
			else bytes.AddRange(encoding.GetBytes(value[i].ToString()));
		}
		return encoding.GetString([.. bytes]);
	}
}
