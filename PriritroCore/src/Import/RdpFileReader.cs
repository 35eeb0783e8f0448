/*
 * Imports remote desktop connection files into a ParsedImport by walking the given paths. Folders
 * are mirrored recursively. Zip archives are sized from their end records, then opened and rebuilt
 * into a folder tree. Each matching file is read under a byte cap and handed to the State's
 * parser. One State object is passed through every call of an import and holds the running
 * counters behind the file, entry and byte limits, so those limits apply to the whole import.
 * Parse turns the name:type:value text into a Session plus an extra JSON settings object, and
 * warns about options it does not carry over.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>Imports Microsoft Remote Desktop ".rdp" files, directly or from zip archives.</summary>
public static class RdpFileReader
{
	/// <summary>Acceptance limits shared with the other importers.</summary>
	public const int MaxFiles = 2000, MaxFileBytes = 256 * 1024;
	/// <summary>
	/// Checked per archive, and also summed over every archive of one import through
	/// State.ArchiveEntries.
	/// </summary>
	public const int MaxArchiveEntries = 20000;
	/// <summary>
	/// Caps both the declared uncompressed sizes (AnnouncedBytes) and the bytes actually inflated
	/// (ArchiveBytes), at 100 MiB each.
	/// </summary>
	public const long MaxArchiveBytes = 100L << 20;
	/// <summary>
	/// Limit on the compressed archive file itself, checked on the stream length before any zip
	/// parsing.
	/// </summary>
	public const long MaxArchiveFileBytes = 128L << 20;

	/// <summary>Deepest folder hierarchy mirrored when importing.</summary>
	private const int MaxFolderDepth = 32;

	/// <summary>Reads .rdp files and folders holding some into one sub-folder of <paramref name="rootFolder"/>.</summary>
	public static ParsedImport Read(IEnumerable<string> paths, string rootFolder)
	{
		// A fresh State per call keeps counters from one import out of the next.
		return ReadFiles(paths, rootFolder, new State());
	}

	/// <summary>
	/// Takes a caller-built State, so the extension, parser and empty-result message can be
	/// replaced.
	/// </summary>
	internal static ParsedImport ReadFiles(
		IEnumerable<string> paths, string rootFolder, State state)
	{
		var result = new ParsedImport();
		foreach(var path in paths)
		{
			string name;
			bool directory;
			try
			{
				var info = new FileInfo(path);
				directory = Directory.Exists(path);
				// A path that is neither an existing folder nor an existing file is ignored
				// without a warning.
				if(!directory && !info.Exists) continue;
				// Trimming the trailing separator makes a path like C:\data\ yield "data" rather
				// than an empty name.
				name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
			}
			catch(Exception error) when(error is IOException or UnauthorizedAccessException or
				ArgumentException or NotSupportedException)
			{
				continue;
			}
			// Folders and archives get a sub-folder named after them; a loose file lands directly
			// in rootFolder.
			if(directory)
				ReadFolder(new DirectoryInfo(path), result,
					ImportNames.Join(rootFolder, ImportNames.SafeFolderName(name)), state, 0);
			else if(HasExtension(name, ".zip"))
				ReadArchive(path, result, ImportNames.Join(rootFolder, ImportNames.SafeFolderName(
					Path.GetFileNameWithoutExtension(name))), state);
			else if(HasExtension(name, state.Extension))
				AddFile(new FileInfo(path), rootFolder, result, state);
		}
		// Added only when nothing at all was produced, so an import with only skips or warnings
		// does not also say nothing was found.
		if(result.Sessions.Count == 0 && result.Skipped.Count == 0 && result.Warnings.Count == 0)
			result.Warn(state.NothingFound());
		return result;
	}

	/// <summary>True when a file name ends with the extension, ignoring case.</summary>
	private static bool HasExtension(string name, string extension)
	{
		return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Reads one folder; each import folder keeps its sub-folders.</summary>
	private static void ReadFolder(
		DirectoryInfo folder, ParsedImport result, string target, State state, int depth)
	{
		// Registered before the depth check, so an empty or too-deep folder still appears in the
		// result.
		result.AddFolder(target);
		if(depth >= MaxFolderDepth) return;
		List<FileSystemInfo> children;
		try
		{
			// Hidden, system and inaccessible children are filtered during enumeration, and Take
			// bounds how many are loaded for one folder.
			children = folder.EnumerateFileSystemInfos("*", new EnumerationOptions
			{
				RecurseSubdirectories = false,
				IgnoreInaccessible = true,
				AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
				MatchType = MatchType.Simple,
				ReturnSpecialDirectories = false
			}).Take(MaxArchiveEntries + 1).ToList();
		}
		catch(Exception error) when(error is IOException or UnauthorizedAccessException or
			System.Security.SecurityException)
		{
			// A folder that can not be listed stays empty instead of failing the import.
			return;
		}
		// Natural ordering fixes the order of added sessions, whatever order the file system
		// returns.
		foreach(var child in children.OrderBy(e => e.Name, ImportNames.Natural))
		{
			// Dot-prefixed names and reparse points such as links are not followed, so a link can
			// not loop back into a parent.
			if(child.Name.StartsWith('.') ||
			   child.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
			if(child is DirectoryInfo sub)
				ReadFolder(sub, result, ImportNames.Join(target, ImportNames.SafeFolderName(child.Name)),
					state, depth + 1);
			else if(child is FileInfo file && HasExtension(file.Name, state.Extension))
				AddFile(file, target, result, state);
			else if(child is FileInfo archive && HasExtension(archive.Name, ".zip"))
				ReadArchive(archive.FullName, result, ImportNames.Join(target,
					ImportNames.SafeFolderName(Path.GetFileNameWithoutExtension(archive.Name))), state);
		}
	}

	/// <summary>Counts one examined item and rejects imports that are too large.</summary>
	private static void Count(State state)
	{
		// The check runs on each examined file, even one later skipped; the 2001st aborts the
		// whole import.
		if(++state.Scanned > MaxFiles)
			throw new ImportException(L.F("Trop de fichiers (plus de %lld). Choisissez un dossier plus petit.", (long) MaxFiles));
	}

	/// <summary>Reads one .rdp file, skipping it when it can not be read.</summary>
	private static void AddFile(FileInfo file, string folder, ParsedImport result, State state)
	{
		Count(state);
		var name = ImportNames.CleanName(Path.GetFileNameWithoutExtension(file.Name));
		byte[] data;
		try
		{
			// Oversized files are skipped without being read, and ReadFile is given the same cap.
			if(file.Length > MaxFileBytes) { result.Skip(name); return; }
			data = ImportText.ReadFile(file.FullName, MaxFileBytes);
		}
		catch(Exception error) when(error is ImportException or IOException or UnauthorizedAccessException)
		{
			// Read failures only skip this file instead of aborting the import.
			result.Skip(name);
			return;
		}
		// The parser receives result so it can add its own warnings.
		Append(state.Parser(data, name, folder, result), name, result);
	}

	/// <summary>Keeps a parsed session or lists its name as skipped.</summary>
	private static void Append(Session? session, string name, ParsedImport result)
	{
		if(session != null) result.Add(session);
		else result.Skip(name);
	}

	/// <summary>Builds an archive reading message.</summary>
	private static ImportException ArchiveError(string reason)
	{
		return new ImportException(L.F("Archive illisible : %@", reason));
	}

	/// <summary>Builds an archive size refusal message.</summary>
	private static ImportException TooLarge()
	{
		return ArchiveError(L.F("trop volumineuse (plus de %lld Mo ou %lld fichiers)",
			MaxArchiveBytes >> 20, (long) MaxArchiveEntries));
	}

	/// <summary>Opens the archive, checking its declared entry count before any entry reading.</summary>
	private static void ReadArchive(string path, ParsedImport result, string folder, State state)
	{
		try
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
				FileShare.Read, 64 * 1024);
			// Cheapest checks come first: file length, then the entry count in the end record,
			// then ZipArchive's count, then the running totals across archives.
			if(stream.Length > MaxArchiveFileBytes) throw TooLarge();
			var announced = AnnouncedEntryCount(stream);
			if(announced == null) throw ArchiveError(L.T("ce n'est pas une archive .zip valide"));
			if(announced.Value > MaxArchiveEntries) throw TooLarge();
			// AnnouncedEntryCount moved the position, so it is reset before ZipArchive reads the
			// stream.
			stream.Position = 0;
			using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false);
			if(archive.Entries.Count > MaxArchiveEntries) throw TooLarge();
			// Entry counts and declared sizes accumulate in State, so all archives of one import
			// share one budget.
			state.ArchiveEntries += archive.Entries.Count;
			if(state.ArchiveEntries > MaxArchiveEntries) throw TooLarge();
			foreach(var entry in archive.Entries)
			{
				// Declared lengths are summed before any entry is inflated; Math.Max keeps a
				// negative value from lowering the sum.
				state.AnnouncedBytes += Math.Max(0, entry.Length);
				if(state.AnnouncedBytes > MaxArchiveBytes) throw TooLarge();
			}
			ReadEntries(archive, result, folder, state);
		}
		catch(ImportException)
		{
			// An ImportException already carries its message, so it passes through instead of
			// being rewrapped below.
			throw;
		}
		catch(Exception error) when(error is InvalidDataException or IOException
			or UnauthorizedAccessException or NotSupportedException or ArgumentException)
		{
			// Other failures become one of two fixed reasons and abort the whole import, since
			// ReadFiles does not catch ImportException.
			throw ArchiveError(error is InvalidDataException
				? L.T("ce n'est pas une archive .zip valide") : L.T("ouverture impossible"));
		}
	}

	/// <summary>
	/// Declared entry count, or null when the file ending is not a complete zip. BCL does not
	/// expose this count before ZipArchive reads every entry, which could itself allocate a lot.
	/// </summary>
	internal static long? AnnouncedEntryCount(Stream stream)
	{
		// 22 bytes is the zip end-of-central-directory record with an empty comment, the shortest
		// possible ending.
		if(stream.Length < 22) return null;
		// The record lies within the last 65535 + 22 = 65557 bytes (largest comment plus record);
		// 20 more bytes reach the Zip64 locator stored just before it.
		var bytes = (int) Math.Min(stream.Length, 65557 + 20);
		var tail = new byte[bytes];
		stream.Position = stream.Length - bytes;
		stream.ReadExactly(tail);
		// Scanning backwards finds the signature nearest the end first.
		for(var i = bytes - 22; i >= 0; i--)
		{
			if(BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i)) != 0x06054B50) continue;
			// Offset 10 holds the total entry count; 0xFFFF means the real count may be in the
			// Zip64 record.
			var count = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(i + 10));
			if(count != ushort.MaxValue) return count;
			// Without a Zip64 locator signature 20 bytes earlier, 65535 is taken as the literal
			// count.
			if(i < 20 || BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i - 20)) != 0x07064B50)
				return count;
			// The locator stores the Zip64 record offset at its byte 8, which is i - 12 in the
			// tail.
			var zip64 = (long) BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(i - 12));
			// A negative offset after the cast, or one running past the stream, is reported as not
			// a zip.
			if(zip64 < 0 || zip64 + 56 > stream.Length) return null;
			var block = new byte[56];
			stream.Position = zip64;
			stream.ReadExactly(block);
			if(BinaryPrimitives.ReadUInt32LittleEndian(block) != 0x06064B50) return null;
			// Byte 32 of the Zip64 record holds the total entry count; a value above long.MaxValue
			// is clamped and still fails the caller's limit.
			var announced = BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(32));
			return announced > long.MaxValue ? long.MaxValue : (long) announced;
		}
		return null;
	}

	/// <summary>Rebuilds archive folders and reads every file.</summary>
	private static void ReadEntries(ZipArchive archive, ParsedImport result, string folder, State state)
	{
		// Entries are grouped by path into a tree first, so folders are emitted in natural order
		// whatever the archive order.
		var tree = new ArchiveNode();
		foreach(var entry in archive.Entries)
		{
			var parts = SplitEntryName(entry.FullName);
			// A file using separators the importer does not understand is not dropped silently.
			if(parts == null)
			{
				// Only names with the import extension are listed as skipped; other rejected
				// entries are ignored.
				if(HasExtension(entry.FullName, state.Extension))
					result.Skip(ImportNames.CleanName(entry.Name));
				continue;
			}
			// Empty paths, dot-prefixed parts and __MACOSX folders are ignored wherever they
			// appear in the path.
			if(parts.Count == 0 ||
			   parts.Any(p => p.StartsWith('.') || p.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase)))
				continue;
			// A trailing separator marks a folder entry, all of whose parts become folders; for a
			// file, the last part is its name.
			var directory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
			// A nested archive aborts the whole import rather than being skipped.
			if(!directory && HasExtension(parts[^1], ".zip"))
				throw ArchiveError(L.T("elle contient d'autres archives .zip (non prises en charge)"));
			ArchiveNode node = tree;
			// Parts beyond MaxFolderDepth are not created, so a file under 40 folders is attached
			// to the 32nd.
			for(int i = 0, depth = directory ? parts.Count : parts.Count - 1;
				i < depth && i < MaxFolderDepth; i++)
			{
				// Folders compares keys case-insensitively, so A/x.rdp and a/y.rdp share one node.
				if(!node.Folders.TryGetValue(parts[i], out var next))
					node.Folders[parts[i]] = next = new ArchiveNode();
				node = next;
			}
			if(!directory) node.Files.Add((parts[^1], entry));
		}
		Walk(tree, folder, result, state);
	}

	/// <summary>Copies a folder tree, sub-folders first, into the source tree.</summary>
	private static void Walk(ArchiveNode node, string target, ParsedImport result, State state)
	{
		// Each node adds its folder even when it holds no matching files.
		result.AddFolder(target);
		// Folders and files are sorted together by natural name order, so they interleave instead
		// of folders coming first.
		var items = node.Folders.Select(f => (f.Key, (ArchiveNode?) f.Value, (ZipArchiveEntry?) null))
			.Concat(node.Files.Select(f => (f.Name, (ArchiveNode?) null, (ZipArchiveEntry?) f.Entry)))
			.OrderBy(i => i.Item1, ImportNames.Natural);
		foreach(var (name, child, entry) in items)
		{
			if(child != null)
				Walk(child, ImportNames.Join(target, ImportNames.SafeFolderName(name)), result, state);
			else if(entry != null && HasExtension(name, state.Extension))
				AddEntry(entry, Path.GetFileNameWithoutExtension(name), target, result, state);
		}
	}

	/// <summary>Reads one archive entry, capped in size during the reading itself.</summary>
	private static void AddEntry(
		ZipArchiveEntry entry, string rawName, string folder, ParsedImport result, State state)
	{
		// Counted before the size check, so an oversized entry still uses one of the MaxFiles
		// slots.
		Count(state);
		var name = ImportNames.CleanName(rawName);
		// The declared length can be wrong, so the loop below checks the cap again on the bytes
		// actually inflated.
		if(entry.Length > MaxFileBytes) { result.Skip(name); return; }
		byte[] data;
		try
		{
			using var stream = entry.Open();
			using var memory = new MemoryStream();
			var buffer = new byte[16 * 1024];
			int read;
			while((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				// ArchiveBytes totals the whole import, so this aborts it, while passing the
				// per-file cap only skips the entry.
				if((state.ArchiveBytes += read) > MaxArchiveBytes) throw TooLarge();
				// The entry is skipped at the first 16 KiB read whose data would push it past
				// 262144 bytes.
				if(memory.Length + read > MaxFileBytes) { result.Skip(name); return; }
				memory.Write(buffer, 0, read);
			}
			data = memory.ToArray();
		}
		catch(Exception error) when(error is InvalidDataException or IOException or NotSupportedException)
		{
			// Corrupt or unsupported entry data skips only that entry.
			result.Skip(name);
			return;
		}
		Append(state.Parser(data, name, folder, result), name, result);
	}

	/// <summary>Cuts one archive entry path into its folder chain, or null when not safe.</summary>
	internal static List<string>? SplitEntryName(string fullName)
	{
		// Empty names, rooted paths and drive prefixes such as C: are refused outright.
		if(fullName.Length == 0 || fullName[0] is '/' or '\\' || fullName.Length >= 2 && fullName[1] == ':')
			return null;
		var parts = new List<string>();
		foreach(var part in fullName.Split('/', '\\'))
		{
			// Parts left empty by doubled or trailing separators, and "." parts, are dropped, so
			// "a//./b" gives [a, b].
			if(part.Length == 0 || part == ".") continue;
			// "..", any colon or a control character rejects the whole entry, not just that part.
			if(part == ".." || part.Contains(':') || part.Any(char.IsControl)) return null;
			parts.Add(part);
		}
		return parts;
	}

	/// <summary>Settings from the .rdp text: one "name:type:value" per line, types s, i, b.</summary>
	public static Dictionary<string, string> Settings(string text)
	{
		// Keys are lowercased before storing; a later line with the same key overwrites an earlier
		// one.
		var result = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach(var line in ImportText.Lines(text))
		{
			// At most three parts, so a value holding colons stays whole: "full
			// address:s:srv:3390" keeps "srv:3390".
			var parts = line.Trim().Split(':', 3);
			// Lines without two colons or with another type letter are ignored; the type letter is
			// matched case-sensitively.
			if(parts.Length != 3 || parts[1] is not ("s" or "i" or "b")) continue;
			// Only the key is normalized; the value keeps its case and spacing, and the readers in
			// Parse trim it.
			result[parts[0].ToLowerInvariant().Trim()] = parts[2];
		}
		return result;
	}

	/// <summary>The listed resolutions: fitWindow plus the most common desktop sizes.</summary>
	public static readonly string[] Resolutions = { "fitWindow", "800x600", "1024x768", "1280x720",
		"1280x800", "1280x1024", "1366x768", "1440x900", "1600x900", "1600x1200", "1680x1050",
		"1920x1080", "1920x1200", "2560x1080", "2560x1440", "3440x1440", "3840x2160" };

	/// <summary>Turns the raw bytes of one RDP file into a Session, or null when unusable.</summary>
	public static Session? Parse(ReadOnlySpan<byte> data, string name, string folder, ParsedImport result)
	{
		var values = Settings(ImportText.Decode(data));
		// Text gives trimmed text or "", Number a signed integer or null, and Flag null when
		// missing or not numeric, otherwise true for any non-zero value.
		string Text(string key) => values.TryGetValue(key, out var v) ? v.Trim() : "";
		int? Number(string key)
		{
			return values.TryGetValue(key, out var v) && int.TryParse(v.Trim(),
				NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : null;
		}
		bool? Flag(string key) { var n = Number(key); return n == null ? null : n != 0; }

		var session = Session.New(SessionType.Rdp, folder);
		session.Name = name;
		var (host, addressPort, badSuffix) = SplitAddressChecked(Text("full address"));
		// Returning null makes the caller list the file as skipped.
		if(host.Length == 0) return null;
		session.Host = host;
		// A port in the address wins; "server port" applies only in 1-65535. "srv:3390" with
		// server port 4000 gives 3390, and "srv" with neither gives 3389.
		var port = Number("server port") is > 0 and <= 65535 ? Number("server port")!.Value : 0;
		session.Port = addressPort ?? (port > 0 ? port : 3389);
		// The warning names the port actually chosen after the fallback above.
		if(badSuffix != null)
			result.Warn(L.F("%@ : port « %@ » invalide dans l'adresse, le port %lld est utilisé.", name,
				ImportNames.CleanName(badSuffix), (long) session.Port));

		var user = Text("username");
		var domain = Text("domain");
		var slash = user.IndexOf('\\');
		if(slash >= 0)
		{
			if(domain.Length == 0) domain = user[..slash];
			user = user[(slash + 1)..];
		}
		session.Username = user;

		// The settings below only override the keys they find, leaving the other defaults.
		var extra = RdpJson.Defaults();
		extra["domain"] = domain;

		var width = Number("desktopwidth");
		var height = Number("desktopheight");
		// A fixed size is kept only if dynamic resolution is not on and smart sizing is off,
		// unless dynamic resolution is explicitly 0. So 1920x1080 with smart sizing 1 and no
		// dynamic line is dropped, and unlisted sizes are ignored.
		if(width is int w && height is int h && Flag("dynamic resolution") != true &&
		   (Flag("smart sizing") != true || Flag("dynamic resolution") == false))
		{
			var size = w.ToString(CultureInfo.InvariantCulture) + "x" + h.ToString(CultureInfo.InvariantCulture);
			if(Resolutions.Contains(size)) extra["resolution"] = size;
		}
		// Only mode 2 is mapped; other values keep the default.
		if(Number("screen mode id") == 2) extra["fullScreen"] = true;
		if(Flag("use multimon") == true) extra["multiMonitor"] = true;
		// Clipboard is copied both ways; the other redirections are only switched on, never off.
		if(Flag("redirectclipboard") is bool clipboard) extra["redirectClipboard"] = clipboard;
		// A non-empty drive list also enables drive redirection.
		if(Flag("redirectdrives") == true || Text("drivestoredirect").Length > 0)
			extra["redirectDrives"] = true;
		if(Flag("redirectprinters") == true) extra["redirectPrinters"] = true;
		if(Flag("redirectsmartcards") == true) extra["redirectSmartCards"] = true;
		// 1 maps to "remote" and 2 to "none"; 0 or other values keep the default.
		if(Number("audiomode") is 1 or 2)
			extra["audio"] = Number("audiomode") == 1 ? "remote" : "none";

		if(Flag("administrative session") == true) extra["adminConsole"] = true;
		// Only explicit zeros turn these off; missing lines keep the defaults.
		if(Flag("enablecredsspsupport") == false) extra["useNLA"] = false;
		if(Flag("autoreconnection enabled") == false) extra["autoReconnect"] = false;
		if(Flag("enablerdsaadauth") == true) extra["entraID"] = true;

		var gateway = Text("gatewayhostname");
		// A missing usage method is null, not 0, so a gateway host alone is still used.
		if(gateway.Length > 0 && Number("gatewayusagemethod") != 0)
		{
			extra["gateway"] = gateway;
			// Other non-zero methods keep the default gateway mode.
			if(Number("gatewayusagemethod") == 4) extra["gatewayMode"] = "exceptLocal";
			var gatewayUser = Text("gatewayusername");
			if(gatewayUser.Length > 0)
			{
				var gatewaySlash = gatewayUser.IndexOf('\\');
				// Split like the main user, with the domain stored on its own; any gateway user
				// implies separate credentials.
				if(gatewaySlash >= 0)
				{
					extra["gatewayDomain"] = gatewayUser[..gatewaySlash];
					gatewayUser = gatewayUser[(gatewaySlash + 1)..];
				}
				extra["gatewayUser"] = gatewayUser;
				extra["gatewaySeparateCredentials"] = true;
			}
		}

		var shell = Text("alternate shell");
		// Always written, empty when absent; the working directory only accompanies a shell.
		extra["startProgram"] = shell;
		if(shell.Length > 0) extra["startDirectory"] = Text("shell working directory");
		extra["loadBalanceInfo"] = Text("loadbalanceinfo");
		extra["hyperVMachineID"] = Text("pcb");

		// Written before the warnings, which never stop the session from being returned.
		RdpJson.Write(session, extra);
		if(Flag("remoteapplicationmode") == true)
			result.Warn(L.F("%@ : application distante (RemoteApp) non prise en charge, le bureau complet s'ouvrira.", name));
		// Only the key's presence is checked; its value is never read.
		if(values.ContainsKey("password 51"))
			result.Warn(L.F("%@ : le mot de passe enregistré n'est pas repris (il reste lié au compte Windows).", name));
		return session;
	}

	/// <summary>Splits "host", "host:port" and "[host]:port" (Priritro accepts the same forms).</summary>
	public static (string Host, int? Port) SplitAddress(string address)
	{
		// The bad suffix is dropped, so callers just get no port.
		var (host, port, _) = SplitAddressChecked(address);
		return (host, port);
	}

	/// <summary>
	/// Like SplitAddress, but reports as Error an explicit port that is not usable instead of
	/// failing silently: invalid content after the brackets or after the colon (the remainder is
	/// returned for the error message), a port outside 1-65535 or one the host can not parse.
	/// “host:3389:4000” and IPv6 without brackets are probably a good host: they do not count.
	/// </summary>
	public static (string Host, int? Port, string? BadSuffix) SplitAddressChecked(string address)
	{
		var s = address.Trim();
		// Between brackets is the host, even an IPv6 address with colons.
		if(s.StartsWith('['))
		{
			var end = s.IndexOf(']');
			if(end > 0)
			{
				var host = s[1..end];
				var rest = s[(end + 1)..];
				// Text after ']' that does not start with ':' is ignored: "[::1]x" gives host ::1
				// and no port.
				if(!rest.StartsWith(':')) return (host, null, null);
				// NumberStyles.None rejects signs and spaces; "[::1]:70000" gives host ::1, no
				// port and suffix "70000".
				return int.TryParse(rest[1..], NumberStyles.None, CultureInfo.InvariantCulture,
					out var p) && p is > 0 and <= 65535 ? (host, p, null) : (host, null, rest[1..]);
			}
		}
		// More than one colon keeps the whole text as the host with no port.
		if(s.Count(c => c == ':') > 1) return (s, null, null);
		var colon = s.LastIndexOf(':');
		if(colon < 0) return (s, null, null);
		var value = s[(colon + 1)..];
		// ":3389" yields an empty host with port 3389, which Parse then rejects.
		if(int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port) &&
		   port is > 0 and <= 65535) return (s[..colon], port, null);
		// A leading colon without a valid port keeps the whole text; otherwise "srv:abc" gives
		// host srv, no port and suffix "abc".
		return colon == 0 ? (s, null, null) : (s[..colon], null, value);
	}

	/// <summary>Per-import parser settings, isolated between concurrent imports in the same process.</summary>
	internal sealed class State
	{
		/// <summary>
		/// Scanned counts files across the import for MaxFiles; the long fields total inflated
		/// bytes, entries and declared sizes over every archive.
		/// </summary>
		public int Scanned;
		public long ArchiveBytes, ArchiveEntries, AnnouncedBytes;
		/// <summary>
		/// Decides which files are handed to Parser, both on disk and inside archives.
		/// </summary>
		public string Extension = ".rdp";
		/// <summary>
		/// A null return lists the file as skipped.
		/// </summary>
		public Func<byte[], string, string, ParsedImport, Session?> Parser =
			(data, name, folder, result) => Parse(data, name, folder, result);
		public Func<string> NothingFound = () => L.T("Aucun fichier .rdp trouvé.");
	}

	/// <summary>One archive folder: its sub-folders and the .rdp files it holds directly.</summary>
	private sealed class ArchiveNode
	{
		public Dictionary<string, ArchiveNode> Folders { get; } =
			new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Each entry keeps its own file name; names may repeat, and each is read.
		/// </summary>
		public List<(string Name, ZipArchiveEntry Entry)> Files { get; } = new();
	}
}
