namespace RenveNex.Core.Web;

/// <summary>
/// One cookie, as the remote end saw it and as the host is willing to
/// hold it.
///
/// No platform type and no <c>CookieManager</c> in the contract.
/// <see cref="Domain"/> keeps a leading dot verbatim.
/// </summary>
public sealed record CookieData(
    string Name,
    string Value,
    string Domain,
    string Path,
    DateTimeOffset? Expires,
    bool Secure,
    bool HttpOnly,
    string SameSite);
