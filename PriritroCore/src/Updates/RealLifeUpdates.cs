using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Priritro.Core.Settings;
using Priritro.Core.Vault;

using Priritro.Core.Localization;
namespace Priritro.Core.Updates;

/// <summary>What Priritro has to tell about its own updates.</summary>
public abstract record UpdateOutcome
{
    /// <summary>This version is the highest one known.</summary>
    public sealed record UpToDate : UpdateOutcome;

    /// <summary>A version can be installed right now.</summary>
    /// <param name="Early">Reserved for Plus subscribers during the early-access window.</param>
    public sealed record Available(UpdateRelease Release, bool Early) : UpdateOutcome;

    /// <summary>A version has been published but the whole world must wait for a few days.</summary>
    public sealed record ComingSoon(UpdateRelease Release, DateTimeOffset On) : UpdateOutcome;

    /// <summary>
    /// The private constructor keeps the hierarchy closed: only the three nested records can derive
    /// from UpdateOutcome.
    /// </summary>
    private UpdateOutcome()
    {
    }
}

/// <summary>
/// The decisions to take from the feed, kept out of the networking to be tested on their own.
/// </summary>
public static class UpdateRules
{
    /// <summary>How many days Plus subscribers have before the version is opened to everyone.</summary>
    public const int EarlyAccessDays = 15;

    /// <summary>
    /// What the feed asks of this version, or <c>null</c> when its requirement does not
    /// concern it.
    /// </summary>
    public static RequiredUpdate? Requirement(UpdateFeed feed, string current)
    {
        // The result is null when the feed has no limit, when the limit or the current version
        // does not parse, or when this version is above the limit. With a limit of "2.3", version
        // "2.3" is concerned and "2.4" is not.
        var limit = feed.ObsoleteUpTo;
        if (limit is null || VersionNumber.Parse(limit) is not { } boundary
                          || VersionNumber.Parse(current) is not { } installed || installed > boundary)
        {
            return null;
        }

        // The highest version above the limit among those the channel allows.
        UpdateRelease? target = null;
        VersionNumber? targetVersion = null;
        foreach (var release in feed.Releases)
        {
            // A release at or below the limit would still be obsolete, and one whose URL is not
            // allowed cannot be fetched, so neither can satisfy the requirement.
            if (VersionNumber.Parse(release.Version) is not { } candidate || candidate <= boundary
                || !UpdateConfig.IsAllowed(release.Url))
            {
                continue;
            }

            // The feed's order is not relied on. On equal versions the first release seen is kept.
            if (targetVersion is null || candidate > targetVersion)
            {
                (target, targetVersion) = (release, candidate);
            }
        }

        // An obsolete version with no eligible release gets no requirement at all.
        return target is null ? null : new RequiredUpdate(limit, target);
    }

    /// <summary>
    /// The higher of two version limits; one that does not parse is ignored.
    /// </summary>
    public static string? HigherLimit(string? a, string? b)
    {
        // The original strings are returned, not normalised versions. With "1.2" and "x" the
        // result is "1.2"; when neither parses it is null; when both are equal `a` is kept.
        if (VersionNumber.Parse(a) is not { } first)
        {
            return VersionNumber.Parse(b) is null ? null : b;
        }

        if (VersionNumber.Parse(b) is not { } second)
        {
            return a;
        }

        return first >= second ? a : b;
    }

