namespace RenveNex.Desktop.Services.MacOS;

/// <summary>
/// Erro dos serviços macOS. O <c>Domain</c> distingue a origem: o <c>OSStatus</c> da Security
/// (Porta-chaves), o domínio <c>com.apple.LocalAuthentication</c> (impressão digital) e o
/// <c>CryptoTokenKit</c> (Secure Enclave).
/// </summary>
public sealed class KeychainException : Exception
{
    public const string OSStatusDomain = "NSOSStatusErrorDomain";
    public const string LocalAuthenticationDomain = "com.apple.LocalAuthentication";
    public const string CryptoTokenKitDomain = "CryptoTokenKit";

    public KeychainException(long code, string message, string domain = OSStatusDomain) : base(message)
    {
        Code = code;
        Domain = domain;
    }

    public long Code { get; }
    public string Domain { get; }
}
