/*
 * Stretches a master password into a 32-byte key with Argon2id, using a random per-vault salt and
 * the cost settings from an Argon2Parameters value. The same password, salt and parameters always
 * yield the same key.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace RenveNex.Core.Vault;

/// <summary>Argon2id password → 256-bit key stretching.</summary>
public static class KeyDerivation
{
    public const int KeyBytes = 32;
    public const int SaltBytes = 16;

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltBytes);

    public static byte[] DeriveKey(string masterPassword, byte[] salt, Argon2Parameters parameters)
    {
        // A null or empty password is rejected before any hashing runs and is reported as a
        // wrong-password failure.
        if (string.IsNullOrEmpty(masterPassword))
        {
            throw new VaultException(VaultFailure.WrongPassword, "The master password is empty.");
        }
        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(masterPassword))
        {
            Salt = salt,
            DegreeOfParallelism = parameters.Parallelism,
            MemorySize = parameters.MemoryKib,
            Iterations = parameters.Iterations,
        };
        return argon2.GetBytes(KeyBytes);
    }
}
