/*
 * Binds the Security framework by its absolute path. The static fields resolve its exported
 * constants by name once, when the type is initialized. The DllImport methods reach the SecItem
 * keychain calls and the SecKey key calls, and Describe turns an OSStatus into readable text.
 * Callers build query dictionaries from these constants and compare the returned statuses with the
 * codes declared here.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>O Porta-chaves, pela API <c>SecItem</c>, e as chaves do Secure Enclave, pela API <c>SecKey</c>.</summary>
[SupportedOSPlatform("macos")]
internal static class Security
{
    private const string LibraryPath = "/System/Library/Frameworks/Security.framework/Security";
    /// <summary>
    /// This field must stay above the constants: static initializers run in textual order, and
    /// every Constant call reads from this handle.
    /// </summary>
    private static readonly nint Library = NativeLibrary.Load(LibraryPath);

    public const int Success = 0;
    /// <summary>
    /// These are OSStatus values returned by the SecItem calls; they belong to
    /// KeychainException.OSStatusDomain.
    /// </summary>
    public const int ItemNotFound = -25300;
    public const int DuplicateItem = -25299;
    public const int UserCanceled = -128;
    public const int MissingEntitlement = -34018;

    /// <summary>
    /// Each field holds the value stored in the exported symbol, that is, the constant object
    /// itself, which the dictionaries use as a key or a value.
    /// </summary>
    public static readonly nint Class = Constant("kSecClass");
    public static readonly nint ClassGenericPassword = Constant("kSecClassGenericPassword");
    public static readonly nint AttrService = Constant("kSecAttrService");
    public static readonly nint AttrAccount = Constant("kSecAttrAccount");
    public static readonly nint AttrLabel = Constant("kSecAttrLabel");
    public static readonly nint ValueData = Constant("kSecValueData");
    public static readonly nint ReturnData = Constant("kSecReturnData");
    public static readonly nint MatchLimit = Constant("kSecMatchLimit");
    public static readonly nint MatchLimitOne = Constant("kSecMatchLimitOne");

    public static readonly nint AttrKeyType = Constant("kSecAttrKeyType");
    public static readonly nint AttrKeyTypeEC = Constant("kSecAttrKeyTypeECSECPrimeRandom");
    public static readonly nint AttrKeySizeInBits = Constant("kSecAttrKeySizeInBits");
    public static readonly nint AttrKeyClass = Constant("kSecAttrKeyClass");
    public static readonly nint AttrKeyClassPrivate = Constant("kSecAttrKeyClassPrivate");
    public static readonly nint AttrKeyClassPublic = Constant("kSecAttrKeyClassPublic");
    public static readonly nint AttrTokenID = Constant("kSecAttrTokenID");
    public static readonly nint AttrTokenIDSecureEnclave = Constant("kSecAttrTokenIDSecureEnclave");
    public static readonly nint AttrIsPermanent = Constant("kSecAttrIsPermanent");
    public static readonly nint AttrAccessControl = Constant("kSecAttrAccessControl");
    public static readonly nint AttrAccessibleWhenUnlockedThisDeviceOnly =
        Constant("kSecAttrAccessibleWhenUnlockedThisDeviceOnly");
    public static readonly nint PrivateKeyAttrs = Constant("kSecPrivateKeyAttrs");
    public static readonly nint UseAuthenticationContext = Constant("kSecUseAuthenticationContext");
    /// <summary>
    /// SecureEnclave passes this same algorithm to both SecKeyCreateEncryptedData and
    /// SecKeyCreateDecryptedData, and the two must match for a ciphertext to open.
    /// </summary>
    public static readonly nint EciesVariableIvAesGcm =
        Constant("kSecKeyAlgorithmECIESEncryptionCofactorVariableIVX963SHA256AESGCM");

    /// <summary><c>kSecAttrTokenOID</c> só existe nas versões do macOS que o exportam; onde falta fica a zero.</summary>
    public static readonly nint AttrTokenOID = NativeLibrary.TryGetExport(Library, "kSecAttrTokenOID", out nint symbol)
        ? Marshal.ReadIntPtr(symbol) : nint.Zero;   /* o símbolo é uma variável: lê-se o seu valor, não o seu endereço */

    /// <summary>
    /// result is a plain pointer, so callers pass zero and nothing is returned from the add.
    /// </summary>
    [DllImport(LibraryPath)]
    public static extern int SecItemAdd(nint attributes, nint result);

    /// <summary>
    /// On success, the out result is a new object owned by the caller under the Core Foundation
    /// Copy rule, and the caller must release it.
    /// </summary>
    [DllImport(LibraryPath)]
    public static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport(LibraryPath)]
    public static extern int SecItemUpdate(nint query, nint attributesToUpdate);

    [DllImport(LibraryPath)]
    public static extern int SecItemDelete(nint query);

    [DllImport(LibraryPath)]
    private static extern nint SecCopyErrorMessageString(int status, nint reserved);

    /// <summary>
    /// On failure, this returns zero and error holds a CFError, which SecureEnclave hands to
    /// CoreFoundation.TakeError.
    /// </summary>
    [DllImport(LibraryPath)]
    public static extern nint SecAccessControlCreateWithFlags(nint allocator, nint protection,
                                                              AccessControlFlags flags, out nint error);
    /// <summary>
    /// Functions named Create or Copy return objects the caller owns, which is why SecureEnclave
    /// wraps each result in a CFObject; a zero result with an out error means the error explains
    /// the failure.
    /// </summary>
    [DllImport(LibraryPath)] public static extern nint SecKeyCreateRandomKey(nint parameters, out nint error);
    [DllImport(LibraryPath)] public static extern nint SecKeyCreateWithData(nint keyData, nint attributes, out nint error);
    [DllImport(LibraryPath)] public static extern nint SecKeyCopyPublicKey(nint key);
    [DllImport(LibraryPath)] public static extern nint SecKeyCopyAttributes(nint key);
    [DllImport(LibraryPath)] public static extern nint SecKeyCopyExternalRepresentation(nint key, out nint error);
    [DllImport(LibraryPath)] public static extern nint SecKeyCreateEncryptedData(nint key, nint algorithm, nint plaintext, out nint error);
    [DllImport(LibraryPath)] public static extern nint SecKeyCreateDecryptedData(nint key, nint algorithm, nint ciphertext, out nint error);

    /// <summary>
    /// Resolves the named symbol inside this library through CoreFoundation.Constant.
    /// </summary>
    private static nint Constant(string name) => CoreFoundation.Constant(Library, name);

    /// <summary><c>&lt;mensagem&gt; (&lt;OSStatus&gt;)</c>, lida da própria Security com
    /// <c>SecCopyErrorMessageString</c>; sem mensagem, fica só o número.</summary>
    public static string Describe(int status)
    {
        // SecCopyErrorMessageString returns a copied string, so the CFObject releases it when the
        // method ends.
        using var text = new CFObject(SecCopyErrorMessageString(status, nint.Zero));
        string? message = CoreFoundation.Text(text.Handle);
        // For example, status -25300 with a message gives the message followed by (-25300), while
        // no text or only whitespace gives "OSStatus -25300".
        return string.IsNullOrWhiteSpace(message) ? $"OSStatus {status}" : $"{message} ({status})";
    }

    /// <summary>Condições de acesso de uma chave do Secure Enclave, para
    /// <c>SecAccessControlCreateWithFlags</c>.</summary>
    [Flags]
    public enum AccessControlFlags : ulong
    {
        /// <summary>
        /// The enum is backed by ulong to match the unsigned 64-bit option type that the native
        /// function takes on 64-bit macOS.
        /// </summary>
        None = 0,
        BiometryCurrentSet = 1UL << 3,        /* kSecAccessControlBiometryCurrentSet */
        /// <summary>
        /// The flags combine by OR: BiometryCurrentSet | PrivateKeyUsage is 8 + 1073741824 =
        /// 1073741832, which gives a key usable only with the fingerprint set enrolled when it was
        /// created.
        /// </summary>
        PrivateKeyUsage = 1UL << 30,          /* kSecAccessControlPrivateKeyUsage */
    }
}
