using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// Ciclo de vida do browser do popup: pedidos de janela nova são entregues ao chamador e nunca
/// abrem uma janela própria; o fecho do browser é notificado.
/// </summary>
public sealed class ExtensionPopupLifeSpanHandler : BrowserLifeSpan
{
    private readonly Action<string> _openInNewTab;
    private readonly Action _closed;

    public ExtensionPopupLifeSpanHandler(Action<string> openInNewTab, Action closed)
    {
        _openInNewTab = openInNewTab;
        _closed = closed;
    }

    public override bool OnBeforePopup(string targetUrl)
    {
        // An empty target URL is dropped.
        if (!string.IsNullOrEmpty(targetUrl)) _openInNewTab(targetUrl);
        // Returning true cancels the native window in every case.
        return true;
    }

    public override void DoClose() => _closed();
}
