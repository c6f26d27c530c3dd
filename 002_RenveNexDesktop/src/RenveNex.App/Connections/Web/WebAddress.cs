using System.Diagnostics.CodeAnalysis;
using RenveNex.Core.Model;

namespace RenveNex.App.Connections.Web;

/// <summary>Turns a connection, or what a user typed, into an address the browser can open.</summary>
public static class WebAddress
{
    public const string DefaultScheme = "https://";

    public static string BuildUrl(Connection connection)
    {
        var root = BaseUrl(connection);
        var path = connection.Web.Path.Trim();
        if (path.Length == 0)
        {
            return root;
        }
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }
        return root.TrimEnd('/') + path;
    }

    public static string BaseUrl(Connection connection)
    {
        var host = connection.Host.Trim();
        // A host that already has a scheme is returned whole, and Protocol and Port are ignored.
        if (HasScheme(host))
        {
            return host;
        }
        var scheme = connection.Protocol == ConnectionProtocol.Https ? "https" : "http";
        var port = connection.Port;
        var authority = port > 0 && port != ProtocolDefaults.Port(connection.Protocol) ? $"{host}:{port}" : host;
        return scheme + "://" + authority;
    }

    public static string Normalise(string typed)
    {
        var text = typed.Trim();
        return text.Length != 0 && !HasScheme(text) ? DefaultScheme + text : text;
    }

    public static string HostNameOf(string address) =>
        TryParse(Normalise(address), out var uri) ? uri.Host : "";

    public static bool TryParse(string address, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(address.Trim(), UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
            && parsed.Host.Length > 0)
        {
            uri = parsed;
            return true;
        }
        uri = null;
        return false;
    }

    /// <summary>
    /// Only http and https are recognised as schemes here.
    /// </summary>
    private static bool HasScheme(string text) =>
        text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith(DefaultScheme, StringComparison.OrdinalIgnoreCase);
}
