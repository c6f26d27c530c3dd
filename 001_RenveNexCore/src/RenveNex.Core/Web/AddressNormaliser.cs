using System.Net;

namespace RenveNex.Core.Web;

/// <summary>
/// Turns whatever is in the address bar into something loadable without
/// touching the network.
///
/// Everything here is <c>System.Uri</c> with <c>UriKind.Absolute</c> and
/// a scheme in front so ambiguity is resolved before the parser sees it.
/// </summary>
public static class AddressNormaliser
{
    private static readonly string[] Schemes =
    [
        "http://", "https://", "about:", "file://",
        "chrome://", "chrome-extension://", "devtools://",
    ];

    /// <returns>A loadable URL, or <see langword="null"/> if the input is
    /// not one.</returns>
    public static string? Normalise(string input)
    {
        string text = input.Trim();
        // Inner whitespace marks a search phrase, so "foo bar.com" gives null.
        if (text.Length == 0 || text.Any(char.IsWhiteSpace))
        {
            return null;
        }

        // Anything that declares its own scheme is taken at its word
        // and left for the parser.
        if (Schemes.Any(scheme => text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)))
        {
            return Uri.TryCreate(text, UriKind.Absolute, out Uri? explicitScheme)
                ? explicitScheme.ToString()
                : null;
        }

        // Any other `://` is a scheme that is not in the list above.
        // Checking for it after the list means a known scheme always
        // wins, and an unknown one is rejected here rather than being
        // mis-parsed as a host.
        if (text.Contains("://", StringComparison.Ordinal))
        {
            return null;
        }

        // Beyond this point there is no scheme, so the only question
        // is whether the first "word" looks like a host. Splitting
        // before the check keeps the path and query out of it;
        // otherwise a single dot anywhere in the URL would be the
        // whole of the decision.
        string authorityAndPath = text.Split('/', 2)[0];
        // A query alone is not a path: "intranet?q=1" leaves followedByPath false, while
        // "intranet/" sets it.
        string authority = authorityAndPath.Split('?', 2)[0];
        if (!LooksLikeHost(authority, followedByPath: authorityAndPath.Length < text.Length))
        {
            return null;
        }

        string scheme = IsLocal(authority)
            ? "http://"
            : "https://";
        // The scheme goes in front of the whole text, path and query included.
        return Uri.TryCreate(scheme + text, UriKind.Absolute, out Uri? built)
            ? built.ToString()
            : null;
    }

    /// <summary>
    /// Conservative on purpose. The bar is: the first word is <i>either</i>
    /// bracketed, an IP address, <c>localhost</c> or something dotted and
    /// of known kind (<c>example.com</c>, <c>10.0.2.2</c>), <i>or</i> a bare
    /// dotless word with a port or a path after it so it could only have
    /// been a host.
    /// </summary>
    private static bool LooksLikeHost(string authority, bool followedByPath)
    {
        // Bracketed input passes unchecked here; Uri.TryCreate in Normalise decides whether it
        // parses.
        if (authority.StartsWith('[') || IPAddress.TryParse(authority, out _))
        {
            return true;
        }

        // Only the first colon splits, so everything after it is the port part; for dotted hosts
        // it is never examined.
        string[] parts = authority.Split(':', 2);
        string host = parts[0];

        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (host.Contains('.'))
        {
            UriHostNameType kind = Uri.CheckHostName(host);
            // Leading and trailing dots are refused too, so ".com" and "example." are treated as
            // searches.
            return kind is UriHostNameType.Dns or UriHostNameType.IPv4
                && !host.StartsWith('.') && !host.EndsWith('.');
        }

        // A dotless word is a host only with a port or a path after
        // it, and only if it is a valid DNS name; otherwise it is a
        // search.
        bool hasPort = parts.Length == 2 && int.TryParse(parts[1], out int port) && port is > 0 and <= 65535;
        // A port of 0, above 65535 or not numeric counts as no port.
        return (hasPort || followedByPath) && Uri.CheckHostName(host) == UriHostNameType.Dns;
    }

    private static bool IsLocal(string authority)
    {
        string host = authority.StartsWith('[')
            ? authority
            : authority.Split(':', 2)[0];
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(host.Trim('[', ']'), out _)
            || !host.Contains('.')
            || (authority.Contains(':') && !authority.StartsWith('['));
    }
}
