using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>Whether the system's own store would accept this server.</summary>
/// <remarks>
/// The host name must match the certificate; revocation is not consulted.
/// </remarks>
public static class CertificateTrust
{
    // An Oid rather than the bare string so the identifier is encoded once.
    private static readonly Oid ServerAuthentication = new("1.3.6.1.5.5.7.3.1");

    public static bool IsTrustedBySystem(
        X509Certificate2 certificate, string host,
        X509Certificate2Collection? roots = null)
    {
        try
        {
            if (!certificate.MatchesHostname(host, allowWildcards: true, allowCommonName: true))
            {
                return false;
            }

            using X509Chain chain = new();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ApplicationPolicy.Add(ServerAuthentication);
            if (roots != null)
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(roots);
                chain.ChainPolicy.DisableCertificateDownloads = true;
            }

            return chain.Build(certificate);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
