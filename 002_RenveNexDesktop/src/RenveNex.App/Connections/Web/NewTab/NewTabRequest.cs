using RenveNex.Core.Web;

namespace RenveNex.App.Connections.Web.NewTab;

/// <summary>O que a página pediu ao programa.</summary>
/// <param name="Url">Endereço já resolvido por <see cref="WebSearch"/>.</param>
public sealed record NewTabRequest(NewTabStep Step, string? Url = null, Guid ConnectionId = default)
{
    private const string Search = "ir";
    private const string Open = "abrir/";

    /// <summary>
    /// Página do novo separador: <c>renvenex://nova-tab/ir?q=&lt;pesquisa&gt;</c>
    /// e <c>renvenex://nova-tab/abrir/&lt;id&gt;</c>. Qualquer outra coisa não é interpretada.
    /// </summary>
    /// <param name="frameUrl">Só se interpreta o que a própria página tenha pedido.</param>
    public static NewTabRequest Interpret(string requestUrl, string? frameUrl)
    {
        if (!NewTabPage.IsNewTab(requestUrl)) return new NewTabRequest(NewTabStep.None);

        var rest = requestUrl["renvenex://nova-tab/".Length..];
        var fromPage = NewTabPage.IsNewTab(frameUrl);

        if (rest == Search || rest.StartsWith("ir?", StringComparison.Ordinal))
        {
            var url = fromPage ? WebSearch.Resolve(QueryOf(rest)) : null;
            return url is null ? new NewTabRequest(NewTabStep.Refuse) : new NewTabRequest(NewTabStep.Go, Url: url);
        }

        if (rest.StartsWith(Open, StringComparison.Ordinal))
        {
            return fromPage && Guid.TryParseExact(rest[Open.Length..], "N", out var id)
                ? new NewTabRequest(NewTabStep.Open, ConnectionId: id)
                : new NewTabRequest(NewTabStep.Refuse);
        }
        return new NewTabRequest(NewTabStep.None);
    }

    private static string QueryOf(string rest)
    {
        foreach (var pair in rest[(rest.IndexOf('?') + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("q=", StringComparison.Ordinal))
                return Uri.UnescapeDataString(pair[2..].Replace('+', ' '));
        }
        return string.Empty;
    }
}
