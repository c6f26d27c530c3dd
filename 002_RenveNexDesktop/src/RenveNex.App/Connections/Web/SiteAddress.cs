namespace RenveNex.App.Connections.Web;

// Pedaços de um endereço HTTP(S).
public static class SiteAddress
{
    // O host em minúsculas, sem o 'www.' inicial.
    public static string? HostOf(string url)
    {
        if (!TryParse(url, out var uri)) return null;
        var host = uri.IdnHost.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    public static bool IsHttps(string url) =>
        TryParse(url, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    // Esquema, host e porta do endereço.
    public static string? OriginOf(string url)
    {
        if (!TryParse(url, out var uri)) return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Only absolute http and https addresses count; any other scheme makes every method here
    /// return null or false.
    /// </summary>
    private static bool TryParse(string url, out Uri uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri!)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
