/*
 * Vault errors carry a VaultFailure code so callers can branch on the cause, not the message text.
 */
namespace RenveNex.Core.Vault;

public sealed class VaultException : Exception
{
    public VaultException(VaultFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public VaultFailure Failure { get; }
}
