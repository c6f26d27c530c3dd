/*
 * Exercises VaultStore on a vault file in a fresh temporary folder per test, deleted on Dispose.
 * SaveNew creates a vault with one connection under a master password and saves it. The tests then
 * reopen it, damage the bytes on disk, save twice to leave a backup, or change the password.
 * Failure returns the VaultFailure of the thrown VaultException, so wrong passwords and damage can
 * be told apart.
 */
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.Tests.Core;

public sealed class VaultStoreTests : IDisposable
{
    /// <summary>
    /// A 64 KiB, single-pass, single-lane cost keeps key derivation cheap. PrilaFenExportTests
    /// reuses it.
    /// </summary>
    internal static readonly Argon2Parameters Fast = new(MemoryKib: 64, Iterations: 1, Parallelism: 1);

    private readonly string _folder = Directory.CreateTempSubdirectory("renvenex-vault-").FullName;
    private readonly VaultStore _store;

    /// <summary>
    /// Vault.Create in SaveNew takes its protector from the store, so the saved and reopened vault
    /// share this PortableMachineProtector.
    /// </summary>
    public VaultStoreTests() => _store = new VaultStore(Path.Combine(_folder, "vault.bin"), new PortableMachineProtector());

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private void SaveNew(string password, string connectionName)
    {
        using var vault = Vault.Create(password, _store.Protector, Fast);
        var connection = new Connection { Name = connectionName, Host = "10.0.0.5", Password = ProtectedSecret.FromChars("s3gredo")! };
        connection.Ssh.FileBrowser = true;
        vault.Document.Connections.Add(connection);
        _store.Save(vault);
    }

    private static VaultFailure Failure(Action open) => Assert.Throws<VaultException>(open).Failure;

    [Fact]
    public void A_new_vault_reopens_with_its_connections_and_keeps_the_file_browser_on()
    {
        SaveNew("mestre-1", "router");

        using var vault = _store.Open("mestre-1");

        var connection = Assert.Single(vault.Document.Connections);
        Assert.Equal(("router", "10.0.0.5", true), (connection.Name, connection.Host, connection.Ssh.FileBrowser));
        Assert.Equal("s3gredo"u8.ToArray(), connection.Password!.RevealUtf8());
        Assert.Equal(VaultMigrations.CurrentSchema, vault.Document.SchemaVersion);
    }

    [Fact]
    public void Wrong_password_and_damage_are_told_apart()
    {
        SaveNew("mestre-1", "router");
        Assert.Equal(VaultFailure.WrongPassword, Failure(() => _store.Open("outra")));

        var bytes = File.ReadAllBytes(_store.VaultPath);
        // Flipping every bit of the last byte keeps the size but breaks the content. The right
        // password must then give Corrupted, not WrongPassword.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(_store.VaultPath, bytes);
        Assert.Equal(VaultFailure.Corrupted, Failure(() => _store.Open("mestre-1")));
        // A file cut to its first 10 bytes is also Corrupted.
        File.WriteAllBytes(_store.VaultPath, bytes[..10]);
        Assert.Equal(VaultFailure.Corrupted, Failure(() => _store.Open("mestre-1")));
    }

    [Fact]
    public void The_backup_opens_only_when_the_vault_is_damaged()
    {
        SaveNew("mestre-1", "anterior");
        // The second save leaves the first one as the backup.
        SaveNew("mestre-1", "atual");
        // A wrong password on an intact vault stays WrongPassword and does not fall back to the
        // backup.
        Assert.Equal(VaultFailure.WrongPassword, Failure(() => _store.Open("outra")));

        // Overwriting the vault with junk makes Open fall back to the backup, which still holds
        // "anterior".
        File.WriteAllBytes(_store.VaultPath, "lixo"u8.ToArray());

        using var vault = _store.Open("mestre-1");
        Assert.Equal("anterior", Assert.Single(vault.Document.Connections).Name);
    }

    [Fact]
    public void After_a_password_change_the_old_password_is_refused()
    {
        SaveNew("mestre-1", "router");
        using (var vault = _store.Open("mestre-1"))
        {
            vault.ChangeMasterPassword("mestre-2");
            // The new password only reaches disk with this save. The checks below read the file
            // again.
            _store.Save(vault);
        }

        Assert.Equal(VaultFailure.WrongPassword, Failure(() => _store.Open("mestre-1")));
        using var reopened = _store.Open("mestre-2");
        Assert.Equal("router", Assert.Single(reopened.Document.Connections).Name);
    }

    [Fact]
    public void Migration_turns_the_file_browser_off_in_vaults_before_schema_2()
    {
        // SchemaVersion is left at its default here. Apply must treat this document as older than
        // schema 2 and switch the file browser off.
        var old = new VaultDocument { Connections = [new Connection { Ssh = { FileBrowser = true } }] };

        Assert.False(VaultMigrations.Apply(old).Connections[0].Ssh.FileBrowser);
    }
}
