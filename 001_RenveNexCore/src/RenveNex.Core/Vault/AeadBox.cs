/*
 * Encrypts and authenticates byte blocks with AES-GCM under a key the caller supplies. Each block
 * packs a random nonce, the ciphertext and the tag into one array, so Open can split them apart
 * again by fixed offsets. The associated data is authenticated but not stored, so Open must
 * receive the same bytes that Seal was given or it fails.
 */
using System.Security.Cryptography;

namespace RenveNex.Core.Vault;

/// <summary>AES-256-GCM sealed blocks of the form <c>nonce(12) || ciphertext || tag(16)</c>.</summary>
public static class AeadBox
{
    public const int NonceBytes = 12;
    public const int TagBytes = 16;

    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // Each call draws a new random nonce, and the nonce travels at the front of the box, so
        // Open needs no other state.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        // Example: 5 bytes of plaintext give a box of 12 + 5 + 16 = 33 bytes.
        var box = new byte[NonceBytes + plaintext.Length + TagBytes];
        nonce.CopyTo(box.AsSpan());
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Encrypt(nonce, plaintext, box.AsSpan(NonceBytes, plaintext.Length),
            box.AsSpan(NonceBytes + plaintext.Length, TagBytes), associatedData);
        return box;
    }

    /// <exception cref="VaultException">The box is malformed or authentication fails.</exception>
    public static byte[] Open(byte[] key, ReadOnlySpan<byte> box, ReadOnlySpan<byte> associatedData)
    {
        // A box shorter than 28 bytes cannot hold both a nonce and a tag, while an empty plaintext
        // still seals to exactly 28 bytes.
        if (box.Length < NonceBytes + TagBytes)
        {
            throw new VaultException(VaultFailure.Corrupted, "Encrypted block is too short.");
        }
        var nonce = box[..NonceBytes];
        var cipherLength = box.Length - NonceBytes - TagBytes;
        var plaintext = new byte[cipherLength];

        using var gcm = new AesGcm(key, TagBytes);
        try
        {
            gcm.Decrypt(nonce, box.Slice(NonceBytes, cipherLength), box.Slice(NonceBytes + cipherLength, TagBytes),
                plaintext, associatedData);
        }
        catch (CryptographicException authenticationFailure)
        {
            // Never hand back a partially authenticated buffer.
            CryptographicOperations.ZeroMemory(plaintext);
            // A wrong key, altered bytes or different associated data all surface here as
            // WrongPassword, and callers such as Vault.OpenCore remap the failure where they know
            // another cause.
            throw new VaultException(VaultFailure.WrongPassword, "The block could not be authenticated.", authenticationFailure);
        }
        return plaintext;
    }
}
