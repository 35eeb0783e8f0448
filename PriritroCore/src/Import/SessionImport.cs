using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>Turns whatever a source holds into Priritro sessions, ready to preview. Pure.</summary>
public static class SessionImport
{
    public const string MobaXtermRoot  = "Import MobaXterm";
    public const string TermiusRoot    = "Import Termius";
    public const string RdpRoot        = "Import RDP";
    public const string VncRoot        = "Import VNC";

    /// <summary>An .eukal archive, read as-is: its own folders and Agent forwarding choices stay intact.</summary>
    public static ImportResult ReadArchive(string path, IEnumerable<Session> existing,
        Func<Guid, Credential>? credential = null)
    {
        var contents = Guard(path, () => SessionArchive.Read(ImportText.ReadFile(path,
            SessionArchive.MaximumSize)));
        var parsed = new ParsedImport();
        foreach (var s in contents.Sessions) parsed.Sessions.Add(s);
        foreach (var f in contents.Folders) parsed.AddFolder(f);
        foreach (var u in contents.Unreadable) parsed.Skip(u);
        // The empty root folder keeps the archive's own folders, and false keeps each session's
        // Agent forwarding choice.
        var result = Prepare(parsed, ImportSource.Archive, "", ImportText.SafeFileName(path), false,
            existing, credential);
        // Counts what the file held before anything was dropped: 12 sessions and 2 unreadable
        // entries give 14. Folders are not counted.
        result.TotalInFile = contents.Sessions.Count + contents.Unreadable.Count;
        return result;
    }

    /// <summary>A MobaXterm backup: root sessions, nested subfolders, one saved key, ProxyJump hops.</summary>
    public static ImportResult ReadMobaXterm(string path, bool agentForwardingDefault, bool enableAgentForwarding,
        string? sshDirectory = null, Func<string, string?>? credentialLookup = null) =>
        Prepare(Guard(path, () => MobaXtermReader.Read(path, agentForwardingDefault,
                MobaXtermRoot, sshDirectory, credentialLookup)),
            ImportSource.MobaXterm, MobaXtermRoot, ImportText.SafeFileName(path), enableAgentForwarding, null);

    /// <summary>Termius's "Sessions as JSON" export: hosts in groups, jump hosts, telnet, and credentials
    /// whenever Termius kept them in the file. Proxies, scripts and tunnels do not carry over.</summary>
    public static ImportResult ReadTermius(string path, string? sshDirectory = null) =>
        Prepare(Guard(path, () => TermiusReader.Read(path, TermiusRoot, sshDirectory)),
            ImportSource.Termius, TermiusRoot, ImportText.SafeFileName(path), false, null);

    /// <summary>Windows .rdp files: one host each, or a whole folder of them read together. Gateway and
    /// connection settings are kept; the encrypted password field is the only one left behind.</summary>
    public static ImportResult ReadRdp(IReadOnlyCollection<string> paths) =>
        Prepare(Guard(paths.FirstOrDefault() ?? "", () => RdpFileReader.Read(paths, RdpRoot)),
            ImportSource.Rdp, RdpRoot, paths.Count == 1 ? ImportText.SafeFileName(paths.First()) : "",
            false, null);

    /// <summary>VNC connection files: plain .vnc entries, and UltraVNC .vncs profiles with their screen
    /// size, colour reduction and repeater. The encrypted password is the only thing left behind.</summary>
    public static ImportResult ReadVnc(IReadOnlyCollection<string> paths) =>
        Prepare(Guard(paths.FirstOrDefault() ?? "", () => VncFileReader.Read(paths, VncRoot)),
            ImportSource.Vnc, VncRoot, paths.Count == 1 ? ImportText.SafeFileName(paths.First()) : "",
            false, null);

    // Reading a file needs no care from the caller — and the reader gets none either. Known faults say
    // what is wrong; anything else is reported rather than left to reach the user as a framework one.
    private static T Guard<T>(string path, Func<T> read)
    {
        try { return read(); }
        catch (ImportException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException
                                     and not AccessViolationException)
        {
            throw new ImportException(
                L.F("Lecture de %@ impossible : %@", ImportText.SafeFileName(path), SystemMessage.For(ex)));
        }
    }

