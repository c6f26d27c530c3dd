namespace RenveNex.Core.Web;

/// <summary>O que se escreve na barra de endereço: um endereço para abrir, ou uma frase para pesquisar.</summary>
public static class WebSearch
{
    public const string SearchUrl = "https://www.google.com/search?q=";

    /// <summary>
    /// O URL a abrir; <c>null</c> para o vazio e para o que parece um endereço que não se abre
    /// (outro esquema, porta ou credenciais), que não vai ao Google.
    /// </summary>
    public static string? Resolve(string input)
    {
        var text = input.Trim();
        if (text.Length == 0)
            return null;
        if (AddressNormaliser.Normalise(text) is { } url)
            return url;
        if (!text.Any(char.IsWhiteSpace) && (text.Contains(':') || text.Contains('@')))
            return null;
        return SearchUrl + Uri.EscapeDataString(text);
    }

    /// <summary>Se o endereço é de um site do Google (google.com, www.google.pt, accounts.google.co.uk...).</summary>
    public static bool IsGoogle(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return false;
        var labels = uri.Host.ToLowerInvariant().Split('.');
        return (labels.Length >= 2 && labels[^2] == "google")
               || (labels.Length >= 3 && labels[^3] == "google" && labels[^2] is "co" or "com");
    }
}
