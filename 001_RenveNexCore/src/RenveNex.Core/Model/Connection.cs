using System.Text.Json.Serialization;
using RenveNex.Core.Vault;

namespace RenveNex.Core.Model;

/// <summary>Uma pasta da árvore de ligações, que pode ter pastas e ligações lá dentro.</summary>
public sealed class ConnectionGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ParentId { get; set; }

    public string Name { get; set; } = "";
}

/// <summary>Opções específicas de uma ligação RDP.</summary>
public sealed class RdpSettings
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;

    /// <summary>Profundidade de cor em bits.</summary>
    public int ColorDepth { get; set; } = 32;

    public bool FullScreen { get; set; }
    public bool RedirectDrives { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool RedirectClipboard { get; set; } = true;

    public string Domain { get; set; } = "";
    public string Gateway { get; set; } = "";
}

/// <summary>Opções específicas de uma ligação SSH.</summary>
public sealed class SshSettings
{
    public SshAuthMethod AuthMethod { get; set; }

    /// <summary>Caminho do ficheiro da chave privada, para o método «chave privada».</summary>
    public string PrivateKeyPath { get; set; } = "";

    public ProtectedSecret KeyPassphrase { get; set; }

    public int KeepAliveSeconds { get; set; } = 30;

    public string TerminalType { get; set; } = "xterm-256color";

    /// <summary>Mostra, por baixo do terminal, um painel para percorrer e transferir as pastas da máquina.</summary>
    public bool FileBrowser { get; set; }
}

/// <summary>Portas por omissão dos protocolos que as têm fixas.</summary>
public static class ProtocolDefaults
{
    public static int Port(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh => 22,
        ConnectionProtocol.Vnc => 5900,
        ConnectionProtocol.Telnet => 23,
        ConnectionProtocol.Http => 80,
        ConnectionProtocol.Https => 443,
        ConnectionProtocol.Ftp => 21,
        _ => 3389,
    };

    /// <summary>
    /// A porta por omissão do FTP—a das ligações <b>explícitas</b> é a 21, e a das que começam
    /// já protegidas é a 990.
    /// </summary>
    public static int FtpPort(FtpSecurity security)
        => security == FtpSecurity.Implicit ? 990 : 21;

    /// <summary>
    /// Se a porta é a de algum protocolo já conhecido.
    /// </summary>
    public static bool IsWellKnown(int port)
        => Enum.GetValues<ConnectionProtocol>().Any(protocol => Port(protocol) == port);
}

/// <summary>Opções específicas de uma ligação VNC.</summary>
public sealed class VncSettings
{
    /// <summary>Só vê; o teclado e o rato da máquina local não mandam na remota.</summary>
    public bool ViewOnly { get; set; }

    /// <summary>Encolhe a janela para caber no ecrã, em vez de o deixar sair para fora dela.</summary>
    public bool ScaleToFit { get; set; } = true;

    /// <summary>Usa uma cor menos rica, para poupar tráfego em ligações lentas.</summary>
    public bool LowColour { get; set; }

    /// <summary>Partilha a sessão com quem já estiver ligado, em vez de a roubar a esse.</summary>
    public bool Shared { get; set; } = true;
}

/// <summary>Opções específicas de uma ligação <see cref="ConnectionProtocol.Telnet"/>.</summary>
public sealed class TelnetSettings
{
    public string TerminalType { get; set; } = "xterm-256color";

    /// <summary>
    /// Manda o return como CRLF.
    /// </summary>
    public bool SendCrLf { get; set; }
}

/// <summary>Opções específicas de uma ligação FTP.</summary>
public sealed class FtpSettings
{
    public FtpSecurity Security { get; set; }

    public FtpDataMode DataMode { get; set; }

    public FtpTransferMode TransferMode { get; set; }

    /// <summary>Pasta a que o separador de ficheiros entra ao ligar; em branco, onde quer que o servidor esteja.</summary>
    public string RemoteDirectory { get; set; } = "";

    /// <summary>Pasta de onde saltam os ficheiros enviados; em branco, nenhuma.</summary>
    public string LocalDirectory { get; set; } = "";

    /// <summary>
    /// Para certificados assinados por uma autoridade que a máquina não conhece.
    /// Mete a ligação à mercê de quem estiver no caminho.
    /// </summary>
    public bool IgnoreCertificateErrors { get; set; }

    public bool TlsResumption { get; set; } = true;
}

/// <summary>Uma excepção ao destino de um anfitrião, dentro de uma ligação à web.</summary>
public sealed class HostOverride
{
    /// <summary>O anfitrião a que a regra se aplica.</summary>
    public string Pattern { get; set; } = "";

    /// <summary>O destino para onde o anfitrião é levado.</summary>
    public string Target { get; set; } = "";

    /// <summary>Porta do destino; em branco, nenhuma em especial.</summary>
    public int? Port { get; set; }

    /// <summary>Deixa ligar e desligar a regra, em vez de a apagar.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>Opções de cache do navegador de uma ligação à web.</summary>
public sealed class CacheOptions
{
    public bool ClearOnNavigate { get; set; }

    public bool ForgetOnClose { get; set; }

    public bool DisableHttpCache { get; set; } = true;

    /// <summary>Que o proxy também não dê nada de segunda mão.</summary>
    public bool NoCacheHeaders { get; set; } = true;

