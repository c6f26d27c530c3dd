namespace RenveNex.Desktop.Services;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services.MacOS;

/// <summary>
/// Protege um blob por uma chave da máquina, guardada no sistema operativo.
///
/// A chave não sai da máquina, e quem tem o armazém do utilizador tem tudo o
/// que esta chave protege — nada disto protege contra ele.
///
/// Formato do blob protegido: <c>[0x01][blob selado pelo AeadBox]</c>.
/// </summary>
public sealed class MachineKeyProtector : IMachineProtector
{
    private const byte FormatVersion = 1;
    private static readonly byte[] Aad = Encoding.UTF8.GetBytes("RENVENEX-MACHINE-v1");

    public MachineKeyProtector(IMachineKeyStore store)
    {
        Store = store;
    }

    public IMachineKeyStore Store { get; }

    /// <summary>O que a máquina corrente usa.</summary>
    /// <remarks>
    /// No macOS é o Chaveiro; nos restantes é o ficheiro sob o estado do utilizador.
    /// </remarks>
    public static MachineKeyProtector ForThisPlatform()
    {
        return new MachineKeyProtector(OperatingSystem.IsMacOS()
            ? KeychainMachineKeyStore.ForCurrentProfile()
            : new FileMachineKeyStore(FileMachineKeyStore.DefaultPath));
    }

    public byte[] Protect(byte[] data)
    {
        var key = UseStore(Store.ReadOrCreate);
        try
        {
            var blob = AeadBox.Seal(key, data, Aad);
            var protectedBlob = new byte[blob.Length + 1];
            protectedBlob[0] = FormatVersion;
            blob.CopyTo(protectedBlob, 1);
            return protectedBlob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public byte[] Unprotect(byte[] data)
    {
        if (data.Length < 1 || data[0] != FormatVersion)
        {
            throw new VaultException(VaultFailure.Corrupted, "O ficheiro protegido por esta máquina tem um formato desconhecido.");
        }
        var key = UseStore(Store.Read)
            ?? throw new VaultException(VaultFailure.ForeignMachine, "A chave desta máquina não existe: o ficheiro foi protegido noutra máquina ou noutra conta.");
        try
        {
            return AeadBox.Open(key, data.AsSpan(1), Aad);
        }
        catch (VaultException ex)
        {
            throw new VaultException(VaultFailure.ForeignMachine, "O ficheiro foi protegido com outra chave, noutra máquina ou noutra conta.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>A falha do sistema operativo (o Chaveiro, sobretudo — pode estar trancado ou
    /// negar o acesso) é uma falha do cofre: é ela que a aplicação sabe apresentar.</summary>
    private static T UseStore<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (ex is KeychainException or IOException or UnauthorizedAccessException)
        {
            throw new VaultException(VaultFailure.ForeignMachine, $"A chave desta máquina não está acessível: {ex.Message}", ex);
        }
    }
}