    /// <summary>
    /// <see cref="Requirement(UpdateFeed,string)"/> on the announcement fetched now, falling
    /// back on the previous session's one while it still accepts this version; the stored
    /// limit cannot be lowered below its previous value.
    /// </summary>
    public static (RequiredUpdate? Requirement, string? HighestLimit) Requirement(
        UpdateFeed feed, string current, RequiredUpdate? cached, string? highestLimit)
    {
        // The stored limit never goes down. With "3.0" stored and a feed announcing "2.5", "3.0"
        // is still applied.
        var limit = HigherLimit(highestLimit, feed.ObsoleteUpTo);
        // This is a copy of the feed with only the limit replaced; the feed passed in is left as
        // it was.
        var requirement = Requirement(feed with { ObsoleteUpTo = limit }, current);

        // Only for a session that did not raise the limit above what is already stored.
        var raised = false;
        if (VersionNumber.Parse(highestLimit) is { } previous)
        {
            var announced = VersionNumber.Parse(feed.ObsoleteUpTo);
            // This is true when the feed's limit is missing, does not parse, or is below the
            // stored one. An equal limit leaves it false, so the cache is then not consulted.
            raised = announced is null || announced < previous;
        }

        if (requirement is null && raised)
        {
            // The cached requirement is used again only if this version is still at or under the
            // limit that cache carries.
            requirement = Requirement(cached, current);
        }

        return (requirement, limit);
    }

    /// <summary>
    /// The requirement announced by the previous session while the limit it granted still
    /// accepts this version; nothing once this version is above that limit.
    /// </summary>
    public static RequiredUpdate? Requirement(RequiredUpdate? cached, string current)
    {
        // A cached requirement is dropped as soon as this version is above its limit or either
        // version does not parse.
        if (cached is null || VersionNumber.Parse(cached.ObsoleteUpTo) is not { } boundary
                           || VersionNumber.Parse(current) is not { } installed || installed > boundary)
        {
            return null;
        }

        return cached;
    }

    /// <summary>
    /// When <paramref name="release"/> opens to <paramref name="isPlus"/>: its publication
    /// date plus the early-access window when they are not part of it.
    /// </summary>
    public static DateTimeOffset OpeningDate(UpdateRelease release, bool isPlus, int earlyDays = EarlyAccessDays)
        => isPlus ? release.PublishedAt : release.PublishedAt.AddDays(earlyDays);

    /// <summary>
    /// Turns a feed for <paramref name="isPlus"/> at moment <paramref name="now"/> into the
    /// outcome to display. Versions are compared by <see cref="VersionNumber"/>, not by the
    /// feed's order.
    /// </summary>
    public static UpdateOutcome Outcome(UpdateFeed feed, string current, bool isPlus, DateTimeOffset now, int earlyDays = EarlyAccessDays)
    {
        // An unparseable current version is never offered anything.
        if (VersionNumber.Parse(current) is not { } currentVersion)
        {
            return new UpdateOutcome.UpToDate();
        }

        // The list is sorted highest version first. Only versions above the current one with an
        // allowed URL remain.
        var candidates = feed.Releases
            .Select(r => (Release: r, Version: VersionNumber.Parse(r.Version)))
            .Where(x => x.Version is not null && x.Version > currentVersion && UpdateConfig.IsAllowed(x.Release.Url))
            .OrderByDescending(x => x.Version)
            .ToList();

        // The most recent version that is open to this subscriber wins; failing that, the
        // oldest one already published, which opens first.
        foreach (var (release, _) in candidates)
        {
            if (OpeningDate(release, isPlus, earlyDays) <= now)
            {
                // Early is true only while the release is open to this subscriber but not yet to
                // everyone. Since OpeningDate for Plus is the publication date, this can only be
                // true for Plus.
                return new UpdateOutcome.Available(release, OpeningDate(release, isPlus: false, earlyDays) > now);
            }
        }

        // Walking from the end visits the lowest candidate version first. For Plus this loop never
        // returns: any published release was already returned as available.
        for (var i = candidates.Count - 1; i >= 0; i--)
        {
            if (candidates[i].Release.PublishedAt <= now)
            {
                return new UpdateOutcome.ComingSoon(candidates[i].Release, OpeningDate(candidates[i].Release, isPlus: false, earlyDays));
            }
        }

        // This is reached when there are no candidates, or when every candidate has a publication
        // date still in the future.
        return new UpdateOutcome.UpToDate();
    }
}

/// <summary>What went wrong while fetching, proving and starting an update.</summary>
/// <remarks>Its message is shown to the user as is.</remarks>
public sealed class UpdateInstallException : Exception
{
    public UpdateInstallException(string message) : base(message)
    {
    }

