using RenveNex.Core.Storage;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;

namespace RenveNex.Tests.Foundations;

/// <summary>A session over a vault file in a fresh folder, optionally created (with cheap key derivation).</summary>
internal static class Vaults
{
    public const string Master = "Cofre-Forte-2026!";

    public static VaultSession Session(bool withVault)
    {
        var folder = Directory.CreateTempSubdirectory("renvenex-vault-").FullName;
        var store = new VaultStore(Path.Combine(folder, "vault.bin"), new PortableMachineProtector());
        if (withVault)
            store.Save(Vault.Create(Master, store.Protector, new Argon2Parameters(1024, 1, 1)));
        return new VaultSession(store, new AppSettings());
    }
}
