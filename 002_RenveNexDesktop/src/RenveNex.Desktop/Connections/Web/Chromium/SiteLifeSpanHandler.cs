/*
 * Cancels every popup by returning true, handing its URL to the open-in-new-tab callback unless it
 * is empty or is the new-tab page itself.
 */
using RenveNex.Desktop.Connections.Web.NewTab;

namespace RenveNex.Desktop.Connections.Web.Chromium;

public sealed class SiteLifeSpanHandler : BrowserLifeSpan
{
    private readonly Action<string> _openInNewTab;

    public SiteLifeSpanHandler(Action<string> openInNewTab) => _openInNewTab = openInNewTab;

    public override bool OnBeforePopup(string targetUrl)
    {
        if (NewTabPage.IsNewTab(targetUrl))
            return true;

        if (string.IsNullOrEmpty(targetUrl))
            return true;

        _openInNewTab(targetUrl);
        return true;
    }
}
