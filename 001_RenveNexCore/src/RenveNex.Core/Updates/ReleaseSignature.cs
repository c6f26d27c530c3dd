using System.Security.Cryptography;
using System.Text;

namespace RenveNex.Core.Updates;

/// <summary>
/// A prova de que um pacote veio deste autor e chegou inteiro, de P-256 / SHA-256. É este nativo
/// de plataforma e não uma biblioteca externa porque Windows CNG, macOS Security e OpenSSL leem o
/// mesmo par, e um pacote assinado num <i>runner</i> de Linux é conferido no Mac do instalador.
///
/// <para>
/// A assinatura viaja como IEEE P1363, os 64 bytes que o .NET <c>SignData</c> devolve direto, sem o
/// DER que o Node e o OpenSSL produzem por padrão e que o .NET só lê com a flag <c>DSASignatureFormat</c>.
/// </para>
/// </summary>
public static class ReleaseSignature
{
    private const DSASignatureFormat Format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;
    private static readonly HashAlgorithmName Hash = HashAlgorithmName.SHA256;

    /// <summary>
    /// A assinatura de <paramref name="text"/> com <paramref name="privateKey"/>, em Base64.
    /// </summary>
    public static string Sign(string text, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(privateKey);

        // This signs the UTF-8 bytes, the same encoding IsValid verifies. For a P-256 key the
        // result is 64 bytes, which is 88 Base64 characters.
        return Convert.ToBase64String(privateKey.SignData(Encoding.UTF8.GetBytes(text), Hash, Format));
    }

    /// <summary>
    /// Uma chave nova na curva do canal. A privada vai do lado de quem assina, a pública entra no
    /// executável.
    /// </summary>
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>A chave pública SPKI da <paramref name="key"/>, no formato que entra no executável.</summary>
    public static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Se <paramref name="signature"/> prova que <paramref name="text"/> saiu de alguma chave que o
    /// executável carrega. A lista traz a do canal da emissão, e mais de uma em troca da emissão.
    /// Uma assinatura que não se lê e uma chave que não se lê significam o mesmo: este texto não é
    /// de quem as chaves dizem.
    /// </summary>
    public static bool IsValid(string text, string? signature, IEnumerable<string> publicKeys)
    {
        ArgumentNullException.ThrowIfNull(publicKeys);
        // Missing input gives a plain false, never an exception. An empty text fails even when a
        // signature is present.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(signature)) return false;

        byte[] bytes;
        try { bytes = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }

        // 64 bytes é o tamanho de uma assinatura P1363 sobre P-256, e nenhum dos outros aceitaria.
        if (bytes.Length != 64) return false;

        var data = Encoding.UTF8.GetBytes(text);
        foreach (var key in publicKeys)
        {
            // Each key gets a fresh instance, disposed on every pass, so no state from one key
            // carries into the next attempt.
            using var ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);

                // Só a curva P-256 é aceita, não qualquer uma que o SO leia.
                var parameters = ecdsa.ExportParameters(false);
                if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value) continue;
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            {
                // An unreadable key is skipped rather than being fatal, so one bad entry in the
                // list doesn't block the others.
                continue;
            }

            // The first key that verifies wins. During a key rotation both the old and new keys
            // are listed, so text signed with either one passes.
            if (ecdsa.VerifyData(data, bytes, Hash, Format)) return true;
        }

        // This is also reached when the key list is empty.
        return false;
    }
}
