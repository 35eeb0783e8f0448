using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using Priritro.App.Services;
using Priritro.App.UI.Sheets;
using Priritro.Core.Import;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>
/// Import and export of sessions for one main window: picks the file, reads it through
/// <see cref="SessionImport"/>, asks what the result asks (trust, risky options), adds the sessions to
/// the store and reports; export writes a <c>.priritro</c> archive through <see cref="SessionArchive"/>.
/// The sessions panel, the home view, the palette, the welcome choice and files opened from Explorer
/// all come here.
/// </summary>
public sealed class ImportFlow
{
    private static readonly ConditionalWeakTable<MainWindow, ImportFlow> Flows = new();

    private readonly MainWindow _main;
    private readonly VaultSession _session;

    private ImportFlow(MainWindow main, VaultSession session)
    {
        _main = main;
        _session = session;
    }

    /// <summary>True while an import or export is running; a second one waits for it.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>Gives the window its flow and joins the import and export requests of its panels to it.</summary>
    public static ImportFlow Attach(MainWindow main, VaultSession session)
    {
        var flow = new ImportFlow(main, session);
        Flows.AddOrUpdate(main, flow);
        main.Sessions.ImportRequested += kind => Fire(() => flow.RunAsync(kind));
        main.Sessions.ExportRequested += (sessions, folders, name) => Fire(() => flow.ExportAsync(sessions, folders, name));
        main.Home.ImportRequested += kind => Fire(() => flow.RunAsync(kind));
        return flow;
    }

    /// <summary>The flow of a main window, or null before <see cref="Attach"/>.</summary>
    public static ImportFlow? For(MainWindow? main) => main is not null && Flows.TryGetValue(main, out var flow) ? flow : null;

    /// <summary>Starts a flow step from an event handler; its own errors are reported inside it.</summary>
    public static async void Fire(Func<Task> run) => await run();

    /// <summary>Imports from the source chosen on the welcome sheet; other choices do nothing here.</summary>
    public static void RunWelcomeChoice(MainWindow main, WelcomeChoice choice)
    {
        if (For(main) is not { } flow) return;
        if (choice == WelcomeChoice.ImportMobaXterm) Fire(flow.ImportMobaXtermAsync);
        else if (choice == WelcomeChoice.ImportTermius) Fire(flow.ImportTermiusAsync);
    }

    /// <summary>The <c>.priritro</c> archives among command-line arguments (files opened from Explorer).</summary>
    public static List<string> ArchivePaths(IEnumerable<string> args)
        => [.. args.Where(a => SessionArchive.IsArchiveFile(a) && File.Exists(a)).Select(Path.GetFullPath)];

    public Task ImportMobaXtermAsync() => RunAsync(ImportKind.MobaXterm);
    public Task ImportTermiusAsync() => RunAsync(ImportKind.Termius);
    public Task ImportArchiveAsync() => RunAsync(ImportKind.Archive);

    /// <summary>An archive opened from Explorer or handed on by a second launch: the question is whether to trust it.</summary>
    public Task OpenFromExplorerAsync(string path) => Guarded(() => ImportAsync(ReadArchive(path), true));

    /// <summary>Asks for the files of <paramref name="kind"/>, then imports them.</summary>
    public Task RunAsync(ImportKind kind) => Guarded(async () =>
    {
        var paths = await PickAsync(kind);
        if (paths is null) return;
        ImportResult result;
        switch (kind)
        {
            case ImportKind.Archive:
                result = ReadArchive(paths[0]);
                break;
            case ImportKind.MobaXterm:
                var agent = new AlertSheet(_main, ImportTexts.PickerTitle("MobaXterm"), ImportText.SafeFileName(paths[0]),
                    [L.T("Importer"), L.T("Annuler")], 1, ImportTexts.MobaXtermAgentForwarding, false);
                if (await agent.AskAsync() != 0) return;
                result = SessionImport.ReadMobaXterm(paths[0], _session.Settings.DefaultAgentForwarding, agent.Checked);
                break;
            case ImportKind.Termius:
                result = SessionImport.ReadTermius(paths[0]);
                break;
            case ImportKind.Rdp:
                result = SessionImport.ReadRdp(paths);
                break;
            default:
                result = SessionImport.ReadVnc(paths);
                break;
        }
        await ImportAsync(result, false);
    });