    /// <summary>This installation cannot be updated from the inside.</summary>
    public static UpdateInstallException NotInstallable(string reason)
        => new(L.F("Cette installation ne peut pas se mettre à jour toute seule : %@", reason));

    /// <summary>The download did not complete.</summary>
    public static UpdateInstallException Download(string reason)
        => new(L.F("Le téléchargement a échoué (%@).", reason));

    /// <summary>The file does not match the announcement.</summary>
    public static UpdateInstallException Checksum()
        => new(L.T("Le fichier téléchargé ne correspond pas à l'empreinte annoncée : il a été écarté."));

    /// <summary>The file is not Priritro, or it announces another version.</summary>
    public static UpdateInstallException WrongProgram(string reason)
        => new(L.F("L'application téléchargée est refusée : %@", reason));
}

/// <summary>
/// Downloads, checks and starts the update the user asked for.
/// </summary>
public sealed class UpdateInstaller
{
    /// <summary>Anything beyond this size is refused.</summary>
    public const long MaximumSize = 400_000_000L;

    // A dedicated prefix lets a new run remove the previous one after a crash, without
    // touching the other folders the system keeps in the temporary one.
    private const string StagingPrefix = "priritro-update-";

    private readonly HttpMessageInvoker _http;
    private readonly string _currentVersion;
    private readonly string _tempRoot;

    // For the tests, which point the installer at a local server (a fresh one: the base
    // address was decided at its creation).
    private readonly Func<Uri> _apiBase;

    public UpdateInstaller(string currentVersion, HttpMessageHandler? handler = null,
        string? tempRoot = null, Func<Uri>? apiBase = null)
    {
        _currentVersion = currentVersion;
        // With disposeHandler true, the handler, passed in or created here, is disposed together
        // with the invoker.
        _http = new HttpMessageInvoker(handler ?? UpdateChecker.CreateHandler(), disposeHandler: true);
        _tempRoot = tempRoot ?? Path.GetTempPath();
        // The base address is read on every download, not captured once here.
        _apiBase = apiBase ?? (() => UpdateConfig.ApiBaseUrl);
    }

    /// <summary>Where this installation is.</summary>
    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", AppIdentity.InstallFolderName);

