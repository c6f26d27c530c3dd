using RenveNex.Core.Model;

namespace RenveNex.Core.Web;

/// <summary>A ligação de uma tab rápida: sem nada gravado, ou a gravar a partir do endereço em que está.</summary>
public static class QuickTabConnection
{
    public const string Name = "Tab rápida";

    public static Connection Scratch() => new()
    {
        Name = Name, Protocol = ConnectionProtocol.Https, Port = ProtocolDefaults.Port(ConnectionProtocol.Https),
    };

    /// <summary>Rascunho de ligação para o endereço http(s) da tab; <c>null</c> quando não é um.</summary>
    public static Connection? FromAddress(string? address, CacheOptions options)
    {
        if (!Uri.TryCreate(CacheBuster.Strip(address ?? "").Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Host.Length == 0)
            return null;

        return new Connection
        {
            Name = uri.Host,
            Protocol = uri.Scheme == Uri.UriSchemeHttps ? ConnectionProtocol.Https : ConnectionProtocol.Http,
            Host = uri.GetLeftPart(UriPartial.Authority),
            Port = uri.Port,
            Web = { Path = uri.PathAndQuery == "/" ? "" : uri.PathAndQuery, Cache = options.Clone() },
        };
    }
}
