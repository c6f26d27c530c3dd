/*
 * Holds an unlocked vault in three layers: a random content key seals the serialized document, and
 * the password-derived master key seals the content key with the header JSON as associated data.
 * The whole inner container is then passed through an IMachineProtector. Create, Open and
 * OpenWithMasterKey build instances, Serialize writes the layers outward, OpenCore peels them off
 * in reverse, and ChangeMasterPassword replaces only the master key and the header. After Lock,
 * Serialize, ExportMasterKey and ChangeMasterPassword throw.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenveNex.Core.Model;

namespace RenveNex.Core.Vault;

/// <summary>
/// The unlocked state of one vault file. Disposing it zeroes the keys and
/// drops the document; nothing derived survives past the lock screen.
/// </summary>
public sealed class Vault : IDisposable
{
    /// <summary>
    /// This is the associated data for the content box, and Open must pass the same bytes, so
    /// changing it makes existing files fail as corrupt.
    /// </summary>
    private static readonly byte[] ContentAad = "MCRD-VAULT-CONTENT-v1"u8.ToArray();
    /// <summary>
    /// This prefix is written before the document JSON and followed by a zero byte, and
    /// ReadPlaintext checks it after decryption.
    /// </summary>
    private static readonly byte[] Verifier = "MCRD-VERIFIER"u8.ToArray();

    private readonly IMachineProtector _protector;
    /// <summary>
    /// Lock zeroes this key in place, and ChangeMasterPassword replaces it.
    /// </summary>
    private byte[]? _masterKey;
    private byte[] _contentKey;
    private VaultHeader _header;
    private bool _locked;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and BuildPlaintext
    /// and ReadPlaintext share this instance so their formats match.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private Vault(IMachineProtector protector, byte[] masterKey, byte[] contentKey, VaultHeader header, VaultDocument document)
    {
        _protector = protector;
        _masterKey = masterKey;
        _contentKey = contentKey;
        _header = header;
        Document = document;
    }

    public VaultDocument Document { get; private set; }

    public bool IsLocked => _locked;

    /// <summary>Creates a fresh, empty vault and stretches <paramref name="masterPassword"/>.</summary>
    public static Vault Create(string masterPassword, IMachineProtector protector, Argon2Parameters? parameters = null)
    {
        var effective = parameters ?? Argon2Parameters.Default;
        var salt = KeyDerivation.NewSalt();
        var masterKey = KeyDerivation.DeriveKey(masterPassword, salt, effective);
        // The content key does not depend on the password, which lets ChangeMasterPassword re-wrap
        // it without re-encrypting the document.
        var contentKey = RandomNumberGenerator.GetBytes(KeyDerivation.KeyBytes);
        var header = VaultHeader.Create(salt, effective);
        return new Vault(protector, masterKey, contentKey, header,
            new VaultDocument { SchemaVersion = VaultMigrations.CurrentSchema });
    }

    /// <summary>Returns the encrypted file bytes.</summary>
    public byte[] Serialize()
    {
        EnsureUnlocked();

        var headerJson = VaultInner.SerializeHeader(_header);
        // The header JSON is the associated data here, so editing the salt or the Argon2 settings
        // in the file makes unwrapping fail.
        var wrapped = AeadBox.Seal(_masterKey!, _contentKey, headerJson);

        var plaintext = BuildPlaintext(Document);
        var sealedContent = AeadBox.Seal(_contentKey, plaintext, ContentAad);
        CryptographicOperations.ZeroMemory(plaintext);

        var innerBytes = new VaultInner(headerJson, wrapped, sealedContent).ToBytes();
        // The machine layer is applied last, so it is also the first layer that OpenCore removes.
        var outer = _protector.Protect(innerBytes);
        CryptographicOperations.ZeroMemory(innerBytes);
        return outer;
    }

    /// <summary>
    /// Returns a copy of the master key, which opens the vault through
    /// <see cref="OpenWithMasterKey"/> without the password.
    /// </summary>
    public byte[] ExportMasterKey()
    {
        EnsureUnlocked();
        return (byte[])_masterKey!.Clone();
    }

    public static Vault OpenWithMasterKey(byte[] fileBytes, byte[] masterKey, IMachineProtector protector)
    {
        // The caller's key is cloned because the vault zeroes its own copy on Lock or after a
        // failed open.
        return OpenCore(fileBytes, protector, _ => (byte[])masterKey.Clone());
    }

    /// <summary>Reads and authenticates the vault.</summary>
    /// <exception cref="VaultException">Wrong password, foreign machine, or corruption.</exception>
    public static Vault Open(byte[] fileBytes, string masterPassword, IMachineProtector protector)
    {
        // The salt and parameters come from the file's own header, so each file carries what is
        // needed to re-derive its key.
        return OpenCore(fileBytes, protector,
            header => KeyDerivation.DeriveKey(masterPassword, header.Salt, header.ToParameters()));
    }

    private static Vault OpenCore(byte[] fileBytes, IMachineProtector protector, Func<VaultHeader, byte[]> deriveMasterKey)
    {
        // A DPAPI protector throws ForeignMachine here, before any parsing happens.
        var innerBytes = protector.Unprotect(fileBytes);
        VaultInner inner;
        VaultHeader header;
        try
        {
            inner = VaultInner.Parse(innerBytes);
            header = inner.ReadHeader();
        }
        finally
        {
            // The code below reads only from inner and header.
            CryptographicOperations.ZeroMemory(innerBytes);
        }

        var masterKey = deriveMasterKey(header);

        byte[] contentKey;
        try
        {
            // A wrong password yields a wrong master key, which shows up as failed authentication
            // of the wrapped content key and is reported as WrongPassword.
            contentKey = AeadBox.Open(masterKey, inner.WrappedContentKey, inner.HeaderJson);
        }
        catch (VaultException)
        {
            CryptographicOperations.ZeroMemory(masterKey);
            throw new VaultException(VaultFailure.WrongPassword, "The master password is incorrect.");
        }

        byte[] plaintext;
        try
        {
            // Once the content key has unwrapped, the password is known to be right, so a failure
            // here is reported as Corrupted content.
            plaintext = AeadBox.Open(contentKey, inner.SealedContent, ContentAad);
        }
        catch (VaultException corruption)
        {
            CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(contentKey);
            throw new VaultException(VaultFailure.Corrupted, "The vault content is corrupt.", corruption);
        }

        try
        {
            var document = ReadPlaintext(plaintext);
            // Both keys now belong to the new instance, which zeroes them on Lock.
            return new Vault(protector, masterKey, contentKey, header, document);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Re-wraps under a new password; the content key is unchanged.</summary>
    public void ChangeMasterPassword(string newPassword, Argon2Parameters? parameters = null)
    {
        EnsureUnlocked();
        // Without explicit parameters the current cost settings carry over, and the salt is always
        // renewed.
        var effective = parameters ?? _header.ToParameters();
        var newSalt = KeyDerivation.NewSalt();
        var newKey = KeyDerivation.DeriveKey(newPassword, newSalt, effective);

        // The file on disk keeps the old wrapping until Serialize is called again.
        CryptographicOperations.ZeroMemory(_masterKey!);
        _masterKey = newKey;
        _header = VaultHeader.Create(newSalt, effective);
    }

    public void Lock()
    {
        if (_locked)
        {
            return;
        }
        CryptographicOperations.ZeroMemory(_masterKey!);
        CryptographicOperations.ZeroMemory(_contentKey);
        // After this, Document returns a fresh empty instance instead of the unlocked content.
        Document = new VaultDocument();
        _locked = true;
    }

    private static byte[] BuildPlaintext(VaultDocument document)
    {
        using var stream = new MemoryStream();
        stream.Write(Verifier);
        // The zero byte separates the verifier from the JSON, and serialized UTF-8 JSON contains
        // no zero byte, so the first zero found on read is this separator.
        stream.WriteByte(0);
        JsonSerializer.Serialize(stream, document, Json);
        return stream.ToArray();
    }

    private static VaultDocument ReadPlaintext(byte[] plaintext)
    {
        // Example: the 13-byte verifier gives split = 13, so the JSON starts at offset 14.
        var split = Array.IndexOf(plaintext, (byte)0);
        if (split < 0 || !plaintext.AsSpan(0, split).SequenceEqual(Verifier))
        {
            throw new VaultException(VaultFailure.Corrupted, "Vault verifier mismatch.");
        }
        try
        {
            // A JSON null literal yields an empty document, and the result then passes through
            // VaultMigrations.Apply.
            return VaultMigrations.Apply(JsonSerializer.Deserialize<VaultDocument>(plaintext.AsSpan(split + 1), Json)
                ?? new VaultDocument());
        }
        catch (JsonException failure)
        {
            throw new VaultException(VaultFailure.Corrupted, "Vault content is not valid.", failure);
        }
    }

    private void EnsureUnlocked()
    {
        if (_locked)
        {
            throw new InvalidOperationException("The vault is locked.");
        }
    }

    /// <summary>
    /// Lock returns early when the vault is already locked, so repeated Dispose calls do nothing
    /// further.
    /// </summary>
    public void Dispose() => Lock();
}
