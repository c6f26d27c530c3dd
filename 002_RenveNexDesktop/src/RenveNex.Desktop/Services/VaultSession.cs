using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Services;

/// <summary>The open vault plus the things that live exactly as long as it does. Lives for the whole session so the idle timer keeps running when no window is displaying the vault.</summary>
public sealed class VaultSession
{
    private readonly DispatcherTimer _idleTimer;
    private Vault? _vault;
    private DateTime _lastActivityUtc = DateTime.UtcNow;

    public VaultSession(VaultStore store, AppSettings settings, IMachineProtector? machineProtector = null, Gestao360Session? gestao360 = null, TouchIdUnlock? touchId = null)
    {
        Store = store;
        Settings = settings;
        // A 15-second tick means an idle lock lands up to about 15 seconds after the limit is
        // reached.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _idleTimer.Tick += OnIdleTick;
        MachineProtector = machineProtector ?? MachineKeyProtector.ForThisPlatform();
        // Beside the file the vault lives next to: two vaults are two machine keys, never one cache overwritten by each other.
        Gestao360 = gestao360 ?? new Gestao360Session(MachineProtector, BesideTheVault(store, Gestao360Session.FileName));
        TouchId = touchId ?? new TouchIdUnlock(BesideTheVault(store, TouchIdUnlock.FileName), MachineProtector);
    }

    /// <summary>
    /// GetFullPath comes first so a bare relative file name still yields a directory to combine
    /// with.
    /// </summary>
    private static string BesideTheVault(VaultStore store, string name)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(store.VaultPath))!, name);

    public VaultStore Store { get; }
    public AppSettings Settings { get; }

    /// <summary>How the "Lembrar este cofre" copy is kept.</summary>
    public IMachineProtector MachineProtector { get; }

    /// <summary>The Gestão 360 machine session; one per opened vault.</summary>
    public Gestao360Session Gestao360 { get; }

    /// <summary>The "Abrir com Touch ID" gesture; its sealed master is beside the vault.</summary>
    public TouchIdUnlock TouchId { get; }

    /// <summary>
    /// Counts as locked both when no vault is attached and when the attached one was locked.
    /// </summary>
    public bool IsUnlocked => _vault is not null && !_vault.IsLocked;

    public VaultDocument Document => _vault?.Document ?? throw new InvalidOperationException("O cofre está bloqueado.");

    public event Action? Locked;

    public void Attach(Vault vault)
    {
        _vault = vault;
        // Resetting the clock stops an old timestamp from locking a freshly attached vault on the
        // first tick.
        _lastActivityUtc = DateTime.UtcNow;
        _idleTimer.Start();
    }

    public void NoteActivity() => _lastActivityUtc = DateTime.UtcNow;

    public void Save()
    {
        if (_vault is not null)
        {
            Store.Save(_vault);
        }
    }

    /// <summary>Rewraps the master key under a new password and — when the gesture is on — re-seals it under the biometric, in the same action. The vault is saved first, so a re-seal that fails cannot stop the new password being written.</summary>
    public void ChangeMasterPassword(string newPassword)
    {
        if (_vault is null)
        {
            return;
        }

        _vault.ChangeMasterPassword(newPassword);
        Save();

        // The seal holds the OLD master; until it is replaced, Touch ID keeps unlocking the vault under a password already declared forgotten.
        if (!TouchId.IsEnrolled)
        {
            return;
        }

        // These bytes are zeroed in the finally whether Rewrap succeeds or throws.
        var masterKey = _vault.ExportMasterKey();
        try
        {
            TouchId.Rewrap(masterKey);
        }
        catch (Exception protectorFailure)
        {
            // A seal that survives this point unwraps TO THE OLD master, so the button would open a vault under a password that no longer exists. Remove it: protecting less is the honest outcome of a protector being unable to store.
            TouchId.Disable();

            // The password is already changed; only the biometric seal was lost.
            throw new TouchIdRewrapException(protectorFailure);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(masterKey);
        }
    }

    /// <summary>Seals the CURRENT master key under the biometric.</summary>
    public async Task EnrolTouchIdAsync()
    {
        if (_vault is null)
        {
            throw new InvalidOperationException("O cofre está bloqueado.");
        }

        var masterKey = _vault.ExportMasterKey();
        try
        {
            await TouchId.EnrolAsync(masterKey);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(masterKey);
        }
    }

    /// <summary>False when no master key comes back, for instance when the person declines.</summary>
    public async Task<bool> UnlockWithTouchIdAsync()
    {
        var masterKey = await TouchId.UnlockAsync();
        if (masterKey is null)
        {
            return false;
        }

        try
        {
            // Only the open runs on the thread pool; Attach runs after the await, on the caller's
            // context, where the timer is started.
            Attach(await Task.Run(() => Store.OpenWithMasterKey(masterKey)));
            return true;
        }
        finally
        {
            // Zeroed even when OpenWithMasterKey throws, for instance on a key that no longer
            // matches.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(masterKey);
        }
    }

    public void Lock()
    {
        if (_vault is null)
        {
            return;
        }

        // The timer stops first so no later tick reaches Lock. Locked fires only after _vault is
        // null, so handlers see IsUnlocked as false.
        _idleTimer.Stop();
        _vault.Lock();
        _vault = null;
        Locked?.Invoke();
    }

    private void OnIdleTick(object? sender, EventArgs e)
    {
        // Zero or negative IdleLockMinutes disables idle locking; the timer keeps ticking but does
        // nothing.
        if (Settings.IdleLockMinutes <= 0 || _vault is null)
        {
            return;
        }

        // With IdleLockMinutes = 5 and last activity at 10:00:00, the first tick at or after
        // 10:05:00 locks.
        if ((DateTime.UtcNow - _lastActivityUtc).TotalMinutes >= Settings.IdleLockMinutes)
        {
            Lock();
        }
    }
}
