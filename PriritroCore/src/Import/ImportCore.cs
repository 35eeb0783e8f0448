using System.Collections.Generic;
using System.Linq;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import
{
    /// <summary>A choice the user must make before an import can go on.</summary>
    /// <param name="Kind">What the question is about.</param>
    /// <param name="Title">The question, ending with a question mark.</param>
    /// <param name="Message">Why the question is asked.</param>
    /// <param name="TrustCheckbox">
    /// Label of a checkbox letting the user keep the imported options, or
    /// <see langword="null"/>.
    /// </param>
    /// <param name="PrimaryButton">The label of the confirming button.</param>
    /// <param name="SecondaryButton">The label of the refusing one.</param>
    public sealed record ImportPrompt(
        ImportPromptKind Kind,
        string Title,
        string Message,
        string? TrustCheckbox,
        string PrimaryButton,
        string SecondaryButton);

    /// <summary>The closing report of a completed import.</summary>
    /// <param name="Title">Short phrase shown as the report's title.</param>
    /// <param name="Message">Body shown to the user.</param>
    /// <param name="Imported">Number of sessions effectively added.</param>
    /// <param name="RemovedOptions">
    /// Summary of imported options that were neutralised, or
    /// <see langword="null"/>.
    /// </param>
    public sealed record ImportReport(
        string Title,
        string Message,
        int Imported,
        string? RemovedOptions);

    /// <summary>
    /// Outcome of reading an import source: the sessions and folders it
    /// produced and what was left out.
    /// </summary>
    public sealed class ImportResult
    {
        internal ImportResult(
            ImportSource source,
            string? rootFolder,
            string fileName,
            bool agentForwardingChosen)
        {
            Source = source;
            RootFolder = rootFolder;
            FileName = fileName;
            AgentForwardingChosen = agentForwardingChosen;
        }

        /// <summary>Surface the import came from.</summary>
        public ImportSource Source { get; }

        /// <summary>The source, as written in user-facing phrases.</summary>
        public string SourceName => this.Source switch
        {
            ImportSource.MobaXterm => "MobaXterm",
            ImportSource.Termius => "Termius",
            ImportSource.Rdp => "RDP",
            ImportSource.Vnc => "VNC",
            ImportSource.Archive => "Priritro",
            _ => "",
        };

        /// <summary>Local folder the import targeted; <see langword="null"/> is the tree's root.</summary>
        public string? RootFolder { get; }

        /// <summary>Name of the file read, used in messages.</summary>
        public string? FileName { get; }

        /// <summary>
        /// Whether the user chose, in the dialog, to turn agent forwarding
        /// <i>off</i>. A deliberate choice, so <see cref="RiskySessions"/>
        /// does not report it.
        /// </summary>
        public bool AgentForwardingChosen { get; }

        /// <summary>
        /// Filled while the source is read. Sessions wraps this same list, so it shows later
        /// additions.
        /// </summary>
        internal List<Session> SessionList { get; } = new List<Session>();

        /// <summary>Sessions ready to import.</summary>
        public IReadOnlyList<Session> Sessions => this.SessionList;

        internal List<string> FolderList { get; } = new List<string>();

        /// <summary>Folders produced by the import, to synchronize even when empty.</summary>
        public IReadOnlyList<string> Folders => this.FolderList;

        internal List<string> SkippedList { get; } = new List<string>();

        /// <summary>Sessions already known, so not imported a second time.</summary>
        public IReadOnlyList<string> Skipped => this.SkippedList;

        internal List<string> WarningList { get; } = new List<string>();

        /// <summary>Problems encountered.</summary>
        public IReadOnlyList<string> Warnings => this.WarningList;

        /// <summary>Entries skipped as invalid.</summary>
        public int Invalid { get; internal set; }

        /// <summary>Duplicated sessions removed during the import.</summary>
        public int Duplicates { get; internal set; }

        /// <summary>Number of sessions present in the source file.</summary>
        public int TotalInFile { get; internal set; }

        /// <summary>
        /// Imported sessions that can execute something at connection time.
        /// </summary>
        public IReadOnlyList<Session> RiskySessions
        {
            get
            {
                // Rebuilt on every read. RiskSummary reads this property again, so callers get a
                // new list each time, never a live view.
                List<Session> result = new();
                // The risk check runs on the ForRisk copy, so when AgentForwardingChosen is set
                // the returned sessions are those copies, not the instances held in Sessions.
                result.AddRange(
                    this.SessionList
                        .Select(this.ForRisk)
                        .Where(session => ImportSafety.RiskyOptions(session).Count > 0));
                return result.AsReadOnly();
            }
        }

        /// <summary>Distinct option kinds across <see cref="RiskySessions"/>.</summary>
        public string RiskSummary => ImportSafety.RiskSummary(this.RiskySessions);

        /// <summary>Whether any imported session is worth a confirmation.</summary>
        public bool HasRiskyOptions =>
            this.SessionList.Any(s => ImportSafety.RiskyOptions(this.ForRisk(s)).Count > 0);

        /// <summary>
        /// Copy of <paramref name="session"/> with the user's explicit refusal
        /// applied to agent forwarding, so a deliberate choice is not reported
        /// as if it were still being materialised.
        /// </summary>
        private Session ForRisk(Session session)
        {
            // Without that choice the session is checked exactly as imported, with no copy made.
            if (!this.AgentForwardingChosen)
            {
                return session;
            }

            // The session and its Ssh settings are both cloned, so turning forwarding off changes
            // only the copy and never the session being imported.
            Session copy = session.Clone();
            copy.Ssh = session.Ssh.Clone();
            copy.Ssh.AgentForwarding = false;
            return copy;
        }

        /// <summary>
        /// What to ask before completing the import, or
        /// <see langword="null"/> when nothing is worth asking. For a file
        /// opened from Explorer the question is whether that file is
        /// trustworthy at all, rather than whether to accept what it describes.
        /// </summary>
        public ImportPrompt? Prompt(bool openedFromExplorer = false)
        {
            // Computed once and used below for both the extra message and whether the trust
            // checkbox appears.
            bool risky = this.HasRiskyOptions;

            // Archives are the only source that can prompt without risky options, and then only
            // when opened from Explorer, where the question is about trusting the file itself.
            if (this.Source == ImportSource.Archive)
            {
                if (!openedFromExplorer && !risky)
                {
                    return null;
                }

                // The counts are widened to long to match the %lld placeholders. For example, 12
                // sessions in the file with 9 of them new gives "12 session(s), 9 nouvelle(s)."
                string message = L.F(
                    "%lld session(s), %lld nouvelle(s). Les mots de passe ne sont pas inclus dans ce type de fichier.",
                    (long)this.TotalInFile,
                    (long)this.SessionList.Count);

                // The risk paragraph and the trust checkbox appear together and only when some
                // session is risky. Otherwise TrustCheckbox stays null.
                if (risky)
                {
                    message += L.F(
                        "\n\nCertaines sessions demandent plus qu'une simple connexion : %@. ",
                        this.RiskSummary)
                        + L.T("Par défaut, ces options sont désactivées à l'import.");
                }

                return new ImportPrompt(
                    ImportPromptKind.ConfirmArchive,
                    L.F("Importer les sessions de « %@ » ?", this.FileName),
                    message,
                    TrustCheckbox: risky
                        ? L.T("Je fais confiance à ce fichier : garder ces options")
                        : null,
                    PrimaryButton: L.T("Importer"),
                    SecondaryButton: L.T("Annuler"));
            }

            // Every source other than an archive asks only about risky options, so with none there is
            // no question at all.
            if (!risky)
            {
                return null;
            }

            // The buttons carry the choice here, so there is no trust checkbox. Disabling is the
            // primary action and keeping is the secondary one.
            return new ImportPrompt(
                ImportPromptKind.KeepRiskyOptions,
                L.T("Garder les options avancées de ces sessions ?"),
                L.F("%@. Elles agissent sans autre question à l'ouverture de la session : ", this.RiskSummary)
                + L.F(
                    "gardez-les seulement si ces fichiers viennent de votre propre %@.",
                    this.SourceName),
                null,
                PrimaryButton: L.T("Les désactiver"),
                SecondaryButton: L.T("Les garder"));
        }
    }
}
