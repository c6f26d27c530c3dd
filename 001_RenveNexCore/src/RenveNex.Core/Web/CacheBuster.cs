namespace RenveNex.Core.Web;

/// <summary>
/// Adds — and removes — an <c>_nc</c> parameter on reload.
/// </summary>
public static class CacheBuster
{
    public const string Parameter = "_nc";

    public static bool Has(string url)
    {
        return Parts(Split(url).Query).Any(IsOurs);
    }

    /// <summary>
    /// <paramref name="stamp"/> is milliseconds since the epoch.
    /// Anything already present is taken out first, so reloading
    /// twice never leaves two copies of the parameter in the URL.
    /// </summary>
    public static string Apply(string url, long stamp)
    {
        (string head, string query, string fragment) = Split(url);
        List<string> parts = [..Parts(query).Where(part => !IsOurs(part))];
        parts.Add($"{Parameter}={stamp}");
        return head + "?" + string.Join("&", parts) + fragment;
    }

    public static string Strip(string url)
    {
        (string head, string query, string fragment) = Split(url);
        List<string> parts = [..Parts(query).Where(part => !IsOurs(part))];
        return head
            + (parts.Count == 0 ? "" : "?" + string.Join("&", parts))
            + fragment;
    }

    private static bool IsOurs(string part) =>
        part == Parameter || part.StartsWith(Parameter + "=", StringComparison.Ordinal);

    private static IEnumerable<string> Parts(string query) =>
        query.Length == 0 ? [] : query.Split('&', StringSplitOptions.RemoveEmptyEntries);

    /// <returns>Everything before the query, the query without its
    /// leading <c>?</c>, and the fragment (with its <c>#</c>) if any.</returns>
    private static (string Head, string Query, string Fragment) Split(string url)
    {
        int hash = url.IndexOf('#');
        string fragment = hash < 0 ? "" : url[hash..];
        string head = hash < 0 ? url : url[..hash];

        int question = head.IndexOf('?');
        return question < 0
            ? (head, "", fragment)
            : (head[..question], head[(question + 1)..], fragment);
    }
}
