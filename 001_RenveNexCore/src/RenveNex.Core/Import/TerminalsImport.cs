using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.Core.Import;

/// <summary>Uma ligação guardada no Terminals, já com os segredos abertos (quando se abrem).</summary>
public sealed class TerminalsFavourite
{
    public string Name { get; init; } = "";

    /// <summary>O protocolo como o Terminals o escreve: RDP, SSH, VNC, Telnet, HTTP, HTTPS, ICA Citrix…</summary>
    public string ProtocolName { get; init; } = "RDP";

    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Username { get; init; } = "";
    public string Domain { get; init; } = "";
    public ProtectedSecret? Password { get; init; }

    /// <summary>Havia segredos, mas sem a chave não se abrem (presos à conta do Windows).</summary>
    public bool SecretsUnreadable { get; init; }

    public bool CanImport => TerminalsImport.ProtocolOf(ProtocolName) is not null;
}

/// <summary>Uma pasta do Terminals que não se leu, com o motivo em <see cref="Failure"/>.</summary>
public sealed class TerminalsException(TerminalsFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public TerminalsFailure Failure { get; } = failure;
}

/// <summary>
/// Lê a pasta de dados do Terminals (2.0 ou mais recente): o Favorites.xml e, no Terminals.config,
/// a palavra-passe mestra guardada no atributo <c>terminalsPassword</c>.
/// </summary>
/// <remarks>
/// Com palavra-passe mestra, cada segredo é AES-CBC (vetor inicial de 16 bytes à frente) com a chave
/// PBKDF2-SHA1 (2121 voltas, 32 bytes) da palavra-passe e do primeiro sal guardado; o texto é UTF-16.
/// Sem ela, os segredos vão pelo DPAPI da conta do Windows e ficam por ler.
/// </remarks>
public static class TerminalsImport
{
    private const string FavoritesFile = "Favorites.xml";
    private const string ConfigFile = "Terminals.config";
    private const int SaltLength = 16;
    private const int Iterations = 2121;
    private const int KeyLength = 32;

    public static bool LooksLikeDataDirectory(string folder) =>
        folder.Length > 0 && File.Exists(Path.Combine(folder, FavoritesFile));

    public static bool RequiresMasterPassword(string folder) => StoredMasterPassword(folder).Length > 0;

    public static IReadOnlyList<TerminalsFavourite> Read(string folder, string password)
    {
        if (!LooksLikeDataDirectory(folder))
            throw new TerminalsException(TerminalsFailure.DataNotFound, "Favorites.xml não encontrado.");

        string stored = StoredMasterPassword(folder);
        byte[]? key = null;
        if (stored.Length > 0)
        {
            try
            {
                var bytes = Convert.FromBase64String(stored);
                if (bytes.Length < 2 * SaltLength
                    || !CryptographicOperations.FixedTimeEquals(
                        Derive(password, bytes.AsSpan(SaltLength, SaltLength)), bytes.AsSpan(2 * SaltLength)))
                    throw new TerminalsException(TerminalsFailure.WrongPassword, "Palavra-passe mestra incorreta.");
                key = Derive(password, bytes.AsSpan(0, SaltLength));
            }
            catch (FormatException exception)
            {
                throw new TerminalsException(TerminalsFailure.Unreadable, "Terminals.config ilegível.", exception);
            }
        }

        XElement root;
        try
        {
            using var reader = XmlReader.Create(Path.Combine(folder, FavoritesFile), PrilaFenExport.SafeReading);
            root = XDocument.Load(reader).Root ?? throw new XmlException("vazio");
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            throw new TerminalsException(TerminalsFailure.Unreadable, "Favorites.xml ilegível.", exception);
        }

        var favourites = new List<TerminalsFavourite>();
        foreach (var element in root.Elements().Where(e => e.Name.LocalName == "Favorites").Elements()
                     .Where(e => e.Name.LocalName == "Favorite"))
        {
            string Value(XElement? owner, string name) =>
                owner?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

            var security = element.Elements().FirstOrDefault(e => e.Name.LocalName == "Security");
            bool unreadable = false;
            string Secret(string name)
            {
                var sealedText = Value(security, name);
                if (sealedText.Length == 0) return "";
                if (key is null) { unreadable = true; return ""; }
                try
                {
                    return Decrypt(sealedText, key);
                }
                catch (Exception exception) when (exception is FormatException or CryptographicException)
                {
                    unreadable = true;
                    return "";
                }
            }

            string protocol = Value(element, "Protocol");
            if (protocol.Length == 0) protocol = "RDP";
            string username = Secret("EncryptedUserName");
            string domain = Secret("EncryptedDomain");
            string secret = Secret("EncryptedPassword");
            int port = int.TryParse(Value(element, "Port"), out var p) && p is > 0 and <= 65535
                ? p
                : ProtocolOf(protocol) is { } known ? ProtocolDefaults.Port(known) : 0;

            favourites.Add(new TerminalsFavourite
            {
                Name = Value(element, "Name"),
                ProtocolName = protocol,
                Host = Value(element, "ServerName"),
                Port = port,
                Username = username,
                Domain = domain,
                Password = ProtectedSecret.FromChars(secret),
                SecretsUnreadable = unreadable,
            });
        }

        if (key is not null) CryptographicOperations.ZeroMemory(key);
        return favourites;
    }

    public static Connection ToConnection(TerminalsFavourite favourite, Guid? group)
    {
        var protocol = ProtocolOf(favourite.ProtocolName) ?? ConnectionProtocol.Rdp;
        var connection = new Connection
        {
            GroupId = group,
            Name = favourite.Name.Length > 0 ? favourite.Name : favourite.Host,
            Protocol = protocol,
            Host = favourite.Host,
            Port = favourite.Port > 0 ? favourite.Port : ProtocolDefaults.Port(protocol),
            Username = favourite.Username,
            Password = favourite.Password!,
        };
        connection.Rdp.Domain = favourite.Domain;
        return connection;
    }

    /// <summary>O protocolo do cofre para o nome do Terminals; nulo para os que não há cá (ICA, VMRC, RAS…).</summary>
    internal static ConnectionProtocol? ProtocolOf(string name) => name.Trim().ToUpperInvariant() switch
    {
        "RDP" => ConnectionProtocol.Rdp,
        "SSH" => ConnectionProtocol.Ssh,
        "VNC" => ConnectionProtocol.Vnc,
        "TELNET" => ConnectionProtocol.Telnet,
        "HTTP" => ConnectionProtocol.Http,
        "HTTPS" => ConnectionProtocol.Https,
        _ => null,
    };

    private static string StoredMasterPassword(string folder)
    {
        var path = Path.Combine(folder, ConfigFile);
        if (!File.Exists(path)) return "";
        try
        {
            using var reader = XmlReader.Create(path, PrilaFenExport.SafeReading);
            return XDocument.Load(reader).Descendants().Attributes("terminalsPassword")
                .Select(a => a.Value.Trim()).FirstOrDefault(v => v.Length > 0) ?? "";
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            throw new TerminalsException(TerminalsFailure.Unreadable, "Terminals.config ilegível.", exception);
        }
    }

    private static byte[] Derive(string password, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA1, KeyLength);

    private static string Decrypt(string sealedText, byte[] key)
    {
        var bytes = Convert.FromBase64String(sealedText);
        if (bytes.Length <= SaltLength) throw new FormatException();
        using var aes = Aes.Create();
        aes.Key = key;
        var plain = aes.DecryptCbc(bytes.AsSpan(SaltLength), bytes.AsSpan(0, SaltLength));
        try
        {
            return Encoding.Unicode.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
