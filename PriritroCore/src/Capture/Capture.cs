/*
 * Builds, launches and reads back a background pktmon capture run by an elevated PowerShell
 * script. Build checks the directory, stop file, user SID and filter, then emits a script that
 * creates a locked-down folder and stops early if pktmon filters already exist. Otherwise it adds
 * this filter's entries, starts the capture, and waits for the stop file or the time limit. It
 * then stops the capture and converts it to pcapng. A finally block stops the capture, removes the
 * added filters, writes etat.txt and hands the folder back to the user. BuildArguments and
 * CreateStartInfo wrap the script for an elevated hidden launch, and ParseResult turns the state
 * file and exit code into a PktmonResult.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Priritro.Core.Capture;

/// <summary>Le résultat d'une capture : un enregistrement récupéré, ou la raison de son absence.</summary>
public sealed record PktmonResult(
	PktmonResultKind Kind,
	string Step = "",
	int Code = 0,
	bool FiltersNotRemoved = false,
	string Detail = "");

/// <summary>
/// La capture en arrière-plan avec pktmon (incluse dans Windows 10 2004 et 11).
/// Le script y est isolé, entièrement déterminé par des valeurs validées (un filtre
/// et le SID de l'utilisateur).
/// </summary>
public static partial class PktmonScript
{
	/// <summary>
	/// MaxSeconds becomes the deadline of the script's polling loop.
	/// </summary>
	public const int MaxSeconds = 600;
	public const int MaxPackets = 100000;
	/// <summary>
	/// SnapLength and MaxLogMegabytes go into pktmon start as --pkt-size and --file-size.
	/// </summary>
	public const int SnapLength = 600;
	public const int MaxLogMegabytes = 128;
	// La ligne d'arguments de powershell.exe est limitée à environ 32 767 caractères : le script
	// est donc encodé en base64 auquel on ajoute ces quelques octets d'options.
	public const int MaxCommandLineLength = 32767;

	/// <summary>
	/// These names are joined to the capture directory inside the script; ParseResult expects the
	/// text the script writes to the state file.
	/// </summary>
	public const string EtlFileName = "capture.etl";
	public const string PcapngFileName = "capture.pcapng";
	public const string StateFileName = "etat.txt";

	/// <summary>Préfixe reconnaissable du dossier de capture.</summary>
	public const string DirectoryPrefix = "priritro-capture-";

	// Codes de sortie du script.
	public const int ExitOk = 0;
	/// <summary>
	/// Before each step the script stores that step's code in $code, so a throw reports where it
	/// stopped; when a native tool fails, its own exit code replaces it. ExitExistingFilters marks
	/// an outcome, not a throw.
	/// </summary>
	public const int ExitExistingFilters = 10;
	public const int ExitDirectory = 20;
	public const int ExitRights = 21;
	public const int ExitPktmonMissing = 22;
	public const int ExitFilters = 23;
	public const int ExitStart = 24;
	public const int ExitStop = 25;
	public const int ExitConversion = 26;
	public const int ExitMissingFile = 27;
	/// <summary>
	/// Initial $code, so a failure before the first step exits with 1.
	/// </summary>
	public const int ExitOther = 1;

	// Détecte dans la sortie de « pktmon filter list » des filtres déjà présents.
	public const string FiltersPresentFunction =
		"""
function Test-FiltresPresents([string]$texte) {
  $lignes = @($texte -split '\r?\n' | ForEach-Object { $_.Trim() } | Where-Object { $_.Length -gt 0 })
  if ($lignes.Count -eq 0) { return $false }
  foreach ($l in $lignes) { if ($l -match '^\d+\s') { return $true } }
  foreach ($l in $lignes) { if ($l -match 'aucun' -or $l -eq 'none' -or $l -match 'no packet filter') { return $false } }
  return $true
}
""";

	/// <summary>
	/// The "N" format gives 32 lowercase hex digits with no hyphens, exactly what
	/// DirectoryNameRegex requires of the last segment.
	/// </summary>
	public static string NewDirectoryName() => DirectoryPrefix + Guid.NewGuid().ToString("N");

	/// <summary>Le fichier-signal d'arrêt, toujours à côté du dossier de capture.</summary>
	public static string StopFileFor(string directory) => directory + ".stop";

	[System.Text.RegularExpressions.GeneratedRegex(@"^priritro-capture-[0-9a-f]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
	private static partial System.Text.RegularExpressions.Regex DirectoryNameRegex();

	/// <summary>
	/// Intermediate segments: letters, digits, underscore, parentheses and hyphen, plus inner
	/// spaces and dots; quotes, $ and backticks cannot appear.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^[\p{L}\p{N}_()\-][\p{L}\p{N} _.()\-]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
	private static partial System.Text.RegularExpressions.Regex PathSegmentRegex();

	/// <summary>
	/// S-1-, an authority of one or two digits, then 1 to 15 sub-authorities of up to 10 digits
	/// each.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^S-1-[0-9]{1,2}(?:-[0-9]{1,10}){1,15}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
	private static partial System.Text.RegularExpressions.Regex SidRegex();

	/// <summary>
	/// Every script token is 1 to 64 characters drawn from letters, digits, dot, colon and hyphen.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9.:\-]{1,64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
	private static partial System.Text.RegularExpressions.Regex TokenRegex();

	/// <summary>Dossier de capture : chemin absolu sur un lecteur, dont le dernier segment
	/// est un nom de dossier de capture.</summary>
	public static bool IsSafeDirectory(string? path)
	{
		if (string.IsNullOrEmpty(path) || path.Length > 200) return false;
		// On n'accepte que le schéma X:\...\priritro-capture-<guid 32 car.> : c'est ce que
		// construit l'application, et le script tourne en administrateur.
		if (path.Length < 4 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return false;
		// Example: C:\Users\a\priritro-capture-<32 hex> splits into Users, a and the capture name;
		// only the last must match DirectoryNameRegex.
		var segments = path[3..].Split('\\');
		if (segments.Length < 1) return false;
		for (var i = 0; i < segments.Length; i++)
		{
			var segment = segments[i];
			// An empty segment rejects doubled or trailing backslashes; a trailing space or dot is
			// refused because Windows would drop it from the name.
			if (segment.Length == 0 || segment.Length > 100 || segment.EndsWith(' ') || segment.EndsWith('.')) return false;
			if (i == segments.Length - 1 ? !DirectoryNameRegex().IsMatch(segment) : !PathSegmentRegex().IsMatch(segment)) return false;
		}
		return true;
	}

	/// <summary>
	/// Length cap first, then the SID pattern.
	/// </summary>
	public static bool IsSafeSid(string? sid) => sid is { Length: <= 184 } && SidRegex().IsMatch(sid);

	/// <summary>
	/// A token starting with a hyphen passes only if it is exactly -t, -p or -i; "-x" fails even
	/// though it matches TokenRegex.
	/// </summary>
	internal static bool IsSafeToken(string? token) =>
		token is not null && TokenRegex().IsMatch(token) && (!token.StartsWith('-')
			|| token is "-t" or "-p" or "-i");

	/// <summary>
	/// PowerShell single-quoted literal: no variable expansion, and an inner quote is doubled, so
	/// O'Brien becomes 'O''Brien'.
	/// </summary>
	private static string Quote(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

	/// <summary>
	/// Le script PowerShell complet. Il est entièrement construit à partir de valeurs
	/// déjà validées ; aucun texte venu de l'utilisateur n'y entre. Il ne renvoie rien
	/// par lui-même : il écrit <c>etat.txt</c> et convertit en <c>capture.pcapng</c>.
	///
	/// Garanties : si des filtres pktmon existaient déjà, on s'arrête sans rien faire ;
	/// <c>filter remove</c> ne supprime que ceux que ce script a ajoutés ; la capture
	/// est toujours arrêtée en fin de script.
	/// </summary>
	public static string? Build(string directory, string stopFile, string userSid, CaptureFilter filter)
	{
		// The stop file must be exactly directory + ".stop"; any failed check returns null, which
		// BuildArguments and CreateStartInfo pass on.
		if (!IsSafeDirectory(directory) || stopFile != StopFileFor(directory) || !IsSafeSid(userSid) || !filter.IsValid) return null;
		var filters = filter.PktmonFilters;
		// More than 32 filter entries returns null.
		if (filters.Count > 32) return null;

		var arguments = new StringBuilder();
		for (var i = 0; i < filters.Count; i++)
		{
			// Entries are named Priritro1, Priritro2 and so on; a single unsafe token in any
			// command rejects the whole script.
			var command = new List<string> { "filter", "add", "Priritro" + (i + 1).ToString(CultureInfo.InvariantCulture) };
			command.AddRange(filters[i]);
			if (!command.All(IsSafeToken)) return null;
			// These lines run later inside the else branch; $filtresAjoutes is set after the first
			// successful add, so the finally block removes filters even if a later add fails.
			arguments.AppendLine("  $arguments = @(" + string.Join(", ", command.Select(Quote)) + ")");
			arguments.AppendLine("  $r = Lancer $pktmon $arguments");
			arguments.AppendLine("  if ($r.Code -ne 0) { $code = $r.Code; throw 'ajout du filtre' }");
			arguments.AppendLine("  $filtresAjoutes = $true");
		}

		// Pendant la capture, le dossier est réservé aux administrateurs et à SYSTEM,
		// jamais à l'utilisateur courant.
		const string gardiensAcl = "*S-1-5-32-544:(OI)(CI)F";
		// Administrators and SYSTEM get full control that is inherited by files (OI) and
		// subfolders (CI); the leading * makes icacls read each principal as a SID.
		const string maitreAcl = "*S-1-5-18:(OI)(CI)F";
		var userSidPrincipal = "*" + userSid;

		var script = new StringBuilder();
		// Stop turns cmdlet errors into exceptions caught by the script's catch block.
		script.AppendLine("$ErrorActionPreference = 'Stop'");
		script.AppendLine("$ProgressPreference = 'SilentlyContinue'");
		script.AppendLine("$dossier = " + Quote(directory));
		script.AppendLine("$arret = " + Quote(stopFile));
		script.AppendLine("$systeme = [Environment]::SystemDirectory");
		script.AppendLine("$pktmon = Join-Path $systeme 'pktmon.exe'");
		script.AppendLine("$icacls = Join-Path $systeme 'icacls.exe'");
		script.AppendLine("$gardiens = @('S-1-5-32-544', 'S-1-5-18')");
		script.AppendLine("$maitre = 'S-1-5-32-544'");
		script.AppendLine("$etl = $dossier + '\\" + EtlFileName + "'");
		script.AppendLine("$pcapng = $dossier + '\\" + PcapngFileName + "'");
		script.AppendLine("$fichierEtat = $dossier + '\\" + StateFileName + "'");
		// These defaults stand if something throws before the first step sets its own values.
		script.AppendLine("$etat = 'erreur script'");
		script.AppendLine("$detail = ''");
		script.AppendLine("$code = " + ExitOther.ToString(CultureInfo.InvariantCulture));
		// These flags drive the finally block: $cree gates the state file and the hand-back,
		// $filtresAjoutes gates filter removal, and $demarre gates the extra stop.
		script.AppendLine("$cree = $false; $filtresAjoutes = $false; $demarre = $false; $filtresRestants = $false");
		script.AppendLine("try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch { }");
		script.AppendLine(FiltersPresentFunction);
		// Lancer switches to Continue so stderr merged by 2>&1 cannot throw, captures the output
		// as text, and treats an unset exit code as 0.
		script.AppendLine(
			"""
function Lancer([string]$exe, [string[]]$arguments) {
  # Les erreurs d'une commande native ne doivent pas arrêter le script : on lit son code de sortie.
  $ancien = $ErrorActionPreference
  $ErrorActionPreference = 'Continue'
  try { $sortie = (& $exe @arguments 2>&1 | Out-String); $c = $LASTEXITCODE } finally { $ErrorActionPreference = $ancien }
  if ($null -eq $c) { $c = 0 }
  return [pscustomobject]@{ Code = $c; Sortie = $sortie }
}
""");
		script.AppendLine("try {");
		script.AppendLine("  $etape = 'dossier'; $code = " + ExitDirectory.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  # Un dossier neuf, créé avec ses droits (Administrateurs et SYSTEM seulement, sans héritage) : aucun instant où un");
		script.AppendLine("  # programme de l'utilisateur pourrait y déposer un lien que pktmon suivrait en administrateur.");
		// A pre-existing folder throws with code 20 while $cree is still false, so no state file
		// is written; ParseResult's fallback maps exit 20 to DirectoryExists.
		script.AppendLine("  if (Test-Path -LiteralPath $dossier) { throw 'dossier existant' }");
		script.AppendLine("  $acl = New-Object System.Security.AccessControl.DirectorySecurity");
		script.AppendLine("  $acl.SetAccessRuleProtection($true, $false)");
		script.AppendLine("  foreach ($g in $gardiens) { $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule((New-Object System.Security.Principal.SecurityIdentifier($g)), 'FullControl', 'ContainerInherit, ObjectInherit', 'None', 'Allow'))) }");
		script.AppendLine("  $acl.SetOwner((New-Object System.Security.Principal.SecurityIdentifier($maitre)))");
		// The folder is created with a protected ACL (no inherited entries) and Administrators as
		// owner, in one call.
		script.AppendLine("  $info = [IO.Directory]::CreateDirectory($dossier, $acl)");
		script.AppendLine("  # Créé entre-temps par un autre (CreateDirectory ne le signale pas) : il garde son propriétaire, ou sa nature trahit l'intrus.");
		script.AppendLine("  $proprietaire = $info.GetAccessControl().GetOwner([System.Security.Principal.SecurityIdentifier]).Value");
		// A reparse point, or an owner outside Administrators and SYSTEM, means the folder did not
		// come from this call.
		script.AppendLine("  if (($info.Attributes -band [IO.FileAttributes]::ReparsePoint) -or ($gardiens -notcontains $proprietaire)) { throw 'dossier douteux' }");
		script.AppendLine("  if (@(Get-ChildItem -LiteralPath $dossier -Force).Count -gt 0) { throw 'dossier non vide' }");
		script.AppendLine("  $cree = $true");
		script.AppendLine("  $etape = 'droits'; $code = " + ExitRights.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  # Réservé aux administrateurs et à SYSTEM pendant la capture.");
		// /inheritance:r drops inherited entries and /grant:r replaces existing grants for the
		// listed SIDs.
		script.AppendLine("  $r = Lancer $icacls @($dossier, '/inheritance:r', '/grant:r', " + Quote(gardiensAcl) + ", " + Quote(maitreAcl) + ")");
		script.AppendLine("  if ($r.Code -ne 0) { $code = $r.Code; throw 'droits du dossier' }");
		script.AppendLine("  $etape = 'pktmon'; $code = " + ExitPktmonMissing.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  if (-not (Test-Path -LiteralPath $pktmon)) { throw 'pktmon absent' }");
		script.AppendLine("  $etape = 'filtres'; $code = " + ExitFilters.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  $liste = Lancer $pktmon @('filter', 'list')");
		script.AppendLine("  # pktmon en erreur : sa sortie n'est pas une liste, on n'en tire rien.");
		script.AppendLine("  if ($liste.Code -ne 0) { $code = $liste.Code; throw 'liste des filtres' }");
		// Test-FiltresPresents returns false on empty output, true if any line starts with digits
		// and whitespace, false on 'aucun', 'none' or 'no packet filter', and true otherwise, so
		// unrecognised output counts as filters present.
		script.AppendLine("  if (Test-FiltresPresents $liste.Sortie) {");
		script.AppendLine("    # Des filtres pktmon existent déjà : on n'y touche pas, on ne capture rien.");
		script.AppendLine("    $etat = 'filtres-existants'; $code = " + ExitExistingFilters.ToString(CultureInfo.InvariantCulture));
		// The C# escaping yields the regex \r?\n; the detail is the first six non-empty lines
		// joined with " | ".
		script.AppendLine("    $detail = (($liste.Sortie -split '\\r?\\n' | Where-Object { $_.Trim().Length -gt 0 } | Select-Object -First 6) -join ' | ')");
		script.AppendLine("  } else {");
		// The filter commands sit in the else branch, so filters are added only when none existed.
		script.Append(arguments);
		script.AppendLine("  $etape = 'demarrage'; $code = " + ExitStart.ToString(CultureInfo.InvariantCulture));
		// Captures only network adapters (--comp nics), truncates packets to SnapLength bytes and
		// caps the ETL file at MaxLogMegabytes.
		script.AppendLine("  $r = Lancer $pktmon @('start', '--capture', '--comp', 'nics', '--pkt-size', '" + SnapLength.ToString(CultureInfo.InvariantCulture) + "', '--file-name', $etl, '--file-size', '" + MaxLogMegabytes.ToString(CultureInfo.InvariantCulture) + "')");
		script.AppendLine("  if ($r.Code -ne 0) { $code = $r.Code; throw 'demarrage' }");
		script.AppendLine("  $demarre = $true");
		script.AppendLine("  # Attente du signal d'arrêt (créé par l'app) ou de la limite de temps.");
		script.AppendLine("  $limite = (Get-Date).AddSeconds(" + MaxSeconds.ToString(CultureInfo.InvariantCulture) + ")");
		// Checks every 300 ms; with 600 seconds that is about 2000 checks at most.
		script.AppendLine("  while (-not (Test-Path -LiteralPath $arret) -and (Get-Date) -lt $limite) { Start-Sleep -Milliseconds 300 }");
		script.AppendLine("  $etape = 'arret'; $code = " + ExitStop.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  $r = Lancer $pktmon @('stop')");
		script.AppendLine("  if ($r.Code -ne 0) { $code = $r.Code; throw 'arret' }");
		// Cleared after a successful stop so the finally block does not stop a second time.
		script.AppendLine("  $demarre = $false");
		script.AppendLine("  $etape = 'conversion'; $code = " + ExitConversion.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  $r = Lancer $pktmon @('etl2pcap', $etl, '--out', $pcapng)");
		script.AppendLine("  if ($r.Code -ne 0) { $code = $r.Code; throw 'conversion' }");
		script.AppendLine("  $etape = 'fichier'; $code = " + ExitMissingFile.ToString(CultureInfo.InvariantCulture));
		// A missing or zero-length pcapng file counts as a failure with code 27.
		script.AppendLine("  if (-not (Test-Path -LiteralPath $pcapng) -or (Get-Item -LiteralPath $pcapng).Length -le 0) { throw 'fichier absent' }");
		script.AppendLine("  $etat = 'ok'; $code = " + ExitOk.ToString(CultureInfo.InvariantCulture));
		script.AppendLine("  }");
		script.AppendLine("} catch {");
		// Produces lines like "erreur conversion 26", or the same step followed by pktmon's own
		// code when the tool failed.
		script.AppendLine("  $etat = 'erreur ' + $etape + ' ' + $code");
		script.AppendLine("} finally {");
		script.AppendLine("  # Quoi qu'il arrive : la capture est arrêtée et les filtres ajoutés par ce script sont retirés (il n'y en avait aucun avant).");
		script.AppendLine("  if ($demarre) { try { $null = Lancer $pktmon @('stop') } catch { } }");
		script.AppendLine("  if ($filtresAjoutes) {");
		// filter remove with no names clears every pktmon filter; the script reaches the adds only
		// when the list was empty, so these are its own. A failure sets $filtresRestants.
		script.AppendLine("    try { $r = Lancer $pktmon @('filter', 'remove'); if ($r.Code -ne 0) { $filtresRestants = $true } } catch { $filtresRestants = $true }");
		script.AppendLine("  }");
		// Only a folder this run created gets a state file and a new owner.
		script.AppendLine("  if ($cree) {");
		script.AppendLine("    try {");
		script.AppendLine("      $texte = $etat + [Environment]::NewLine");
		script.AppendLine("      if ($filtresRestants) { $texte += 'filtres-non-retires' + [Environment]::NewLine }");
		script.AppendLine("      if ($detail.Length -gt 0) { $texte += 'detail ' + $detail + [Environment]::NewLine }");
		// UTF-8 without BOM; first line is the state, then optional filtres-non-retires and detail
		// lines, the layout ParseResult reads.
		script.AppendLine("      [IO.File]::WriteAllText($fichierEtat, $texte, (New-Object System.Text.UTF8Encoding($false)))");
		script.AppendLine("    } catch { }");
		script.AppendLine("    # Le dossier et ce qu'il contient reviennent à l'utilisateur.");
		// Gives the user SID full control recursively (/T), continuing past errors (/C), then
		// makes it the owner.
		script.AppendLine("    try { $null = Lancer $icacls @($dossier, '/grant:r', " + Quote(userSidPrincipal + ":(OI)(CI)F") + ", '/T', '/C') } catch { }");
		script.AppendLine("    try { $null = Lancer $icacls @($dossier, '/setowner', " + Quote("*" + userSid) + ", '/T', '/C') } catch { }");
		script.AppendLine("  }");
		script.AppendLine("}");
		// The process exit code is the final $code: 0, 10, the failing step's code, or a native
		// tool's code.
		script.AppendLine("exit $code");
		// Unifies line endings so the raw literals and the AppendLine lines all use LF.
		return script.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
	}

	/// <summary>Encodage pour <c>-EncodedCommand</c>.</summary>
	public static string Encode(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

	/// <summary>Les arguments lancés en administrateur. Null si le filtre ou le dossier est
	/// invalide, ou si la ligne serait trop longue.</summary>
	public static string? BuildArguments(string directory, string stopFile, string userSid, CaptureFilter filter)
	{
		var script = Build(directory, stopFile, userSid, filter);
		if (script is null) return null;
		// Encode base64s the UTF-16LE bytes, which is what -EncodedCommand reads.
		var arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Encode(script);
		// Each script character costs about 2.67 base64 characters: a 9000-character script gives
		// 24000, plus the 66-character prefix, under the 31767 limit.
		return arguments.Length <= MaxCommandLineLength - 1000 ? arguments : null;
	}

	/// <summary>Powershell.exe du système, sans confier à Windows une résolution de nom par le
	/// chemin du programme lancé.</summary>
	public static string PowerShellPath =>
		Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

	/// <summary>Le lancement de la capture : UAC « Exécuter en tant qu'administrateur »,
	/// fenêtre cachée. Null si le script ne peut pas être construit proprement.</summary>
	public static ProcessStartInfo? CreateStartInfo(string directory, string stopFile, string userSid, CaptureFilter filter)
	{
		var arguments = BuildArguments(directory, stopFile, userSid, filter);
		if (arguments is null) return null;
		// UseShellExecute must be true for the runas verb to raise the elevation prompt.
		return new ProcessStartInfo(PowerShellPath, arguments)
		{
			UseShellExecute = true,
			Verb = "runas",
			WindowStyle = ProcessWindowStyle.Hidden,
		};
	}

	/// <summary>Le résultat d'une capture : le contenu d'<c>etat.txt</c> et le code du
	/// processus n'envoient pas le même message. Sans état lisible, le code fait foi.</summary>
	public static PktmonResult ParseResult(string? stateText, int? exitCode)
	{
		// Splitting on both \r and \n with empty entries removed handles CRLF and LF alike.
		var lines = (stateText ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		// Flags and detail are looked for only after the first line, which holds the state.
		var filtersRemain = lines.Skip(1).Any(l => l == "filtres-non-retires");
		var detail = lines.Skip(1).FirstOrDefault(l => l.StartsWith("detail ", StringComparison.Ordinal));
		// Drops the seven-character "detail " prefix.
		var detailText = detail is null ? "" : detail[7..];
		if (lines.Length > 0)
		{
			var etat = lines[0];
			if (etat == "ok")
				return new PktmonResult(PktmonResultKind.Ok, "", ExitOk, filtersRemain);
			if (etat == "filtres-existants")
				return new PktmonResult(PktmonResultKind.ExistingFilters, "filtres", ExitExistingFilters, filtersRemain, detailText);
			// Errors at the filtres or demarrage steps are reported as AlreadyRunning rather than
			// Error.
			if (etat.StartsWith("erreur ", StringComparison.Ordinal))
			{
				// "erreur conversion 26" gives step conversion and code 26; "erreur script" has no
				// code, so the process exit code is used, or ExitOther if there is none.
				var parts = etat.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				var step = parts.Length > 1 ? parts[1] : "script";
				var code = parts.Length > 2 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var c) ? c : exitCode ?? ExitOther;
				// Un autre enregistrement, signalé comme tel : on ne propose pas de le retirer.
				return new PktmonResult(step is "filtres" or "demarrage" ? PktmonResultKind.AlreadyRunning : PktmonResultKind.Error, step, code, filtersRemain, detailText);
			}
		}
		// With no state line: no exit code is a script error, exit 0 without a state is an "etat"
		// error, exit 20 means the folder already existed, and any other code is kept as given.
		return exitCode switch
		{
			null => new PktmonResult(PktmonResultKind.Error, "script", ExitOther),
			ExitOk => new PktmonResult(PktmonResultKind.Error, "etat", ExitOther),
			ExitDirectory => new PktmonResult(PktmonResultKind.DirectoryExists, "dossier", ExitDirectory),
			_ => new PktmonResult(PktmonResultKind.Error, "script", exitCode.Value),
		};
	}
}