    /// <summary>
    /// Refuses when <paramref name="processPath"/> does not sit in
    /// <paramref name="installDirectory"/> — another copy, or an installation the setup no
    /// longer knows — rather than installing a version alongside one still running.
    /// </summary>
    public static void CheckReplaceable(string? processPath, string installDirectory)
    {
        // Full paths resolve relative segments before comparing. Trimming the trailing separator
        // makes "C:\A\" equal "C:\A", and case is ignored as in Windows paths. A null process path
        // is refused.
        var folder = processPath is null ? null : Path.GetDirectoryName(Path.GetFullPath(processPath));
        if (folder is null || !string.Equals(folder.TrimEnd('\\'),
                Path.GetFullPath(installDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            throw UpdateInstallException.NotInstallable(L.T("Priritro ne tourne pas depuis son dossier d'installation."));
        }
    }

    /// <summary>
    /// Downloads the installer, checks its size, its fingerprint and then that it is
    /// Priritro announcing the version that was asked for.
    /// </summary>
    public async Task<VerifiedInstaller> DownloadAndVerifyAsync(
        UpdateRelease release, IProgress<double?>? progress = null, Action? verifying = null,
        string? licenseToken = null, CancellationToken cancel = default)
    {
        // An installable flag, an archive URL and a hash must all be present.
        if (!release.IsInstallable || release.ArchiveUrl is not { } url || release.ArchiveSha256 is not { } sha)
        {
            throw UpdateInstallException.NotInstallable(L.T("cette version n'a pas d'archive de mise à jour."));
        }

        // The version announced is the one that ends up installed; one that is not ahead
        // could only be the remnant of a failed check.
        if (VersionNumber.Parse(release.Version) is not { } target
            || VersionNumber.Parse(_currentVersion) is not { } installed || target <= installed)
        {
            throw UpdateInstallException.NotInstallable(L.T("cette version n'est pas plus récente que celle installée."));
        }

        // The folder is created outside the try: if creating it fails, there is nothing to delete.
        var staging = MakeStagingDirectory();
        var completed = false;
        try
        {
            var file = Path.Combine(staging, "Priritro-update.exe");
            await DownloadAsync(url, file, progress, licenseToken, cancel).ConfigureAwait(false);
            verifying?.Invoke();

            // Hashing up to 400 MB runs off the caller's thread. The token only prevents the work
            // from starting.
            var verified = await Task.Run(() => Verify(file, staging, sha, release.Version), cancel)
                .ConfigureAwait(false);
            // On success the folder belongs to the returned VerifiedInstaller. On any failure or
            // cancellation it is deleted here.
            completed = true;
            return verified;
        }
        finally
        {
            if (!completed)
            {
                TryDelete(staging);
            }
        }
    }

    private async Task DownloadAsync(Uri url, string destination,
        IProgress<double?>? progress, string? licenseToken, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        UpdateDeviceHeaders.Apply(request, licenseToken);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The ten minutes cover the headers and every read of the body, on top of the caller's own
        // cancellation.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        UpdateChecker.RequireUpdateServer(response, _apiBase());
        if (!response.IsSuccessStatusCode)
        {
            throw UpdateInstallException.Download(L.F("le serveur a répondu %@", ((int)response.StatusCode).ToString()));
        }

        var announced = response.Content.Headers.ContentLength;
        // A missing length compares as false, so a download without one continues and is bounded
        // by the count below.
        if (announced > MaximumSize)
        {
            throw UpdateInstallException.Download(L.T("l'archive est plus grande que ce que l'on tolère."));
        }
        // The announced length is only the server's word: the count below enforces the limit too.
        await using var destinationStream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);

        if (announced is null)
        {
            // Without an announced length the download cannot be drawn as a proportion.
            progress?.Report(null);
        }

        var buffer = new byte[81920];
        long total = 0;

        while (await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false) is var read and > 0)
        {
            total += read;
            // The limit is checked before writing, so no more than MaximumSize bytes ever reach
            // the disk.
            if (total > MaximumSize)
            {
                throw UpdateInstallException.Download(L.T("l'archive est plus grande que ce que l'on tolère."));
            }

            await destinationStream.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
            if (announced is { } size)
            {
                // This is capped at 1 when the server sends more than announced. For example, 50
                // MB received against 40 MB announced reports 1.
                progress?.Report(Math.Min(1, total / (double)size));
            }
        }

        // A success status with an empty body is still a failed download.
        if (total == 0)
        {
            throw UpdateInstallException.Download(L.T("l'archive est vide."));
        }
    }

