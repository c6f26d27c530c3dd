/*
 * Provides two IMachineProtector implementations for the outer layer of a vault file. One binds
 * the bytes to the current Windows user through DPAPI with a fixed entropy value, and the other
 * returns unchanged copies so the same vault code runs on other platforms.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenveNex.Core.Vault;

/// <summary>Windows DPAPI, scoped to the current account and machine.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiMachineProtector : IMachineProtector
{
    /// <summary>
    /// Unprotect only succeeds with the same entropy bytes that Protect used, so changing this
    /// value makes existing files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MCRD-VAULT-DPAPI-v1");

    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data)
    {
        try
        {
            return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException cryptographicFailure)
        {
            // Every DPAPI failure, including one caused by damaged input, is reported as
            // ForeignMachine.
            throw new VaultException(VaultFailure.ForeignMachine,
                "This vault was created for a different Windows account or machine.", cryptographicFailure);
        }
    }
}

/// <summary>Passthrough for platforms without a machine-bound primitive.</summary>
public sealed class PortableMachineProtector : IMachineProtector
{
    /// <summary>
    /// Vault.Serialize zeroes its input right after calling Protect, so returning a clone rather
    /// than the same array keeps the result intact.
    /// </summary>
    public byte[] Protect(byte[] data) => (byte[])data.Clone();

    public byte[] Unprotect(byte[] data) => (byte[])data.Clone();
}
