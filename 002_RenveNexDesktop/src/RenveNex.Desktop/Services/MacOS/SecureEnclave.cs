using System.Runtime.Versioning;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>
/// A chave privada vive no Secure Enclave e não sai de lá: <see cref="CreateKey"/> devolve o token opaco do
/// sistema (que se guarda) e o pedaço público; <see cref="Encrypt"/> cifra com a pública sem tocar no hardware;
/// e <see cref="Decrypt"/> pede ao Secure Enclave que use a privada — o texto decifrado sai de lá, nunca a chave.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class SecureEnclave
{
    public static bool IsSupported => Security.AttrTokenOID != nint.Zero;

    /// <summary>Cria a chave e devolve <c>(token, chave pública)</c>. O token guarda-se; fica ligado a este
    /// Mac. <paramref name="flags"/> é o que decide quando o Secure Enclave volta a pedir a impressão digital.</summary>
    public static (byte[] Token, byte[] Public) CreateKey(Security.AccessControlFlags flags)
    {
        RequireSupport();

        using var access = new CFObject(Security.SecAccessControlCreateWithFlags(
            nint.Zero, Security.AttrAccessibleWhenUnlockedThisDeviceOnly, flags, out nint accessError));
        if (access.IsNull)
        {
            throw Failure(accessError, "Não foi possível preparar o controlo de acesso da chave");
        }

        using var privateAttributes = CoreFoundation.MutableDictionary();
        CoreFoundation.Set(privateAttributes, Security.AttrIsPermanent, CoreFoundation.False);
        CoreFoundation.Set(privateAttributes, Security.AttrAccessControl, access.Handle);

        using var bits = CoreFoundation.Number(256);
        using var parameters = CoreFoundation.MutableDictionary();
        CoreFoundation.Set(parameters, Security.AttrKeyType, Security.AttrKeyTypeEC);
        CoreFoundation.Set(parameters, Security.AttrKeySizeInBits, bits.Handle);
        CoreFoundation.Set(parameters, Security.AttrTokenID, Security.AttrTokenIDSecureEnclave);
        CoreFoundation.Set(parameters, Security.PrivateKeyAttrs, privateAttributes.Handle);

        using var key = new CFObject(Security.SecKeyCreateRandomKey(parameters.Handle, out nint error));
        if (key.IsNull)
        {
            throw Failure(error, "O Secure Enclave não criou a chave");
        }

        /* O identificador da chave é o tokenOID dos atributos. */
        using var attributes = new CFObject(Security.SecKeyCopyAttributes(key.Handle));
        byte[] token = CoreFoundation.Bytes(CoreFoundation.Get(attributes.Handle, Security.AttrTokenOID));
        if (token.Length == 0)
        {
            throw new KeychainException(0, "O Secure Enclave não devolveu o identificador da chave.");
        }

        using var pub = new CFObject(Security.SecKeyCopyPublicKey(key.Handle));
        using CFObject external = new(Security.SecKeyCopyExternalRepresentation(pub.Handle, out nint publicError));
        if (external.IsNull)
        {
            throw Failure(publicError, "Não foi possível ler a chave pública");
        }

        return (token, CoreFoundation.Bytes(external.Handle));
    }

    /// <summary>Cifra com a chave pública: não toca no Secure Enclave, logo não pede nada.</summary>
    public static byte[] Encrypt(byte[] publicKey, byte[] plaintext)
    {
        using var data = CoreFoundation.Data(publicKey);
        using var attributes = CoreFoundation.MutableDictionary();
        CoreFoundation.Set(attributes, Security.AttrKeyType, Security.AttrKeyTypeEC);
        CoreFoundation.Set(attributes, Security.AttrKeyClass, Security.AttrKeyClassPublic);

        using var key = new CFObject(Security.SecKeyCreateWithData(data.Handle, attributes.Handle, out nint error));
        if (key.IsNull)
        {
            throw Failure(error, "A chave pública guardada não é válida");
        }

        using CFObject input = CoreFoundation.Data(plaintext);
        using CFObject output = new(Security.SecKeyCreateEncryptedData(
            key.Handle, Security.EciesVariableIvAesGcm, input.Handle, out nint encryptionError));
        if (output.IsNull)
        {
            throw Failure(encryptionError, "Não foi possível cifrar com a chave do Secure Enclave");
        }
        return CoreFoundation.Bytes(output.Handle);
    }

    /// <summary>Decifra: o Secure Enclave usa a privada. <paramref name="authenticationContext"/>
    /// é o <c>LAContext</c> já autorizado, quando existe; o resultado é apagado da memória nativa depois de
    /// copiado.</summary>
    public static byte[] Decrypt(byte[] token, byte[] ciphertext, nint authenticationContext)
    {
        RequireSupport();

        using var tokenData = CoreFoundation.Data(token);
        using var query = CoreFoundation.MutableDictionary();
        CoreFoundation.Set(query, Security.AttrKeyType, Security.AttrKeyTypeEC);
        CoreFoundation.Set(query, Security.AttrKeyClass, Security.AttrKeyClassPrivate);
        CoreFoundation.Set(query, Security.AttrTokenID, Security.AttrTokenIDSecureEnclave);
        CoreFoundation.Set(query, Security.AttrTokenOID, tokenData.Handle);
        if (authenticationContext != nint.Zero)
        {
            CoreFoundation.Set(query, Security.UseAuthenticationContext, authenticationContext);
        }

        using var key = new CFObject(Security.SecKeyCreateWithData(tokenData.Handle, query.Handle, out nint error));
        if (key.IsNull)
        {
            throw Failure(error, "O Secure Enclave não reconheceu a chave");
        }

        using CFObject input = CoreFoundation.Data(ciphertext);
        using CFObject output = new(Security.SecKeyCreateDecryptedData(
            key.Handle, Security.EciesVariableIvAesGcm, input.Handle, out nint decryptionError));
        if (output.IsNull)
        {
            throw Failure(decryptionError, "O Secure Enclave não abriu a chave");
        }
        return CoreFoundation.BytesAndWipe(output.Handle);
    }

    private static void RequireSupport()
    {
        if (!IsSupported)
        {
            throw new KeychainException(0, "Esta versão do macOS não permite guardar chaves do Secure Enclave "
                + "fora do Porta-chaves.");
        }
    }

    private static KeychainException Failure(nint error, string what)
    {
        (string domain, long code, string message) = CoreFoundation.TakeError(error);
        return new KeychainException(code, $"{what}: {message} ({domain} {code})", domain);
    }
}
