using System.Linq;

namespace RenveNex.Core.Gestao360;

/// <summary>
/// Lê host e porta de um endereço. Normalizamos como o SO entende — espaços à volta
/// não mudam nada — e se não conseguimos interpretar, recuamos: é melhor não devolver nada do que
/// assumir outra máquina.
/// </summary>
public static class VaultAddress
{
    public static (string? Host, int? Port) Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (null, null);

        var text = value.Trim();

        if (text.Contains("://", StringComparison.Ordinal))
        {
            // Esta entrada usa URL; a porta só vale se aparecer escrita.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
                return (null, null);

            return (uri.Host, text.Contains($":{uri.Port}", StringComparison.Ordinal) ? uri.Port : null);
        }

        // Drop path, query and fragment, then any user info before the last '@'.
        var authority = text.Split('/', '?', '#')[0];
        var at = authority.LastIndexOf('@');
        if (at >= 0)
            authority = authority[(at + 1)..];

        if (authority.Length == 0 || authority.Contains(' '))
            return (null, null);

        // Bracketed IPv6: no ']' gives nothing; a missing or bad port still returns the host,
        // unchecked by IsHost.
        if (authority.StartsWith('['))
        {
            var end = authority.IndexOf(']');
            if (end < 0)
                return (null, null);

            var host = authority[1..end];
            var tail = authority[(end + 1)..];
            return tail.StartsWith(':') && int.TryParse(tail[1..], out var port) && IsPort(port)
                ? (host, port)
                : (host, null);
        }

        var colon = authority.IndexOf(':');
        if (colon < 0)
            return (IsHost(authority) ? authority : null, null);

        // Dois ':' sem colchetes é IPv6 sem porta — aceitamos como host e paramos aqui.
        if (authority.IndexOf(':', colon + 1) >= 0)
            return (authority, null);

        var name = authority[..colon];
        // A bad port, as in "h:0" or "h:x", keeps the host.
        return (IsHost(name) ? name : null,
            int.TryParse(authority[(colon + 1)..], out var parsedPort) && IsPort(parsedPort) ? parsedPort : null);
    }

    /// <summary>
    /// Port 0 is rejected.
    /// </summary>
    private static bool IsPort(int value) => value is > 0 and <= 65535;

    // Nome de servidor ou IPv4 literal — nunca as pseudo-entradas de export com espaços ou parênteses.
    private static bool IsHost(string value) =>
        value.Length > 0 && value.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
}
