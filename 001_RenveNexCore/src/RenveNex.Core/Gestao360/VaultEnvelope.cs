/*
 * Encrypts and decrypts short text secrets with AES-GCM. Each secret is packed as a dotted string
 * holding a version tag, a base64url nonce and a base64url ciphertext-plus-tag, and associated
 * data binds it to a session id, record id and field name. VaultTransport supplies the key: it
 * holds a P-256 key pair, publishes its public point, and Establish derives a 32-byte key from the
 * ECDH secret with the server's point through HKDF-SHA256. Establish must run before Open, and
 * Dispose zeroes the key.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenveNex.Core.Gestao360;

public static class VaultEnvelope
{
    private const string Prefix = "v1";
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    /// <summary>
    /// The associated data is authenticated but not encrypted, so opening with a different session
    /// id, record id or field name fails the tag check.
    /// </summary>
    public static string Aad(string sessionId, int recordId, string field) => $"{sessionId}|{recordId}|{field}";

    public static string Seal(byte[] key, string sessionId, string plaintext, int recordId, string field)
    {
        // A fresh random 12-byte nonce is drawn on every call, because AES-GCM must never reuse a
        // nonce under one key.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext and the
        // 16-byte tag is kept apart.
        var ciphertext = new byte[plainBytes.Length];
        var tag = new byte[TagBytes];

        using (var aes = new AesGcm(key, TagBytes))
            aes.Encrypt(nonce, plainBytes, ciphertext, tag, Encoding.UTF8.GetBytes(Aad(sessionId, recordId, field)));

        // The tag goes after the ciphertext, which is why Open splits off the last 16 bytes; a
        // 5-byte UTF-8 plaintext gives a 21-byte payload.
        var payload = new byte[ciphertext.Length + TagBytes];
        ciphertext.CopyTo(payload, 0);
        tag.CopyTo(payload, ciphertext.Length);
        // The 12 nonce bytes always encode to exactly 16 base64url characters, with no padding to
        // strip.
        return $"{Prefix}.{ToBase64Url(nonce)}.{ToBase64Url(payload)}";
    }

    public static string? Open(byte[] key, string sessionId, string? envelope, int recordId, string field)
    {
        // A null envelope passes through as null instead of raising an error, so an absent secret
        // stays absent.
        if (envelope == null)
            return null;

        // Exactly three parts are required, so an extra dot or a different version prefix is
        // rejected.
        var parts = envelope.Split('.', StringSplitOptions.None);
        if (parts.Length != 3 || parts[0] != Prefix)
            throw new VaultEnvelopeException("Envelope malformado.");

        var nonce = FromBase64Url(parts[1]);
        var payload = FromBase64Url(parts[2]);
        // An empty ciphertext is allowed for an empty plaintext, but a payload shorter than the
        // tag can never be valid.
        if (nonce.Length != NonceBytes || payload.Length < TagBytes)
            throw new VaultEnvelopeException("Envelope malformado.");

        var ciphertext = payload[..^TagBytes];
        var tag = payload[^TagBytes..];
        var plaintext = new byte[ciphertext.Length];

        try
        {
            using var aes = new AesGcm(key, TagBytes);
            // Decrypt throws on a wrong key, altered bytes or mismatched associated data; that
            // exception is rewrapped, so callers handle a single exception type.
            aes.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(Aad(sessionId, recordId, field)));
        }
        catch (CryptographicException ex)
        {
            throw new VaultEnvelopeException("Não foi possível desencriptar o segredo.", ex);
        }

        return Encoding.UTF8.GetString(plaintext);
    }

    /// <summary>
    /// Produces standard base64 with the '=' padding removed and '+' and '/' replaced by '-' and
    /// '_'.
    /// </summary>
    public static string ToBase64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length mod 4, so 22 characters leave 2 and get "==". A
        // remainder of 1 cannot come from any byte count.
        text += (text.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            1 => throw new VaultEnvelopeException("Envelope malformado."),
            _ => ""
        };

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException ex)
        {
            throw new VaultEnvelopeException("Envelope malformado.", ex);
        }
    }
}

/// <summary>
/// A single exception type covers malformed envelopes, failed decryption and transport misuse,
/// optionally wrapping the underlying exception.
/// </summary>
public sealed class VaultEnvelopeException : Exception
{
    public VaultEnvelopeException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class VaultTransport : IDisposable
{
    private const int KeyBytes = 32;
    private const int CoordinateBytes = 32;
    private const int UncompressedPointBytes = 65;

    /// <summary>
    /// Both sides must feed HKDF the same info bytes to derive the same key.
    /// </summary>
    private static readonly byte[] HkdfInfo = Encoding.UTF8.GetBytes("authcore-vault-v1");

    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private byte[]? _key;

    public string PublicKeyBase64
    {
        get
        {
            ECParameters ecParameters = _ecdh.ExportParameters(includePrivateParameters: false);
            byte[] publicKey = new byte[UncompressedPointBytes];
            // This is the uncompressed SEC1 form, 0x04 followed by the 32-byte X and the 32-byte
            // Y, 65 bytes in total.
            publicKey[0] = 4;
            CopyRightAligned(ecParameters.Q.X!, publicKey, 1);
            CopyRightAligned(ecParameters.Q.Y!, publicKey, 1 + CoordinateBytes);
            return Convert.ToBase64String(publicKey);
        }
    }

    public string? SessionId { get; private set; }

    public bool IsEstablished => _key != null && SessionId != null;

    public void Establish(string sessionId, string serverPublicKeyBase64, string saltBase64)
    {
        byte[] serverKey = Convert.FromBase64String(serverPublicKeyBase64);
        // Only uncompressed points are accepted, so 33-byte compressed points are rejected here.
        if (serverKey.Length != UncompressedPointBytes || serverKey[0] != 4)
            throw new VaultEnvelopeException("A chave pública do servidor não é um ponto P-256 válido.");

        var serverParameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = serverKey[1..(1 + CoordinateBytes)], Y = serverKey[(1 + CoordinateBytes)..] }
        };

        using var serverEcDh = ECDiffieHellman.Create();
        serverEcDh.ImportParameters(serverParameters);
        // The raw ECDH output is never used as a key directly; it only feeds HKDF.
        byte[] sharedSecret = _ecdh.DeriveRawSecretAgreement(serverEcDh.PublicKey);
        try
        {
            _key = HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                sharedSecret,
                KeyBytes,
                Convert.FromBase64String(saltBase64),
                HkdfInfo);
        }
        finally
        {
            // The raw secret is wiped even if derivation throws, for example on a salt that is not
            // valid base64.
            CryptographicOperations.ZeroMemory(sharedSecret);
        }

        // SessionId is set last, so on a first call IsEstablished turns true only after key
        // derivation succeeds.
        SessionId = sessionId;
    }

    public string? Open(string? envelope, int recordId, string field)
    {
        if (_key == null || SessionId == null)
            throw new VaultEnvelopeException("A sessão de transporte ainda não foi estabelecida.");

        return VaultEnvelope.Open(_key, SessionId, envelope, recordId, field);
    }

    public void Dispose()
    {
        // After disposal Open fails as not established, because the key reference is cleared once
        // its bytes are zeroed.
        if (_key != null)
        {
            CryptographicOperations.ZeroMemory(_key);
            _key = null;
        }

        _ecdh.Dispose();
    }

    /// <summary>
    /// A 31-byte coordinate is written one byte further in, which leaves a leading zero; anything
    /// over 32 bytes is rejected.
    /// </summary>
    private static void CopyRightAligned(byte[] source, byte[] destination, int offset)
    {
        if (source.Length > CoordinateBytes)
            throw new VaultEnvelopeException("Coordenada P-256 com comprimento inesperado.");
        source.CopyTo(destination, offset + (CoordinateBytes - source.Length));
    }
}
