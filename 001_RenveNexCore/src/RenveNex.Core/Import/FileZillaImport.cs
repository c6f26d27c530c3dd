using System.Xml;
using System.Xml.Linq;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.Core.Import;

/// <summary>Um site do gestor de sites do FileZilla.</summary>
public sealed class FileZillaSite
{
    public string Name { get; init; } = "";

    /// <summary>As pastas do gestor de sites onde o site está, separadas por «/»; em branco, na raiz.</summary>
    public string Folder { get; init; } = "";

    public string Host { get; init; } = "";
    public int Port { get; init; }

    /// <summary>O número do protocolo no FileZilla: 0 FTP, 1 SFTP, 3 FTPS implícito, 4 FTPES, 6 FTP sem TLS; o resto (S3, WebDAV…) não há cá.</summary>
    public int Protocol { get; init; }

    public string Username { get; init; } = "";
    public ProtectedSecret? Password { get; init; }

    /// <summary>O ficheiro da chave privada de um site SFTP.</summary>
    public string KeyFile { get; init; } = "";

    /// <summary>A palavra-passe está cifrada com a palavra-passe mestra do FileZilla.</summary>
    public bool PasswordUnreadable { get; init; }

    public bool CanImport => Protocol is 0 or 1 or 3 or 4 or 6;
}

/// <summary>Lê o sitemanager.xml do FileZilla.</summary>
public static class FileZillaImport
{
    /// <summary>%APPDATA%\FileZilla no Windows, ~/.config/filezilla nos outros.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        OperatingSystem.IsWindows() ? "FileZilla" : "filezilla",
        "sitemanager.xml");

    public static IReadOnlyList<FileZillaSite> Read(string path)
    {
        using var reader = XmlReader.Create(path, PrilaFenExport.SafeReading);
        var servers = XDocument.Load(reader).Root?.Element("Servers")
            ?? throw new InvalidDataException("Não é um gestor de sites do FileZilla.");

        var sites = new List<FileZillaSite>();
        Walk(servers, "", sites);
        return sites;
    }

    public static Connection ToConnection(FileZillaSite site, Guid group)
    {
        var connection = new Connection
        {
            GroupId = group,
            Name = site.Name.Length > 0 ? site.Name : site.Host,
            Host = site.Host,
            Username = site.Username,
            Password = site.Password!,
        };

        if (site.Protocol == 1)
        {
            connection.Protocol = ConnectionProtocol.Ssh;
            connection.Ssh.FileBrowser = true;
            if (site.KeyFile.Length > 0)
            {
                connection.Ssh.AuthMethod = SshAuthMethod.PrivateKey;
                connection.Ssh.PrivateKeyPath = site.KeyFile;
            }
            connection.Port = site.Port > 0 ? site.Port : ProtocolDefaults.Port(ConnectionProtocol.Ssh);
        }
        else
        {
            connection.Protocol = ConnectionProtocol.Ftp;
            connection.Ftp.Security = site.Protocol switch
            {
                3 => FtpSecurity.Implicit,
                4 => FtpSecurity.Explicit,
                6 => FtpSecurity.None,
                _ => FtpSecurity.Auto,
            };
            connection.Port = site.Port > 0 ? site.Port : ProtocolDefaults.FtpPort(connection.Ftp.Security);
        }
        return connection;
    }

    private static void Walk(XElement parent, string folder, List<FileZillaSite> sites)
    {
        foreach (var element in parent.Elements())
        {
            if (element.Name == "Folder")
            {
                var name = OwnText(element);
                Walk(element, folder.Length == 0 ? name : folder + "/" + name, sites);
            }
            else if (element.Name == "Server")
            {
                var pass = element.Element("Pass");
                var encoding = (string?)pass?.Attribute("encoding");

                sites.Add(new FileZillaSite
                {
                    Name = (string?)element.Element("Name") ?? OwnText(element),
                    Folder = folder,
                    Host = ((string?)element.Element("Host") ?? "").Trim(),
                    Port = int.TryParse((string?)element.Element("Port"), out var port) ? port : 0,
                    Protocol = int.TryParse((string?)element.Element("Protocol"), out var protocol) ? protocol : 0,
                    Username = (string?)element.Element("User") ?? "",
                    Password = pass is null || encoding == "crypt" ? null
                        : encoding == "base64" ? ProtectedSecret.FromUtf8(Convert.FromBase64String(pass.Value.Trim()))
                        : ProtectedSecret.FromChars(pass.Value),
                    KeyFile = ((string?)element.Element("Keyfile") ?? "").Trim(),
                    PasswordUnreadable = encoding == "crypt",
                });
            }
        }
    }

    /// <summary>O nome de uma pasta (e, nos ficheiros antigos, de um site) é o texto solto dentro do elemento.</summary>
    private static string OwnText(XElement element) =>
        string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
}
