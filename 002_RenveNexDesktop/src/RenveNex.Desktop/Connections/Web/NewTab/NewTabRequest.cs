using RenveNex.Core.Web;

namespace RenveNex.Desktop.Connections.Web.NewTab;

/// <summary>
/// What an address under the start page's own prefix asks for, decided once whole: a search put
/// to the search service, or a connection to open.
/// </summary>
public sealed record NewTabRequest(NewTabStep Step, string? Url = null, Guid ConnectionId = default)
{
    // The form's action and the prefix of the address that opens a connection.
    private const string Search = "ir";
    private const string Open = "abrir/";

    /// <summary>What <paramref name="requestUrl"/> under the start page's prefix is asking for, decided once whole.</summary>
    public static NewTabRequest Interpret(string requestUrl, string? frameUrl) =>
        !NewTabPage.IsNewTab(requestUrl) ? new NewTabRequest(NewTabStep.None) : InterpretRest(requestUrl[NewTabPage.Url.Length..], frameUrl);

    private static NewTabRequest InterpretRest(string rest, string? frameUrl)
    {
        // Searches and opens are honoured only when the frame asking is itself the start page;
        // from any other frame they are refused.
        bool first = NewTabPage.IsNewTab(frameUrl);
        if (rest == Search || rest.StartsWith("ir?", StringComparison.Ordinal))
        {
            if (first && WebSearch.Resolve(QueryOf(rest)) is { } destination)
            {
                return new NewTabRequest(NewTabStep.Go, destination);
            }

            return new NewTabRequest(NewTabStep.Refuse);
        }

        if (rest.StartsWith(Open, StringComparison.Ordinal))
        {
            // Format "N" takes exactly 32 hex digits with no hyphens; any other text after the
            // prefix is refused.
            if (!first || !Guid.TryParseExact(rest[Open.Length..], "N", out Guid id))
            {
                return new NewTabRequest(NewTabStep.Refuse);
            }

            return new NewTabRequest(NewTabStep.Open, ConnectionId: id);
        }

        return new NewTabRequest(NewTabStep.None);
    }

    private static string QueryOf(string rest)
    {
        // Everything after the first '?'. The first "q=" pair wins, and a missing one yields an
        // empty query.
        string query = rest.Contains('?') ? rest[(rest.IndexOf('?') + 1) ..] : "";
        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("q=", StringComparison.Ordinal))
            {
                // Plus signs become spaces before unescaping, so an encoded %2B stays a literal
                // plus: "q=a+b%2Bc" gives "a b+c".
                return Uri.UnescapeDataString(pair[2..].Replace('+', ' '));
            }
        }

        return "";
    }
}

/// <summary>How a request to the new tab's scheme is taken.</summary>
public enum NewTabStep
{
    /// <summary>Not the new tab's: a document the navigation has nothing to do with.</summary>
    None,

    /// <summary>Drawn for this request.</summary>
    Fulfilled,

    /// <summary>Refused, which fails the address without a retry behind it.</summary>
    Refuse,

    /// <summary>Put to the search service.</summary>
    Go,

    /// <summary>Opened in a tab of its own.</summary>
    Open,
}
