using Priritro.Core.Macros;
using Priritro.Core.Net;
using Priritro.Core.Sessions;
using Priritro.Core.Settings;
using Priritro.Core.Sync;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;
using Priritro.Stubs.WebService;

namespace Priritro.Core.Tests.Sync;

/// <summary>
/// Devices with their own vaults sharing in-memory boxes (one per key), driven through
/// <see cref="SyncController"/> as the app drives it. The controller's constructor takes the
/// licence token and the relay storage: the tests hand it their own.
/// </summary>
public sealed class SyncControllerTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private readonly Dictionary<string, MemoryBox> _boxes = [];
    private readonly List<IDisposable> _owned = [];

    private sealed class MemoryBox : ISyncStorage
    {
        public readonly Dictionary<string, byte[]> Files = [];

        public Task<IReadOnlyList<SyncRemoteFile>> ListFilesAsync(CancellationToken cancel = default)
            => Task.FromResult<IReadOnlyList<SyncRemoteFile>>([.. Files.Select(f => new SyncRemoteFile(f.Key, f.Value.Length, null))]);

        public Task<byte[]> ReadAsync(string name, CancellationToken cancel = default) => Task.FromResult(Files[name]);

        public Task WriteAsync(byte[] data, string name, CancellationToken cancel = default)
        {
            Files[name] = data;
            return Task.CompletedTask;
        }

        public Task DeleteAsync(string name, CancellationToken cancel = default)
        {
            Files.Remove(name);
            return Task.CompletedTask;
        }
    }

    /// <summary>Real time, but no timer ever fires: only the passes a test asks for run.</summary>
    private sealed class NoTimers : TimeProvider
    {
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) => new Never();

        private sealed class Never : ITimer
        {
            public bool Change(TimeSpan dueTime, TimeSpan period) => true;
            public void Dispose() { }
            public ValueTask DisposeAsync() => default;
        }
    }

    private sealed record Device(SyncController Sync, SessionStore Sessions, Vault.Vault Vault, string KnownHosts);

    private Device NewDevice(string name, string? licence = "licence", Func<SyncKeyMaterial, ISyncStorage>? storage = null)
    {
        var vault = Vault.Vault.Create(Path.Combine(_folder.FullName, name + ".vault"), "pw"u8, new Argon2Settings(8, 1, 1), out var recovery);
        recovery.Dispose();
        _owned.Add(vault);
        var settings = new AppSettings();
        var sessions = new SessionStore(vault);
        var knownHosts = Path.Combine(_folder.FullName, name + "-known_hosts");
        var data = new SyncLocalData(sessions, new CredentialStore(vault), new MacroStore(vault), new TunnelStore(vault),
            () => settings, s => settings = s, VaultCertificatePins.S3(vault), VaultCertificatePins.S3Proposals(vault), knownHosts);
        var sync = new SyncController(data, new VaultSyncPersistence(vault), () => licence,
            Path.Combine(_folder.FullName, name + "-backups"), name, storage ?? Box, new NoTimers());
        _owned.Add(sync);
        return new(sync, sessions, vault, knownHosts);
    }

    private MemoryBox Box(SyncKeyMaterial key)
        => _boxes.TryGetValue(key.RelayBoxId, out var box) ? box : _boxes[key.RelayBoxId] = new MemoryBox();

    private static string Code(SyncKeyMaterial key) => SyncKeyCode.DisplayString(key.Secret);

    private async Task<(Device A, Device B, SyncKeyMaterial Key)> PairAsync()
    {
        var a = NewDevice("a");
        var key = await a.Sync.MakeNewKeyAsync();
        a.Sync.Activate(key);
        var b = NewDevice("b");
        await b.Sync.JoinAsync(Code(key));
        await a.Sync.PassAsync();
        return (a, b, key);
    }

    private static Session Ssh(string name) => new() { Name = name, Host = name + ".example", Username = "me" };

    public void Dispose()
    {
        _owned.ForEach(o => o.Dispose());
        _folder.Delete(true);
    }

    [Fact]
    public async Task KeyMadeHereReadsBackAsACodeThatJoinsAnotherDevice()
    {
        var unlicensed = NewDevice("x", licence: null);
        Assert.Equal(SyncSetupErrorKind.PlusRequired, (await Assert.ThrowsAsync<SyncSetupException>(() => unlicensed.Sync.MakeNewKeyAsync())).Kind);

        var a = NewDevice("a");
        var key = await a.Sync.MakeNewKeyAsync();
        a.Sync.Activate(key);
        var reveal = await a.Sync.RevealKeyAsync(() => Task.FromResult(true));
        Assert.Equal(key, reveal.Key);

        var b = NewDevice("b");
        await b.Sync.JoinAsync(Code(reveal.Key!));
        await b.Sync.PassAsync();
        Assert.Equal(SyncStatusKind.UpToDate, b.Sync.Status);
        Assert.Equal(["a", "b"], b.Sync.Devices.Select(d => d.Name).Order());
    }

    [Fact]
    public async Task ChangesTravelBetweenTwoDevicesThroughTheRelay()
    {
        await using var relay = await WebServiceStandIn.StartAsync();
        var (_, b) = await PairOverAsync(relay);
        Assert.Contains(b.Sessions.Sessions, s => s.Name == "alpha");
    }

    [Fact]
    public async Task AfterAKeyChangeOverTheRelayBothDevicesListEachOther()
    {
        await using var relay = await WebServiceStandIn.StartAsync();
        var (a, b) = await PairOverAsync(relay);
        b.Sessions.Upsert(Ssh("beta"));
        await b.Sync.PassAsync();

        var newKey = SyncKeyMaterial.Generate();
        await a.Sync.ChangeKeyAsync(newKey);
        await UpToDate(a.Sync);
        b.Sync.EnterNewKey(Code(newKey));
        await UpToDate(b.Sync);
        // B starts afresh under the new key: its file must not fall below its own items' counters.
        await b.Sync.PassAsync();
        await a.Sync.PassAsync();

        Assert.Empty(b.Sync.Issues);
        Assert.Equal(["a", "b"], a.Sync.Devices.Select(d => d.Name).Order());
        Assert.Equal(["a", "b"], b.Sync.Devices.Select(d => d.Name).Order());
    }

    /// <summary>A with a session and B joined through the stand-in's relay, writes accepted by the test.</summary>
    private async Task<(Device A, Device B)> PairOverAsync(WebServiceStandIn relay)
    {
        relay.AcceptWrites = true;
        ISyncStorage Relay(SyncKeyMaterial key) => new RelaySyncStorage(key, () => "EUKPLUS1.licence", relay.CreateHandler(), () => relay.BaseUrl);
        var a = NewDevice("a", storage: Relay);
        a.Sessions.Upsert(Ssh("alpha"));
        var key = await a.Sync.MakeNewKeyAsync();
        a.Sync.Activate(key);
        await UpToDate(a.Sync);

        var b = NewDevice("b", storage: Relay);
        await b.Sync.JoinAsync(Code(key));
        await UpToDate(b.Sync);
        return (a, b);
    }

    /// <summary>Over the network, the pass that Activate and Join start ends later.</summary>
    private static async Task UpToDate(SyncController sync)
    {
        for (var i = 0; i < 200 && sync.Status != SyncStatusKind.UpToDate; i++) await Task.Delay(50);
        Assert.Equal(SyncStatusKind.UpToDate, sync.Status);
    }

    [Fact]
    public async Task WrongKeysAreRefused()
    {
        var b = NewDevice("b");
        var typo = await Assert.ThrowsAsync<SyncSetupException>(() => b.Sync.JoinAsync("0000-0000"));
        Assert.Equal(SyncSetupErrorKind.InvalidKey, typo.Kind);
        Assert.NotNull(typo.KeyError);
        // A well-formed key that no device uses opens an empty box.
        var unused = await Assert.ThrowsAsync<SyncSetupException>(() => b.Sync.JoinAsync(Code(SyncKeyMaterial.Generate())));
        Assert.Equal(SyncSetupErrorKind.BoxEmpty, unused.Kind);
        Assert.False(b.Sync.Enabled);
    }

    [Fact]
    public async Task ChangesOfTwoDevicesMerge()
    {
        var (a, b, _) = await PairAsync();
        a.Sessions.Upsert(Ssh("alpha"));
        b.Sessions.Upsert(Ssh("beta"));

        await a.Sync.PassAsync();
        await b.Sync.PassAsync();
        await a.Sync.PassAsync();

        Assert.Equal(["alpha", "beta"], a.Sessions.Sessions.Select(s => s.Name).Order());
        Assert.Equal(["alpha", "beta"], b.Sessions.Sessions.Select(s => s.Name).Order());
    }

    [Fact]
    public async Task MassDeletionWaitsForApprovalOnEachDevice()
    {
        var (a, b, _) = await PairAsync();
        for (var i = 0; i < 12; i++) a.Sessions.Upsert(Ssh("s" + i));
        await a.Sync.PassAsync();
        await b.Sync.PassAsync();
        Assert.Equal(12, b.Sessions.Sessions.Count);

        a.Sessions.DeleteSessions(a.Sessions.Sessions.Select(s => s.Id).ToList());
        await a.Sync.PassAsync();
        Assert.True(a.Sync.LastReport.WithheldDeletions);
        await a.Sync.PassAsync(allowMassDeletion: true);

        await b.Sync.PassAsync();
        Assert.Equal(12, b.Sync.LastReport.PendingDeletions);
        Assert.Equal(12, b.Sessions.Sessions.Count);
        await b.Sync.PassAsync(allowMassDeletion: true);
        Assert.Empty(b.Sessions.Sessions);

        // The confirmed deletions do not hold back the next pass, which deletes nothing.
        b.Sessions.Upsert(Ssh("after"));
        await b.Sync.PassAsync();
        Assert.True(b.Sync.LastReport.Published);
    }

    [Fact]
    public async Task RemovedDeviceLeavesTheBox()
    {
        var (a, b, key) = await PairAsync();
        var other = a.Sync.Devices.Single(d => !d.IsThisDevice);

        await a.Sync.RemoveDeviceAsync(other.Id);

        Assert.DoesNotContain(a.Sync.Devices, d => d.Id == other.Id);
        Assert.Equal([SyncFileCodec.FileName(a.Sync.Devices.Single().Id)], Box(key).Files.Keys);
    }

    [Fact]
    public async Task ChangedKeyCarriesTheDataAndLeavesTheOldBoxEmpty()
    {
        var (a, b, key) = await PairAsync();
        a.Sessions.Upsert(Ssh("alpha"));
        await a.Sync.PassAsync();
        var newKey = SyncKeyMaterial.Generate();

        Assert.Equal(1, await a.Sync.ChangeKeyAsync(newKey));
        Assert.Empty(Box(key).Files);

        // The other device finds its box emptied and is asked for the new key.
        await b.Sync.PassAsync();
        Assert.Contains(b.Sync.Issues, i => i.Kind == SyncIssue.IssueKind.BoxEmptied);
        b.Sync.EnterNewKey(Code(newKey));
        await b.Sync.PassAsync();
        Assert.Equal(["alpha"], b.Sessions.Sessions.Select(s => s.Name));
        Assert.Equal(2, Box(newKey).Files.Count);
    }

    [Fact]
    public async Task SshHostKeyOfAnotherDeviceIsProposedThenAccepted()
    {
        var (a, b, _) = await PairAsync();
        var blob = Convert.ToBase64String([0, 0, 0, 11, .. "ssh-ed25519"u8, 0, 0, 0, 32, .. new byte[32]]);
        File.WriteAllText(a.KnownHosts, "git.example ssh-ed25519 " + blob + "\n");

        await a.Sync.PassAsync();
        await b.Sync.PassAsync();
        var proposal = Assert.Single(b.Sync.SshHostKeyProposals);
        Assert.Equal("git.example", proposal.Host);

        b.Sync.AcceptSshHostKey(proposal);
        Assert.Contains(blob, File.ReadAllText(b.KnownHosts));
        Assert.Empty(b.Sync.SshHostKeyProposals);
    }
}
