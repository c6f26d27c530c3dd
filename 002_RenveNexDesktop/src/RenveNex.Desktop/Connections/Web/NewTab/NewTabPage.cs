using System.Globalization;
using System.Net;
using Avalonia.Styling;

namespace RenveNex.Desktop.Connections.Web.NewTab;

/// <summary>
/// The markup of the address a new tab opens at. The theme it wears is this product's and its
/// wording is Portuguese.
/// </summary>
public static class NewTabPage
{
    private static bool _following;
    /// <summary>The shortcuts the page draws. Empty by default, which draws no shortcut section.</summary>
    public static IReadOnlyList<NewTabShortcut> Shortcuts { get; set; } = Array.Empty<NewTabShortcut>();

    public const string Scheme = "renvenex";
    public const string Host = "nova-tab";
    public const string Url = "renvenex://nova-tab/";
    private const string Origin = "renvenex://nova-tab";

    /// <summary>The address that opens one connection.</summary>
    public static string OpenUrl(Guid connectionId) => $"{Url}abrir/{connectionId:N}";

    /// <summary>Whether <paramref name="url"/> is this address or one behind it.</summary>
    public static bool IsNewTab(string? url)
        => url is not null && url.StartsWith(Url, StringComparison.OrdinalIgnoreCase);

    /// <summary>The salutation: a morning, an afternoon and an evening at the clock's own hours.</summary>
    public static string Greeting(int hour)
        => hour switch
        {
            >= 5 and < 12 => "Bom dia",
            >= 12 and < 20 => "Boa tarde",
            _ => "Boa noite",
        };

    /// <summary>The months and weekdays are Portuguese's even when this machine's are not.</summary>
    public static readonly IReadOnlyList<string> Months =
    [
        "JAN", "FEV", "MAR", "ABR", "MAI", "JUN", "JUL", "AGO", "SET", "OUT", "NOV", "DEZ",
    ];

    public static readonly IReadOnlyList<string> Weekdays =
    [
        "Domingo", "Segunda-feira", "Terça-feira", "Quarta-feira", "Quinta-feira", "Sexta-feira", "Sábado",
    ];

    /// <summary>Whether this client wears its dark variant, which is what the start page draws from.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Keeps <see cref="IsDark"/> with the variant the application wears, and follows it while it
    /// changes.
    /// </summary>
    public static void FollowTheme()
    {
        if (_following || Avalonia.Application.Current is not { } application)
        {
            return;
        }

        _following = true;
        IsDark = application.ActualThemeVariant == ThemeVariant.Dark;
        application.ActualThemeVariantChanged += delegate
        {
            IsDark = application.ActualThemeVariant == ThemeVariant.Dark;
        };
    }

    /// <summary>The start page as it stands now, on this theme and with today's words.</summary>
    public static string RenderCurrent() => Render(new NewTabModel(IsDark, Shortcuts), DateTime.Now);

    /// <summary>
    /// The start page for a theme and the moment it is drawn. Every shortcut's text is run through
    /// <see cref="Encode"/> first.
    /// </summary>
    public static string Render(NewTabModel model, DateTime now)
    {
        System.Text.StringBuilder html = new();
        html.Append("<!doctype html><html lang=\"pt-PT\" data-theme=\"")
            .Append(model.IsDark ? "dark" : "light").Append("\"><head><meta charset=\"utf-8\">");
        html.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src ")
            .Append(Origin).Append("; font-src ").Append(Origin)
            .Append("; script-src ").Append(Origin).Append("; form-action ").Append(Origin).Append("; base-uri 'none'\">");
        html.Append("<title>Tab rápida</title><link rel=\"stylesheet\" href=\"nova-tab.css\"></head><body><main>");
        html.Append("<header><p class=\"greeting\"><span id=\"greeting\">")
            .Append(Greeting(now.Hour)).Append("</span></p>");
        html.Append("<div class=\"clock\"><span id=\"time\" class=\"time\">")
            .Append(now.ToString("HH:mm", CultureInfo.InvariantCulture)).Append("</span>");
        html.Append("<div class=\"date\"><span id=\"day\" class=\"day\">")
            .Append(now.Day.ToString("00", CultureInfo.InvariantCulture)).Append(' ').Append(Months[now.Month - 1]).Append("</span>");
        html.Append("<span id=\"weekday\" class=\"weekday\">").Append(Weekdays[(int)now.DayOfWeek]).Append("</span>");
        html.Append("<span class=\"bars\" aria-hidden=\"true\"><i></i><i></i><i></i></span></div></div></header>");
        // A GET form into the search service.
        html.Append("<form class=\"search\" action=\"ir\" method=\"get\" autocomplete=\"off\">");
        html.Append("<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/></svg>");
        html.Append("<input name=\"q\" placeholder=\"Pesquisar no Google ou escrever um endereço\"");
        // The placeholder is the whole of what a field says about itself, so the platform's speech
        // has to be told.
        html.Append(" aria-label=\"Pesquisar\"></form>");
        if (model.Shortcuts.Count > 0)
        {
            html.Append("<section class=\"shortcuts\"><h2>Atalhos</h2><ul>");
            foreach (NewTabShortcut tile in model.Shortcuts)
            {
                html.Append("<li><a href=\"").Append(Encode(tile.Href)).Append("\" title=\"")
                    .Append(Encode(tile.Tooltip)).Append("\">");
                html.Append("<span class=\"tile c").Append(tile.Colour).Append("\">").Append(Encode(tile.Initial)).Append("</span>");
                html.Append("<span class=\"name\">").Append(Encode(tile.Title)).Append("</span></a></li>");
            }

            html.Append("</ul></section>");
        }

        html.Append("</main><script src=\"nova-tab.js\"></script></body></html>");
        return html.ToString();
    }

    private static string Encode(string text) => WebUtility.HtmlEncode(text);
}
