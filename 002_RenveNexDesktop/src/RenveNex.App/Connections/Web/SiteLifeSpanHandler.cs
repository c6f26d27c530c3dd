/*
 * Turns page popups into calls to the new-tab callback given at construction and stops CEF from
 * opening its own popup window; popup windows CEF creates anyway get the application icon.
 */
using CefSharp;
using CefSharp.Handler;
using RenveNex.App.Connections.Web.NewTab;

namespace RenveNex.App.Connections.Web;

// Os popups abrem numa aba nova em vez de numa janela própria.
public sealed class SiteLifeSpanHandler : LifeSpanHandler
{
    private readonly Action<string> _openInNewTab;

    public SiteLifeSpanHandler(Action<string> openInNewTab) => _openInNewTab = openInNewTab;

    // As janelas popup criadas pelo CEF recebem o ícone da aplicação.
    protected override void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {
        if (browser.IsPopup)
            RenveNex.App.Services.NativeWindowIcon.Apply(browser.GetHost().GetWindowHandle());
    }

    protected override bool OnBeforePopup(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame? frame,
        string? targetUrl,
        string? targetFrameName,
        WindowOpenDisposition targetDisposition,
        bool userGesture,
        IPopupFeatures popupFeatures,
        IWindowInfo windowInfo,
        IBrowserSettings browserSettings,
        ref bool noJavascriptAccess,
        out IWebBrowser? newBrowser)
    {
        // No browser is supplied because the popup never proceeds.
        newBrowser = null;
        // Returning true cancels the popup, so a new-tab page target is simply dropped.
        if (NewTabPage.IsNewTab(targetUrl)) return true;
        if (!string.IsNullOrEmpty(targetUrl))
        {
            _openInNewTab(targetUrl);
        }

        // Returning true always cancels CEF's window; a null or empty target opens nothing.
        return true;
    }
}
