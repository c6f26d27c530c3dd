using CefSharp;
using CefSharp.Handler;

namespace RenveNex.App.Connections.Web;

// Só trata da mudança de ícone do site.
public sealed class SiteDisplayHandler : DisplayHandler
{
    private readonly Action<byte[]?> _faviconLoaded;
    private int _generation;
    // Mantém vivo o pedido do ícone em curso.
    private IUrlRequest? _pending;

    public SiteDisplayHandler(Action<byte[]?> faviconLoaded) => _faviconLoaded = faviconLoaded;

    protected override void OnFaviconUrlChange(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IList<string> urls)
    {
        // Each icon change takes a new generation, so late results from older requests, inline or
        // downloaded, are dropped by Show.
        var generation = Interlocked.Increment(ref _generation);
        var picked = FaviconImage.Pick(urls);
        if (picked == null)
        {
            Show(null);
            return;
        }

        var inline = FaviconImage.FromDataUri(picked);
        if (inline != null)
        {
            Show(inline);
            return;
        }

        try
        {
            var request = Request.Create();
            request.Url = picked;
            request.Method = "GET";
            // Replacing the reference lets the previous request go; any result it still reports is
            // ignored by the generation check.
            _pending = new UrlRequest(request, new Download(Show), browser.GetHost().RequestContext);
        }
        catch (Exception)
        {
            Show(null);
        }

        // Só entrega se nenhuma mudança de ícone mais recente chegou entretanto.
        void Show(byte[]? bytes)
        {
            if (generation != Volatile.Read(ref _generation)) return;
            _faviconLoaded(bytes);
        }
    }

    // Junta o corpo da resposta até ao limite e entrega-o no fim, ou nulo se o pedido falhou.
    private sealed class Download(Action<byte[]?> done) : UrlRequestClient
    {
        /// <summary>
        /// 256 KiB.
        /// </summary>
        private const long MaxBytes = 262144;

        private readonly MemoryStream _data = new();

        protected override void OnDownloadData(IUrlRequest request, Stream data)
        {
            // Once past the limit, further chunks are skipped; completion then rejects the body
            // instead of delivering a cut-off image.
            if (_data.Length > MaxBytes) return;
            data.CopyTo(_data);
        }

        protected override void OnRequestComplete(IUrlRequest request)
        {
            // Only a successful request with HTTP 200 and a body within the limit is delivered;
            // anything else yields null.
            var downloaded = request.RequestStatus == UrlRequestStatus.Success && request.Response?.StatusCode == 200
                && _data.Length <= MaxBytes;
            done(downloaded ? _data.ToArray() : null);
        }
    }
}
