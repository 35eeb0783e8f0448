using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Priritro.Core;
using Priritro.Core.Settings;
using Priritro.Core.Vault;
using Microsoft.Win32;

namespace Priritro.App.Services;

/// <summary>
/// Owns the single open vault for the app. Unlocked, it exposes the in-memory <see cref="Vault"/> to the
/// UI; locked, every consumer sees null. Locks after a period of keyboard/mouse inactivity, and
/// immediately when Windows locks, disconnects the session or sleeps.
/// </summary>
public sealed class VaultSession : IDisposable
{
    /// <summary>Idle time after which the vault locks by default.</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(15);

    private Vault? _vault;
    private AppSettings? _settings;
    /// <summary>
    /// The timer checks every 15 seconds, so an idle lock lands up to 15 seconds after the timeout.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly RememberedVaultKey _remembered = RememberedVaultKey.ForCurrentUser(AppPaths.RememberedKeyFile);
    private int _idleMinutes = (int)DefaultIdleTimeout.TotalMinutes;
    private DateTime _openedAt;
    private VaultLockMode _lockMode = VaultLockMode.IdleMinutes;

    public VaultSession()
    {
        _idleTimer.Tick += (_, _) =>
        {
            if (!IsUnlocked || !VaultLockModes.LocksWhenAway(_lockMode)) return;
            // Time since the more recent of last input and opening, so a fresh unlock is not locked
            // at once because of an older idle period.
            var idle = IdleTime();
            var unused = DateTime.UtcNow - _openedAt;
            // Example: input 20 minutes ago but an unlock 2 minutes ago gives 2 minutes. That is
            // under the 15-minute default, so nothing locks.
            if ((idle < unused ? idle : unused) >= IdleTimeout) Lock(LockReason.Idle);
        };
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    public TimeSpan IdleTimeout => TimeSpan.FromMinutes(_idleMinutes);
    public VaultLockMode LockMode => _lockMode;

    /// <summary>Throttle for master-password attempts.</summary>
    public UnlockThrottle Throttle { get; } = new(AppPaths.UnlockThrottleFile);

    /// <summary>
    /// Returns a fresh clone on each call, so callers cannot change the held settings. Throws while
    /// locked.
    /// </summary>
    public AppSettings Settings => (_settings ?? throw new InvalidOperationException("Coffre verrouillé.")).Clone();

    /// <summary>Raised with a copy of the settings after they are saved.</summary>
    public event Action<AppSettings>? SettingsChanged;

    public void SaveSettings(AppSettings settings)
    {
        var clone = settings.Clone();
        // Current throws when locked. Saving happens before any field changes, so a failure leaves
        // the previous settings in place.
        clone.Save(Current);
        _settings = clone;
        _idleMinutes = clone.VaultIdleLockMinutes;
        if (clone.VaultLockMode != _lockMode)
        {
            _lockMode = clone.VaultLockMode;
            // A new lock mode starts its clock now.
            _openedAt = DateTime.UtcNow;
            // Rewraps the key under the new mode, or forgets it if that mode does not remember
            // keys.
            RememberKey();
        }
        // All subscribers share this one copy, which is separate from the stored one.
        SettingsChanged?.Invoke(clone.Clone());
    }

    /// <summary>Whether a vault file exists.</summary>
    public bool Exists => Vault.Exists(AppPaths.VaultFile);
    public bool IsUnlocked => _vault is not null;
    public Vault Current => _vault ?? throw new InvalidOperationException("Coffre verrouillé.");

    public event Action<LockReason>? Locked;

    /// <summary>Adopt a coffre opened elsewhere (create / unlock dialog).</summary>
    public void Opened(Vault vault)
    {
        // Any vault already open is disposed before it is replaced.
        _vault?.Dispose();
        _vault = vault;
        _settings = AppSettings.Load(vault);
        _idleMinutes = _settings.VaultIdleLockMinutes;
        _lockMode = _settings.VaultLockMode;
        _openedAt = DateTime.UtcNow;
        _idleTimer.Start();
    }

    /// <summary>
    /// Unlocks without the master password from the Windows-account-bound blob; false if it could not.
    /// </summary>
    public bool TryUnlockWithRememberedKey()
    {
        if (!Exists)
        {
            // Remembering a key of no coffre is meaningless (creation rewrites the blob).
            _remembered.Forget();
            return false;
        }
        // With no remembered key, the session stays locked.
        if (_remembered.Recall() is not var (key, rememberedMode)) return false;
        using (key)
        {
            Vault opened;
            VaultLockMode currentMode;
            try
            {
                opened = Vault.UnlockWithDataKey(AppPaths.VaultFile, key.ReadOnlySpan);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Keep a blob that may still unlock once the file becomes readable again (AV, sync tools,
                // thumbnail/indexing handles).
                return false;
            }
            catch (Exception)
            {
                _remembered.Forget();
                return false;
            }
            // The mode stored in the vault itself decides, not the mode recorded with the blob.
            currentMode = AppSettings.Load(opened).VaultLockMode;
            if (currentMode != rememberedMode || !VaultLockModes.RemembersKey(currentMode))
            {
                // Another process changed policy after this blob was written. Open nothing with an
                // obsolete key and erase that stale candidate.
                opened.Dispose();
                _remembered.Forget();
                return false;
            }
            Opened(opened);
            return true;
        }
    }

    /// <summary>
    /// (Re)wrap the open vault's data key against the Windows account so the next launch opens it with no
    /// master password; lock modes that do not remember the key forget it instead.
    /// </summary>
    public void RememberKey()
    {
        if (_vault is null || !VaultLockModes.RemembersKey(_lockMode))
        {
            _remembered.Forget();
            return;
        }
        try
        {
            using var key = _vault.CopyDataKey();
            _remembered.Remember(key.ReadOnlySpan, _lockMode);
        }
        catch (ObjectDisposedException) { _remembered.Forget(); }
    }

    public event Action? Locking;

    /// <summary>Wipes the in-memory coffre and tells the shell to return to the lock screen.</summary>
    public void Lock(LockReason reason)
    {
        // Locking by hand, when idle or when Windows locks or sleeps also drops the remembered key;
        // closing the app or a change on disk keeps it.
        if (reason is not (LockReason.ChangedOnDisk or LockReason.Closing))
            _remembered.Forget();

        if (_vault is null) return;
        Locking?.Invoke(); // stop each page's edit hold-down before the crypto key goes away
        _idleTimer.Stop();
        _vault.Dispose();
        _vault = null;
        _settings = null;
        UI.SecretClipboard.ClearIfStillOurs(); // a saved secret copied just before locking must not outlive this unlock
        // Raised last, after the vault and settings are cleared, so handlers see IsUnlocked as
        // false.
        Locked?.Invoke(reason);
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // SystemEvents fire off the UI thread, so Lock is marshalled to the dispatcher. Nothing
        // happens if the application is already gone.
        if (VaultLockModes.LocksWhenAway(_lockMode) && e.Reason is SessionSwitchReason.SessionLock
            or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.ConsoleDisconnect)
            _ = System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Lock(LockReason.WindowsLocked));
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (VaultLockModes.LocksWhenAway(_lockMode) && e.Mode == PowerModes.Suspend)
            _ = System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Lock(LockReason.Suspended));
    }

    /// <summary>Time since the last keyboard/mouse event, any process (GetLastInputInfo).</summary>
    private static TimeSpan IdleTime()
    {
        // cbSize must be set before the call.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // If the call fails, idle time counts as zero, so the idle lock never fires while it keeps
        // failing.
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Unsigned subtraction survives tick-count wrap. For example, TickCount 5 and dwTime
        // 4294967291 (-5 as int) give 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)info.dwTime)));
    }

    public void Dispose()
    {
        // The static events hold a reference to this instance, so they are unhooked before
        // locking.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Closing keeps the remembered key for the next launch.
        Lock(LockReason.Closing);
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    public enum LockReason
    {
        User,
        Idle,
        WindowsLocked,
        Suspended,
        Closing,
        ChangedOnDisk,
        /// <summary>Relocking failed: nothing is collected from the windows.</summary>
        Failed,
    }
}
