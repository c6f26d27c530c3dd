/*
 * Checks that data protected with one file-backed machine key is opened only by that same key,
 * using key files in a temporary folder.
 */
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;

namespace RenveNex.Tests.Foundations;

public class MachineKeyProtectorTests
{
    [Fact]
    public void Only_this_machine_key_opens_what_it_protected()
    {
        var folder = Directory.CreateTempSubdirectory("renvenex-keys-").FullName;
        MachineKeyProtector Protector(string name) => new(new FileMachineKeyStore(Path.Combine(folder, name)));
        var here = Protector("here.key");
        var blob = here.Protect([1, 2, 3]);

        Assert.Equal([1, 2, 3], here.Unprotect(blob));
        var other = Protector("other.key");
        // ReadOrCreate is called on the second store before the attempt, so one key file is
        // present, while none.key is tried without that call; both cases report ForeignMachine.
        other.Store.ReadOrCreate();
        Assert.Equal(VaultFailure.ForeignMachine, Assert.Throws<VaultException>(() => other.Unprotect(blob)).Failure);
        Assert.Equal(VaultFailure.ForeignMachine, Assert.Throws<VaultException>(() => Protector("none.key").Unprotect(blob)).Failure);
        // Two bytes are not a valid protected blob, and this is reported as Corrupted rather than
        // ForeignMachine.
        Assert.Equal(VaultFailure.Corrupted, Assert.Throws<VaultException>(() => here.Unprotect([9, 1])).Failure);
    }
}
