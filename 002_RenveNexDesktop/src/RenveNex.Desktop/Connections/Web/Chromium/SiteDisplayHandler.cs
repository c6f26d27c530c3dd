/*
 * Fetches the page's chosen favicon and hands its bytes, or null, to a callback, dropping results
 * from superseded changes. Each URL change bumps a generation counter; addresses that
 * FaviconImage.FromDataUri turns into bytes are reported at once, others are downloaded through
 * the browser's request context by the nested Download client.
 */
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

public sealed class SiteDisplayHandler
{
    private readonly Action<byte[]?> _faviconLoaded;

    /// <summary>
    /// Incremented on every favicon change; the latest value identifies the only change whose
    /// result is delivered.
    /// </summary>
    private int _generation;
    private CefUrlRequest? _pending;

    public SiteDisplayHandler(Action<byte[]?> faviconLoaded)
    {
        _faviconLoaded = faviconLoaded;
    }

    public void OnFaviconUrlChange(CefBrowser browser, IList<string?> urls)
    {
        var generation = Interlocked.Increment(ref _generation);
        var address = FaviconImage.Pick(urls);
        if (address is null)
        {
            Report(generation, null);
            return;
        }

        var bytes = FaviconImage.FromDataUri(address);
        if (bytes is not null)
        {
            Report(generation, bytes);
            return;
        }

        try
        {
            var request = CefRequest.Create();
            request.Url = address;
            request.Method = "GET";
            _pending = CefUrlRequest.Create(
                request,
                new Download(data => Report(generation, data)),
                browser.GetHost().GetRequestContext());
        }
        catch (Exception)
        {
            // A request that cannot be created is reported as null, the same as no favicon.
            Report(generation, null);
        }
    }

    private void Report(int generation, byte[]? bytes)
    {
        // If change 1's download finishes after change 2 arrived, the counter is 2, so the late
        // result tagged 1 is discarded.
        if (generation != Volatile.Read(ref _generation))
            return;

        _faviconLoaded(bytes);
    }

    private sealed class Download : CefUrlRequestClient
    {
        private readonly Action<byte[]?> _done;
        private readonly MemoryStream _data = new();

        public Download(Action<byte[]?> done) => _done = done;

        protected override void OnDownloadData(CefUrlRequest request, Stream data)
        {
            // The check runs before copying, so the buffer can exceed MaxBytes by one chunk;
            // OnRequestComplete then rejects it.
            if (_data.Length <= FaviconImage.MaxBytes)
                data.CopyTo(_data);
        }

        protected override void OnRequestComplete(CefUrlRequest request)
        {
            // Null is reported on request failure, a non-200 status, or an oversized body.
            var ok = request.RequestStatus == CefUrlRequestStatus.Success &&
                     request.GetResponse()?.Status == 200 &&
                     _data.Length <= FaviconImage.MaxBytes;
            _done(ok ? _data.ToArray() : null);
        }

        protected override void OnUploadProgress(CefUrlRequest request, long current, long total)
        {
        }

        protected override void OnDownloadProgress(CefUrlRequest request, long current, long total)
        {
        }
    }
}
