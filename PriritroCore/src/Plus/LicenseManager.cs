using Priritro.Core.Vault;

namespace Priritro.Core.Plus;

/// <summary>
/// The single gate to Priritro+ (the clone's PlusManager): whether the app is unlocked, and persisting the purchase
/// so it survives restarts. Stored as its own file rather than a setting, so erasing the settings cannot revoke the licence.
/// </summary>
public sealed class LicenseManager
{
    public const string FileName = "priritro-plus.license";

    /// <summary>A token is a few hundred bytes; a larger file is something else with the same name.</summary>
    private const int MaximumFileSize = 16 * 1024;

    /// <summary>Server refusals that take the stored licence away at launch.</summary>
    private static readonly string[] RemovingCodes = ["revoked", "invalid_token", "not_activated"];

    /// <summary>
    /// The shared manager is built on first use, and that is when it reads the licence file and the
    /// registry.
    /// </summary>
    private static readonly Lazy<LicenseManager> SharedInstance = new(() => new LicenseManager());

    private readonly string _file;
    private readonly byte[]? _publicKey;
    private readonly LicenseClient? _client;
    private readonly object _lock = new();
    private PlusLicense? _license;
    private bool _busy;
    private string? _notice;

    public static LicenseManager Shared => SharedInstance.Value;

    public LicenseManager(string? directory = null, byte[]? publicKey = null, LicenseClient? client = null)
    {
        _file = Path.Combine(directory ?? AppPaths.DataDirectory, FileName);
        _publicKey = publicKey;
        _client = client ?? new LicenseClient();
        // A missing, oversized, unreadable or unverifiable file leaves the app locked but is not
        // deleted.
        _license = Load();
    }

    public PlusLicense? License { get { lock (_lock) return _license; } }
    /// <summary>True once the purchase is recorded. No local "demo" mode exists any more: activation contacts the server right away.</summary>
    public bool IsPlus { get { lock (_lock) return _license is not null; } }
    /// <summary>True while an activation, a re-validation or a removal is in flight.</summary>
    public bool IsBusy { get { lock (_lock) return _busy; } }
    /// <summary>The last thing that happened without the user asking: a licence removed by the server at launch.</summary>
    public string? Notice { get { lock (_lock) return _notice; } }

    /// <summary>Fires on the thread that completed the operation, off the main thread when that was the network's.</summary>
    public event Action? Changed;

    /// <summary>Activates a purchase code against the licence service, then stores the signed token it returns.</summary>
    public async Task<PlusLicense> ActivateAsync(string code, CancellationToken token = default)
    {
        SetBusy(true);
        try
        {
            string nonce = LicenseClient.MakeNonce();
            // The nonce is kept so that Store can check the reply was made for this request.
            string signed = await _client!.ActivateAsync(code.Trim(), nonce, token).ConfigureAwait(false);
            // If verification throws here, the server has already counted the activation but
            // nothing is written locally.
            return Store(signed, nonce);
        }
        finally { SetBusy(false); }
    }

    /// <summary>Stores an offline licence key: no network, no check-after, no online re-validation.</summary>
    public PlusLicense ActivateOffline(string key) => Store(key, null);

    /// <summary>
    /// Re-validates a stored network token. A revocation or a removed activation removes the licence, so a key posted by
    /// a buyer who disputed the charge stops working at the next launch. An outage, or a key signed with another machine's
    /// hash, keeps it: <see cref="LicenseClient"/> cannot sign, so taking the licence away there would be a remote switch.
    /// </summary>
    public async Task RevalidateOnLaunchAsync()
    {
        // Offline keys never reach the server.
        if (License is not { IsActivatedOnline: true } license) return;
        string nonce = LicenseClient.MakeNonce();
        try
        {
            string signed = await _client!.ValidateAsync(license.Key, nonce).ConfigureAwait(false);
            // The refreshed token replaces the stored one. If it fails verification, the catch-all
            // keeps the old licence.
            Store(signed, nonce);
        }
        catch (LicenseClientException ex) when (ex.Kind == LicenseClientErrorKind.Server && ex.Code is not null && RemovingCodes.Contains(ex.Code))
        {
            // The message is already worded for the user and becomes the notice.
            Remove(ex.Message);
        }
        catch (Exception) { }
    }

    /// <summary>Releases the activation slot on the server (best effort), then removes the licence locally.</summary>
    public async Task DeactivateAsync()
    {
        if (License is { IsActivatedOnline: true } license)
        {
            // A server failure is ignored, so the local licence is removed even when the slot
            // stays taken.
            try { await _client!.DeactivateAsync(license.Key).ConfigureAwait(false); }
            catch (Exception) { }
        }
        RemoveLocally();
    }

    public void RemoveLocally() => Remove(null);

    private PlusLicense Store(string token, string? nonce)
    {
        // The signature is checked here, against this machine, before the file is ever written.
        PlusLicense license = PlusLicense.Verify(token, _publicKey, null, _client!.Device, nonce);
        AtomicFile.Write(_file, System.Text.Encoding.UTF8.GetBytes(license.Key), false);
        lock (_lock) { _license = license; _notice = null; }
        // The event is invoked outside the lock, so a handler never runs while the lock is held.
        Changed?.Invoke();
        return license;
    }

    private void Remove(string? notice)
    {
        // Deleting a missing file does not throw. If the delete fails, the licence is gone for
        // this session but may load again at the next launch.
        try { File.Delete(_file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A null notice keeps the previous one, so a user's removal does not erase a launch
        // notice.
        lock (_lock) { _license = null; if (notice is not null) _notice = notice; }
        Changed?.Invoke();
    }

    /// <summary>
    /// The event fires on both transitions, so a view can show and hide progress.
    /// </summary>
    private void SetBusy(bool busy) { lock (_lock) _busy = busy; Changed?.Invoke(); }

    private PlusLicense? Load()
    {
        try
        {
            var info = new FileInfo(_file);
            // The size is checked before reading, so an unrelated large file is never loaded.
            if (!info.Exists || info.Length > MaximumFileSize) return null;
            // The stored key is checked against this device but with no nonce, since the request
            // that issued it is long gone.
            return PlusLicense.Verify(File.ReadAllText(_file, System.Text.Encoding.UTF8), _publicKey, null, _client!.Device, null);
        }
        catch (Exception ex) when (ex is PlusLicenseException or IOException or UnauthorizedAccessException) { return null; }
    }
}