    /// <summary>Writes the sessions and folders to an archive the user names.</summary>
    public Task ExportAsync(IReadOnlyList<Session> sessions, IReadOnlyList<string> folders, string? name = null) => Guarded(async () =>
    {
        if (sessions.Count == 0)
        {
            await AlertSheet.ShowMessageAsync(_main, ImportTexts.NothingToExportTitle, ImportTexts.NothingToExportMessage);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = ImportTexts.ExportTitle,
            FileName = ImportTexts.SuggestedFileName(name),
            Filter = Filter("Priritro", ImportTexts.ArchiveExtensions[..1]),
        };
        if (dialog.ShowDialog(_main) != true) return;
        try
        {
            int count = SessionArchive.Write(dialog.FileName, [.. sessions], folders,
                id => _main.Credentials.Get(id), AppInfo.Name + " " + AppInfo.Version);
            await AlertSheet.ShowMessageAsync(_main, ImportTexts.ExportDoneTitle, SessionArchive.ExportReport(count, dialog.FileName));
        }
        catch (ImportException ex)
        {
            await AlertSheet.ShowMessageAsync(_main, ImportTexts.ExportFailedTitle, ex.Message);
        }
    }, export: true);

    private ImportResult ReadArchive(string path)
        => SessionImport.ReadArchive(path, _main.Store.Sessions, id => _main.Credentials.Get(id)!);

    // Asks what the result asks, adds what is kept and reports.
    private async Task ImportAsync(ImportResult result, bool fromExplorer)
    {
        bool disable = false;
        if (result.Prompt(fromExplorer) is { } prompt)
        {
            var sheet = new AlertSheet(_main, prompt.Title, prompt.Message, [prompt.PrimaryButton, prompt.SecondaryButton], 1,
                prompt.TrustCheckbox);
            int answer = await sheet.AskAsync();
            if (prompt.Kind == ImportPromptKind.ConfirmArchive)
            {
                // Only the primary button goes on; the options stay unless the box vouches for the file.
                if (answer != 0) return;
                disable = result.HasRiskyOptions && !sheet.Checked;
            }
            else
            {
                // Escape stops the import; the primary button switches the options off.
                if (answer < 0) return;
                disable = answer == 0;
            }
        }
        if (!_session.IsUnlocked) return;
        var sessions = disable ? result.Sessions.Select(ImportSafety.Neutralized).ToList() : [.. result.Sessions];
        var folders = result.Folders.ToList();
        if (!string.IsNullOrEmpty(result.RootFolder) && sessions.Count > 0) folders.Insert(0, result.RootFolder);
        if (sessions.Count > 0 || folders.Count > 0) _main.Store.AddRange(sessions, folders);
        var report = SessionImport.Report(result, sessions.Count, disable);
        await AlertSheet.ShowMessageAsync(_main, report.Title, report.Message);
    }

    // One step at a time; a read failure is reported rather than thrown at the event handler.
    private async Task Guarded(Func<Task> step, bool export = false)
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await step(); }
        catch (ImportException ex)
        {
            await AlertSheet.ShowMessageAsync(_main, export ? ImportTexts.ExportFailedTitle : ImportTexts.ImportFailedTitle, ex.Message);
        }
        catch (SessionSafetyException ex)
        {
            await AlertSheet.ShowMessageAsync(_main, ImportTexts.ImportFailedTitle, ex.Message);
        }
        finally { IsBusy = false; }
    }

    // The open dialog of each source; RDP and VNC take several files at once, or folders.
    private async Task<string[]?> PickAsync(ImportKind kind)
    {
        var (title, source, extensions) = kind switch
        {
            ImportKind.Archive => (ImportTexts.ArchivePickerTitle, "Priritro", ImportTexts.ArchiveExtensions),
            ImportKind.MobaXterm => (ImportTexts.PickerTitle("MobaXterm"), "MobaXterm", ImportTexts.MobaXtermExtensions),
            ImportKind.Termius => (ImportTexts.PickerTitle("Termius"), "Termius", ImportTexts.TermiusExtensions),
            ImportKind.Rdp => (ImportTexts.RdpPickerTitle, "RDP", ImportTexts.RdpExtensions),
            _ => (ImportTexts.VncPickerTitle, "VNC", ImportTexts.VncExtensions),
        };
        if (kind is ImportKind.Rdp or ImportKind.Vnc)
        {
            var message = kind == ImportKind.Rdp ? ImportTexts.RdpPickerMessage : ImportTexts.VncPickerMessage;
            int answer = await new AlertSheet(_main, title, message, [L.T("Fichiers…"), L.T("Dossier…"), L.T("Annuler")], 2).AskAsync();
            if (answer is not (0 or 1)) return null;
            if (answer == 1)
            {
                var folders = new OpenFolderDialog { Title = title, Multiselect = true };
                return folders.ShowDialog(_main) == true ? folders.FolderNames : null;
            }
        }
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = Filter(source, extensions),
            Multiselect = kind is ImportKind.Rdp or ImportKind.Vnc,
        };
        return dialog.ShowDialog(_main) == true ? dialog.FileNames : null;
    }

    private static string Filter(string source, string[] extensions)
    {
        var patterns = string.Join(";", extensions.Select(e => "*." + e));
        return $"{source} ({patterns})|{patterns}|{L.T("Tous les fichiers")} (*.*)|*.*";
    }
}
