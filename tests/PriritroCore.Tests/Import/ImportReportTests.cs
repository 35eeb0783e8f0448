using Priritro.Core.Import;

namespace Priritro.Core.Tests.Import;

/// <summary>The report the import flow shows once sessions are added.</summary>
public sealed class ImportReportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("priritro-report-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ReportTellsWhereSessionsWentAndWhatWasAlreadyThere()
    {
        var rdp = Path.Combine(_folder, "office.rdp");
        System.IO.File.WriteAllText(rdp, "full address:s:rdp.example\ndrivestoredirect:s:*\n");
        var imported = SessionImport.ReadRdp([rdp]);
        var report = SessionImport.Report(imported, 1, true);
        Assert.Contains("Import RDP", report.Message);
        Assert.Equal(1, report.Imported);
        Assert.NotNull(report.RemovedOptions);

        var archive = Path.Combine(_folder, "backup." + SessionArchive.FileExtension);
        SessionArchive.Write(archive, [.. imported.Sessions], imported.Folders, _ => null, "Priritro test");
        var again = SessionImport.ReadArchive(archive, imported.Sessions);
        var second = SessionImport.Report(again, 0, false);
        Assert.Contains("1 déjà présente(s)", second.Message);
        Assert.Null(second.RemovedOptions);
    }
}
