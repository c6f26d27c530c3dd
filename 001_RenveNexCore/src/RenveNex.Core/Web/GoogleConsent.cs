namespace RenveNex.Core.Web;

/// <summary>
/// What is needed to stop the "before you continue" interstitial
/// wasting a round trip on every Google destination.
/// </summary>
public static class GoogleConsent
{
    public const string CookieUrl = "https://www.google.com/";

    /// <summary>
    /// Names match case-sensitively; the domain matches case-insensitively and only as exactly
    /// ".google.com", so "google.com" is dropped. Cookies with no expiry are dropped too, and a
    /// null sequence yields an empty list.
    /// </summary>
    private static readonly string[] Names = ["SOCS", "CONSENT"];

    /// <summary>
    /// The hand-off cookies worth sending, and those only:
    /// <c>SOCS</c> and <c>CONSENT</c> on <c>.google.com</c> that have
    /// not yet expired, ordered by name.
    /// </summary>
    public static IReadOnlyList<CookieData> Keep(
        IEnumerable<CookieData> cookies, DateTimeOffset now) => (cookies ?? Array.Empty<CookieData>())
            .OfType<CookieData>()
            .Where(cookie =>
                cookie.Name != null
                && Names.Contains(cookie.Name, StringComparer.Ordinal)
                && cookie.Domain != null
                && cookie.Domain.Equals(".google.com", StringComparison.OrdinalIgnoreCase)
                && cookie.Expires is { } expires && expires > now)
            .OrderBy(cookie => cookie.Name, StringComparer.Ordinal)
            .ToList();
}
