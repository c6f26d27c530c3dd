using CefSharp;
using CefSharp.Handler;

namespace RenveNex.App.Connections.Web;

// Aceita os downloads e pergunta onde guardar.
public sealed class SiteDownloadHandler : DownloadHandler
{
    /// <summary>
    /// Every download is allowed, whatever the address or method.
    /// </summary>
    protected override bool CanDownload(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        string url,
        string requestMethod) => true;

    // Sem caminho e com diálogo: o utilizador escolhe o destino.
    protected override bool OnBeforeDownload(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        DownloadItem downloadItem,
        IBeforeDownloadCallback callback)
    {
        // The callback is used once and disposed straight away; it is not kept.
        using (callback)
        {
            callback.Continue("", showDialog: true);
        }

        return true;
    }
}