    /// <summary>
    /// Decides on the downloaded file and opens exactly the file that was decided on.
    /// </summary>
    /// <remarks>
    /// The archive is kept open, with sharing refused to writers, from the hash to the
    /// launch: what gets executed is the verified bytes, not a replaced file.
    /// </remarks>
    public static VerifiedInstaller Verify(string file, string staging, string expectedSha256, string expectedVersion)
    {
        // FileShare.Read lets others read the file, including the version check below, but not
        // write or delete it while this handle is open.
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The size is checked again on the file on disk, since that is what gets hashed and
            // executed.
            if (stream.Length is > MaximumSize or 0)
            {
                throw UpdateInstallException.Download(L.T("taille inattendue"));
            }

            var sha256 = SHA256.HashData(stream);

            // The lower-case hex is compared case-insensitively, so an upper-case hash in the feed
            // is accepted.
            if (!string.Equals(Convert.ToHexStringLower(sha256), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw UpdateInstallException.Checksum();
            }

            CheckVersionInfo(file, expectedVersion);
            return new VerifiedInstaller(file, staging, stream);
        }
        catch
        {
            // The handle must be closed here: otherwise the caller's cleanup cannot delete the
            // staging folder.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The file must be Priritro and announce the version the feed announced.
    /// </summary>
    public static void CheckVersionInfo(string file, string expectedVersion)
    {
        var info = FileVersionInfo.GetVersionInfo(file);
        if (!string.Equals(info.ProductName?.Trim(), AppIdentity.ProductName, StringComparison.Ordinal))
        {
            throw UpdateInstallException.WrongProgram(L.T("ce n'est pas Priritro."));
        }

        // The comparison is exact after trimming: a file announcing "2.4.0" is refused for a feed
        // version "2.4".
        if (!string.Equals(info.ProductVersion?.Trim(), expectedVersion.Trim(), StringComparison.Ordinal))
        {
            throw UpdateInstallException.WrongProgram(L.T("la version de l'archive ne correspond pas à celle annoncée."));
        }
    }

    /// <remarks>
    /// The folder is restricted to its creator: the installer it will hold must not be
    /// writable by another account between the verification and the launch.
    /// </remarks>
    private string MakeStagingDirectory()
    {
        // The "N" format gives 32 hex digits without hyphens, a new folder name for every run.
        var path = Path.Combine(_tempRoot, StagingPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        AtomicFile.RestrictToCurrentUser(path);
        return path;
    }

    /// <summary>Clears the staging folders a crashed run left behind.</summary>
    public static void CleanLeftovers(string? tempRoot = null)
    {
        try
        {
            // This pattern must stay equal to StagingPrefix followed by "*".
            foreach (var directory in Directory.EnumerateDirectories(
                         tempRoot ?? Path.GetTempPath(), "priritro-update-*"))
            {
                // A folder written less than a few minutes ago may belong to an update still
                // running.
                if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddMinutes(-10))
                {
                    TryDelete(directory);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A folder that cannot be deleted now is left for a later CleanLeftovers.
    /// </summary>
    internal static void TryDelete(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The arguments passed to the installer.</summary>
    public static readonly string[] SilentArguments =
    [
        "/VERYSILENT",
        "/SUPPRESSMSGBOXES",
        "/NORESTART",
        "/RELANCER=1"
    ];
}

/// <summary>
/// An installer downloaded and recognised as Priritro, as returned by
/// <see cref="UpdateInstaller.Verify"/>; it keeps its own file locked until it
/// is launched or disposed of.
/// </summary>
public sealed class VerifiedInstaller : IDisposable
{
    /// <summary>
    /// Null once launched or disposed.
    /// </summary>
    private FileStream? _lock;

    internal VerifiedInstaller(string path, string staging, FileStream lockHandle)
    {
        Path = path;
        StagingDirectory = staging;
        _lock = lockHandle;
    }

    public string Path { get; }

    /// <summary>The folder that must be deleted once the update is taken over or installed.</summary>
    public string StagingDirectory { get; }

    /// <summary>
    /// Starts the verified installer silently.
    /// </summary>
    public Process Launch(IEnumerable<string>? arguments = null)
    {
        // A second launch, or a launch after Dispose, is refused.
        if (_lock is null)
        {
            throw new ObjectDisposedException(nameof(VerifiedInstaller));
        }

        var start = new ProcessStartInfo(Path)
        {
            UseShellExecute = false,
            WorkingDirectory = StagingDirectory,
            CreateNoWindow = true,
        };
        // Each entry is passed as one separate argument, quoted by the runtime when needed.
        foreach (var argument in arguments ?? UpdateInstaller.SilentArguments)
        {
            start.ArgumentList.Add(argument);
        }

        // The verified file stays locked until the process has been started.
        var process = Process.Start(start)
            ?? throw new UpdateInstallException(L.T("La mise à jour n'a pas pu être installée"));
        // If Process.Start throws, the lock is kept, and Dispose still removes the folder.
        _lock.Dispose();
        _lock = null;
        return process;
    }

    public void Dispose()
    {
        // After Launch this returns at once, leaving the staging folder to the running installer.
        if (_lock is null)
        {
            return;
        }

        // The handle is closed before deleting, since the locked file would block removing the
        // folder.
        _lock.Dispose();
        _lock = null;
        UpdateInstaller.TryDelete(StagingDirectory);
    }
}
