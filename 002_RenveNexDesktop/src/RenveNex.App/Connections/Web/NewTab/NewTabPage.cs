/*
 * Builds the internal new-tab page as one HTML string, and defines the custom-scheme addresses
 * that the page and its shortcuts use. RenderCurrent takes the dark/light flag from
 * Services.ThemeManager and the static Shortcuts list, then passes them with the local time to
 * Render. Render writes a header with greeting, clock and date, then a search form, then a
 * shortcut list. Shortcuts only appear if that list is assigned before rendering. Every text taken
 * from a shortcut is HTML-encoded before it is written.
 */
using RenveNex.Core.Web;

namespace RenveNex.App.Connections.Web.NewTab;

/// <summary>Um atalho apresentado na página.</summary>
/// <param name="Title">Nome da ligação.</param>
/// <param name="Href">Alvo do atalho, sempre <see cref="NewTabPage.OpenUrl"/>.</param>
/// <param name="Tooltip">Endereço da ligação.</param>
/// <param name="Initial">Primeira letra do nome, para o mosaico.</param>
/// <param name="Colour">Índice na paleta.</param>
public sealed record NewTabShortcut(
    string Title, string Href, string Tooltip, string Initial, int Colour);

/// <summary>A página interior e os seus dados como texto.</summary>
public static class NewTabPage
{
    public const string Scheme = "renvenex";
    public const string Host = "nova-tab";
    /// <summary>
    /// Url is Scheme + "://" + Host + "/", and OpenUrl builds on it. IsNewTab treats everything
    /// under this prefix as the page, so the constants must stay consistent with each other.
    /// </summary>
    public const string Url = "renvenex://nova-tab/";
    /// <summary>
    /// Has no trailing slash because it is used as a Content-Security-Policy source expression.
    /// </summary>
    private const string Origin = Scheme + "://" + Host;

    /// <summary>
    /// Indexed by now.Month - 1, so months 1..12 map to entries 0..11.
    /// </summary>
    public static readonly IReadOnlyList<string> Months = new[]
    {
        "JAN", "FEV", "MAR", "ABR", "MAI", "JUN",
        "JUL", "AGO", "SET", "OUT", "NOV", "DEZ",
    };

    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the list starts with Domingo.
    /// </summary>
    public static readonly IReadOnlyList<string> Weekdays = new[]
    {
        "Domingo", "Segunda-feira", "Terça-feira", "Quarta-feira",
        "Quinta-feira", "Sexta-feira", "Sábado",
    };

    /// <summary>
    /// Empty by default. RenderCurrent reads whatever was last assigned, and an empty list leaves
    /// out the whole shortcuts section.
    /// </summary>
    public static IReadOnlyList<NewTabShortcut> Shortcuts { get; set; } = [];

    public static string OpenUrl(Guid connectionId)
        => $"{Url}abrir/{connectionId:N}";

    /// <summary>
    /// Case-insensitive prefix match. It returns false for null, and true for sub-addresses such as
    /// the search and open links.
    /// </summary>
    public static bool IsNewTab(string? url)
        => url is not null && url.StartsWith(Url, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hours 5–11 give "Bom dia" and 12–19 give "Boa tarde". Anything else, including 0–4, gives
    /// "Boa noite"; for example, hour 4 and hour 20 both fall to the last branch.
    /// </summary>
    public static string Greeting(int hour)
        => hour is >= 5 and < 12 ? "Bom dia"
            : hour is >= 12 and < 20 ? "Boa tarde"
            : "Boa noite";

    public static string RenderCurrent()
        => Render(new NewTabModel(Services.ThemeManager.IsDark, Shortcuts), DateTime.Now);

    public static string Render(NewTabModel model, DateTime now)
    {
        var page = new System.Text.StringBuilder();
        page.Append("<!doctype html><html lang=\"pt-PT\" data-theme=\"")
            .Append(model.IsDark ? "dark" : "light").Append("\"><head><meta charset=\"utf-8\">")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; ")
            .Append("style-src ").Append(Origin).Append("; font-src ").Append(Origin)
            .Append("; script-src ").Append(Origin).Append("; form-action ").Append(Origin)
            .Append("; base-uri 'none'\">")
            .Append("<title>Tab rápida</title><link rel=\"stylesheet\" href=\"nova-tab.css\"></head><body><main>");

        // Invariant culture keeps the clock and day digits independent of locale. For example,
        // 09:05 on 3 March renders as "09:05" and "03 MAR".
        page.Append("<header><p class=\"greeting\"><span id=\"greeting\">")
            .Append(Greeting(now.Hour)).Append("</span></p>")
            .Append("<div class=\"clock\"><span id=\"time\" class=\"time\">")
            .Append(now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append("</span>")
            .Append("<div class=\"date\"><span id=\"day\" class=\"day\">")
            .Append(now.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture))
            .Append(' ').Append(Months[now.Month - 1]).Append("</span>")
            .Append("<span id=\"weekday\" class=\"weekday\">")
            .Append(Weekdays[(int)now.DayOfWeek]).Append("</span>")
            .Append("<span class=\"bars\" aria-hidden=\"true\"><i></i><i></i><i></i></span></div></div></header>");

        page.Append("<form class=\"search\" action=\"ir\" method=\"get\" autocomplete=\"off\">")
            .Append("<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"/>")
            .Append("<path d=\"m20 20-3.5-3.5\"/></svg>")
            .Append("<input name=\"q\" placeholder=\"Pesquisar no Google ou escrever um endereço\" ")
            .Append("aria-label=\"Pesquisar\"></form>");

        if (model.Shortcuts.Count > 0)
        {
            page.Append("<section class=\"shortcuts\"><h2>Atalhos</h2><ul>");
            foreach (var shortcut in model.Shortcuts)
            {
                // Colour is appended as a raw integer to form the class name c<n>. The four string
                // fields are HTML-encoded.
                page.Append("<li><a href=\"").Append(Encode(shortcut.Href)).Append("\" title=\"")
                    .Append(Encode(shortcut.Tooltip)).Append("\">")
                    .Append("<span class=\"tile c").Append(shortcut.Colour).Append("\">")
                    .Append(Encode(shortcut.Initial)).Append("</span>")
                    .Append("<span class=\"name\">").Append(Encode(shortcut.Title)).Append("</span></a></li>");
            }
            page.Append("</ul></section>");
        }
        page.Append("</main><script src=\"nova-tab.js\"></script></body></html>");
        return page.ToString();
    }

    private static string Encode(string text) => System.Net.WebUtility.HtmlEncode(text);
}