    /// <summary>Drop what cannot work, clean what can, and find what is already present.</summary>
    internal static ImportResult Prepare(ParsedImport parsed, ImportSource source, string rootFolder,
        string fileName, bool agentForwardingChosen, IEnumerable<Session>? existing,
        Func<Guid, Credential>? credential = null)
    {
        var result = new ImportResult(source, rootFolder, fileName, agentForwardingChosen);

        var present = existing is null ? null
            // The user's credential travels with the session at export — so does its user name. Comparing
            // on what was exported keeps a backup importable once: the saved name is the same as the one
            // on the screen, which is the name the session will use.
            : new HashSet<Identity>(existing.Select(s => Identity.Exported(s, credential)));

        foreach (var raw in parsed.Sessions)
        {
            // Works on a copy so the parsed input is never changed.
            var session = raw.Clone();
            session.Name = ImportNames.CleanName(session.Name);
            session.Folder = ImportNames.CleanFolder(session.Folder);
            session.Notes = ImportNames.CleanNotes(session.Notes);
            session.Host ??= "";
            session.Username ??= "";
            session.CredentialId = null;          // a re-exported id never points at one of this machine's
            ImportSafety.StripSecrets(session);

            // Runs before the duplicate check, so " com3 " becomes "COM3" and matches an existing
            // "COM3".
            if (session.Type == SessionType.Serial) SerialPort(session, result);

            // Only where the user ticked the box in the chooser — otherwise the source keeps its own
            // choice, and a backup keeps ours.
            if (agentForwardingChosen
                && session.Type is SessionType.Ssh or SessionType.Sftp or SessionType.Mosh)
                session.Ssh.AgentForwarding = true;

            // Identities are taken after cleaning, so names, folders and serial ports compare in
            // their cleaned form. Add also records each kept session, so a second identical entry
            // in the same file counts as a duplicate. This runs before the validity check, so an
            // invalid repeat counts as a duplicate, not as invalid. Only ReadArchive passes
            // existing sessions; the other sources never flag duplicates.
            if (present is not null && !present.Add(Identity.Of(session))) { result.Duplicates++; continue; }
            // Every kept session gets a fresh id, so it never collides with one already on this
            // machine.
            session.Id = Guid.NewGuid();

            if (!ImportSafety.IsImportable(session)) { result.Invalid++; continue; }
            result.SessionList.Add(session);
        }

        foreach (var f in parsed.Folders)
        {
            var folder = ImportNames.CleanFolder(f);
            // Folders are compared after cleaning. A folder that cleans to nothing is dropped, and
            // the first occurrence keeps its place.
            if (folder.Length > 0 && !result.FolderList.Contains(folder)) result.FolderList.Add(folder);
        }
        result.SkippedList.AddRange(parsed.Skipped);
        result.WarningList.AddRange(parsed.Warnings);
        return result;
    }

    private static void SerialPort(Session session, ImportResult result)
    {
        var port = session.Host.Trim();
        // An empty port is kept empty with no warning. Only a non-empty port that fails the check
        // is reported and cleared.
        if (port.Length == 0 || SessionSafety.IsSafeSerialPort(port))
        {
            session.Host = port.ToUpperInvariant();
            return;
        }

        result.WarningList.Add(L.F("%@ : port série « %@ » à remplacer par un port COM",
            session.DisplayName, ImportNames.CleanName(port)));
        session.Host = "";
    }

    /// <summary>The closing report once <paramref name="imported"/> sessions were added; <paramref name="disabled"/>
    /// tells that their risky options were switched off.</summary>
    public static ImportReport Report(ImportResult result, int imported, bool disabled) => new(
        L.T("Import terminé"),
        result.Source == ImportSource.Archive
            ? ArchiveReport(result, imported, result.Duplicates, disabled)
            : SourceReport(result, imported),
        imported,
        disabled ? result.RiskSummary : null);

    private static string ArchiveReport(ImportResult result, int imported, int duplicates, bool disabled)
    {
        var text = L.F("%lld session(s) importée(s).", (long)imported);
        if (duplicates > 0) text += L.F("\n%lld déjà présente(s), ignorée(s).", (long)duplicates);
        if (result.Invalid > 0) text += L.F("\n%lld écartée(s) : adresse ou nom d'utilisateur invalide.", (long)result.Invalid);
        if (disabled) text += L.T("\nTransfert d'agent, X11 et options avancées désactivés ; à réactiver session par session si besoin.");
        return text + SkippedText(result) + WarningsText(result);
    }

    private static string SourceReport(ImportResult result, int imported)
    {
        var text = L.F("%lld session(s) importée(s) dans le dossier « %@ ».", (long)imported, result.RootFolder);
        if (result.Invalid > 0) text += L.F("\n%lld écartée(s) : adresse invalide.", (long)result.Invalid);
        text += SkippedText(result);
        text += WarningsText(result);
        // Only for Termius, and only when nothing at all came out of the file.
        if (result.Source == ImportSource.Termius && result.SessionList.Count == 0 && result.WarningList.Count == 0
            && result.SkippedList.Count == 0 && result.Invalid == 0)
            text += L.T("\nAucun hôte trouvé dans ce fichier.");
        return text;
    }

    private static string SkippedText(ImportResult result) =>
        result.SkippedList.Count == 0 ? ""
            : L.F("\n\nNon prises en charge (%lld) : ", (long)result.SkippedList.Count)
              + string.Join(", ", result.SkippedList.Take(10)) + (result.SkippedList.Count > 10 ? "…" : "");

    private static string WarningsText(ImportResult result)
    {
        var text = string.Concat(result.WarningList.Take(5).Select(w => "\n" + w));
        // Shows five warnings at most. With 8 warnings, five are listed, then "… et 3 autre(s)".
        if (result.WarningList.Count > 5) text += L.F("\n… et %lld autre(s) remarque(s).", (long)(result.WarningList.Count - 5));
        return text;
    }

    /// <summary>What makes two sessions "the same one" when the user re-imports a file.</summary>
    private readonly record struct Identity(string Name, SessionType Type, string Host, int Port, string Username, string Folder)
    {
        public static Identity Of(Session s) => new(s.Name, s.Type, s.Host, s.Port, s.Username, s.Folder);

        /// <summary>How an existing session appears in an export: the credential it refers to decides its
        /// user name, id for id. The credential is never read here — a name is all the comparison needs.</summary>
        public static Identity Exported(Session s, Func<Guid, Credential>? credential)
        {
            // The callback is called only when both it and a credential id are present. A null
            // credential falls back to the session's own user name.
            var cred = credential is { } c && s.CredentialId is { } id ? c(id) : null;
            return cred is null ? Of(s) : Of(s) with { Username = cred.Username };
        }
    }
}
