/*
 * Keeps the vault as one encrypted blob on disk, with the previous version kept alongside as a
 * ".bak" copy. Both open methods read the main file first. If that fails for any reason other than
 * a wrong password, and a backup exists, they retry from the backup. Save writes the new bytes to
 * a ".tmp" file and only then swaps it over the main path.
 */
using RenveNex.Core.Vault;

namespace RenveNex.Core.Storage;

/// <summary>Leitura e escrita do cofre em disco (atómica, com cópia de segurança).</summary>
public sealed class VaultStore
{
    private readonly IMachineProtector _protector;

    public VaultStore(string vaultPath, IMachineProtector protector)
    {
        VaultPath = vaultPath;
        BackupPath = vaultPath + ".bak";
        _protector = protector;
    }

    public string VaultPath { get; }
    public string BackupPath { get; }
    public bool Exists => File.Exists(VaultPath);

    public IMachineProtector Protector => _protector;

    /// <summary>
    /// Without a protector, uses the DPAPI one and the AppPaths vault location.
    /// </summary>
    public static VaultStore Default(IMachineProtector? protector = null)
        => new(AppPaths.VaultFile, protector ?? new DpapiMachineProtector());

    public Vault.Vault Open(string masterPassword)
    {
        byte[] blob = File.ReadAllBytes(VaultPath);
        try
        {
            // A wrong password is rethrown as is, since the backup would reject it too. If the
            // backup also fails, that exception escapes.
            return Vault.Vault.Open(blob, masterPassword, _protector);
        }
        catch (VaultException exception) when (exception.Failure != VaultFailure.WrongPassword && File.Exists(BackupPath))
        {
            // O cofre principal pode estar corrompido: tenta da cópia de segurança.
            return Vault.Vault.Open(File.ReadAllBytes(BackupPath), masterPassword, _protector);
        }
    }

    public Vault.Vault OpenWithMasterKey(byte[] masterKey)
    {
        byte[] blob = File.ReadAllBytes(VaultPath);
        try
        {
            return Vault.Vault.OpenWithMasterKey(blob, masterKey, _protector);
        }
        catch (VaultException exception) when (exception.Failure != VaultFailure.WrongPassword && File.Exists(BackupPath))
        {
            // Same fallback as Open, keyed by the master key instead of the password.
            return Vault.Vault.OpenWithMasterKey(File.ReadAllBytes(BackupPath), masterKey, _protector);
        }
    }

    public void Save(Vault.Vault vault)
    {
        // Serializing before touching any file means a failure here leaves the disk unchanged.
        byte[] blob = vault.Serialize();

        string? dir = Path.GetDirectoryName(VaultPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Guarda o cofre anterior como cópia de segurança antes de o substituir.
        if (File.Exists(VaultPath))
            File.Copy(VaultPath, BackupPath, overwrite: true);

        string temp = VaultPath + ".tmp";
        File.WriteAllBytes(temp, blob);

        // On the first save there is no vault to replace, so the temp file is moved into place
        // instead.
        if (File.Exists(VaultPath))
            File.Replace(temp, VaultPath, destinationBackupFileName: null);
        else
            File.Move(temp, VaultPath);
    }
}
