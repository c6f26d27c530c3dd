using RenveNex.Core.Model;

namespace RenveNex.Core.Web;

/// <summary>O que as opções de cache de uma ligação fazem a cada pedido do navegador.</summary>
public static class RequestPolicy
{
    /// <summary>Pedidos antecipados e service workers são cancelados quando as opções os põem de lado.</summary>
    public static bool ShouldCancel(RequestKind kind, CacheOptions options) => kind switch
    {
        RequestKind.Prefetch => options.BlockPrefetch,
        RequestKind.ServiceWorker => options.BypassServiceWorkers,
        _ => false,
    };

    /// <summary>
    /// Se o pedido leva os cabeçalhos de sem-cache: só http(s), e só a navegação ou um pedido da mesma
    /// origem, porque num pedido a outra origem esses cabeçalhos obrigam a uma verificação CORS.
    /// </summary>
    public static bool SendsNoCacheHeaders(CacheOptions options, bool isNavigation, string url, string? initiator)
    {
        if (!options.NoCacheHeaders || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return false;
        return isNavigation || (Uri.TryCreate(initiator, UriKind.Absolute, out var from)
            && string.Equals(from.GetLeftPart(UriPartial.Authority), uri.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Os cabeçalhos do pedido com os de sem-cache por cima.</summary>
    public static Dictionary<string, string> ApplyHeaders(IReadOnlyDictionary<string, string> headers, CacheOptions options)
        => new(headers, StringComparer.OrdinalIgnoreCase)
        {
            ["Cache-Control"] = "no-cache",
            ["Pragma"] = "no-cache",
        };
}