    /// <summary>Passa ao lado dos service workers.</summary>
    public bool BypassServiceWorkers { get; set; } = true;

    /// <summary>Bloqueia os pedidos antecipados do navegador.</summary>
    public bool BlockPrefetch { get; set; } = true;

    /// <summary>Mais um parâmetro que não vai a lado nenhum, para o pedido sair sempre de novo.</summary>
    public bool CacheBuster { get; set; } = true;

    public CacheOptions Clone() => System.Text.Json.JsonSerializer.Deserialize<CacheOptions>(
        System.Text.Json.JsonSerializer.Serialize(this))!;

    public bool SameAs(CacheOptions other)
        => System.Text.Json.JsonSerializer.Serialize(this)
           == System.Text.Json.JsonSerializer.Serialize(other);
}

/// <summary>Opções específicas de uma ligação à web.</summary>
public sealed class WebSettings
{
    /// <summary>O caminho do pedido, como «/»—o que o serviço serve, em vez da raiz.</summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Para equipamentos com o certificado por assinar. Mantém-se a cifra, mete-se o
    /// certificado pela janela.
    /// </summary>
    public bool IgnoreCertificateErrors { get; set; }

    /// <summary>Abre a página no navegador externo, em vez da nossa janela.</summary>
    public bool ExternalBrowser { get; set; }

    /// <summary>Excepções ao destino de anfitriões.</summary>
    public List<HostOverride> Overrides { get; set; } = [];

    public CacheOptions Cache { get; set; } = new();
}

/// <summary>
/// Uma entrada do cofre: o pedido de uma sessão a um destino.
/// </summary>
public sealed class Connection
{
    /// <summary>O nome que uma ligação ganha quando o utilizador a cria sem lhe pôr um—tal como o explorador do Windows chama "Nova pasta" à que ainda não tem nome.</summary>
    public const string UnnamedName = "Nova ligação";

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? GroupId { get; set; }

    public string Name { get; set; } = "";

    public ConnectionProtocol Protocol { get; set; }

    /// <summary>Máquina de destino; tanto pode ser um endereço como um nome.</summary>
    public string Host { get; set; } = "";

    public int Port { get; set; } = 3389;

    public string Username { get; set; } = "";

    /// <summary>A palavra-passe do destino, sempre guardada cifrada.</summary>
    public ProtectedSecret Password { get; set; }

    public string Notes { get; set; } = "";
    public List<string> Tags { get; set; } = [];

    public bool Favourite { get; set; }

    public RdpSettings Rdp { get; set; } = new();
    public SshSettings Ssh { get; set; } = new();
    public VncSettings Vnc { get; set; } = new();
    public TelnetSettings Telnet { get; set; } = new();

    public WebSettings Web { get; set; } = new();

    public FtpSettings Ftp { get; set; } = new();

    public DateTimeOffset? LastConnectedUtc { get; set; }

    [JsonIgnore] public int DefaultPort => ProtocolDefaults.Port(Protocol);

    /// <summary>Mostra o ambiente gráfico da máquina remota, com teclado e rato.</summary>
    [JsonIgnore]
    public bool IsGraphical => Protocol is ConnectionProtocol.Rdp or ConnectionProtocol.Vnc;

    /// <summary>Corre num terminal, dentro de uma janela do programa.</summary>
    [JsonIgnore]
    public bool IsTerminal => Protocol is ConnectionProtocol.Ssh or ConnectionProtocol.Telnet;

    /// <summary>
    /// Corre num navegador.
    /// </summary>
    [JsonIgnore]
    public bool IsWeb => Protocol is ConnectionProtocol.Http or ConnectionProtocol.Https;
}

public sealed class VaultDocument
{
    public int SchemaVersion { get; set; } = 1;

    public List<ConnectionGroup> Groups { get; set; } = [];
    public List<Connection> Connections { get; set; } = [];

    public List<Snippet> Snippets { get; set; } = [];
}

/// <summary>Operações sobre ligações já existentes.</summary>
public static class ConnectionCloning
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Uma cópia da ligação: com a mesma configuração toda, outro código, e o favorito
    /// e o histórico de utilização ficam de fora—a cópia é uma ligação por usar.
    /// </summary>
    public static Connection Duplicate(Connection source)
    {
        // A cópia da configuração passa pela serialização.
        byte[] copy = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(source, Json);
        try
        {
            Connection clone = System.Text.Json.JsonSerializer.Deserialize<Connection>(copy, Json)
                ?? throw new InvalidOperationException("Não foi possível duplicar a ligação.");

            clone.Id = Guid.NewGuid();
            clone.Favourite = false;
            clone.LastConnectedUtc = null;
            return clone;
        }
        finally
        {
            // Apaga da memória os bytes serializados.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(copy);
        }
    }

    /// <param name="taken">Confirma se um nome já existe (comparação sem distinguir maiúsculas).</param>
    public static string CopyName(string original, Func<string, bool> taken)
    {
        string first = original + " - Cópia";
        if (!taken(first)) return first;

        for (int number = 2; number < 1000; number++)
        {
            string candidate = $"{first} ({number})";
            if (!taken(candidate)) return candidate;
        }
        return $"{first} ({Guid.NewGuid():N})";
    }
}

public sealed record TreeNode(
    ConnectionGroup Group,
    IReadOnlyList<TreeNode> Children,
    IReadOnlyList<Connection> Connections);
