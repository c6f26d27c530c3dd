// Stand-in for Xilium.CefGlue (CEF runtime). The handler classes the program derives from, with the
// members it overrides. Without Chromium nothing ever calls them.
namespace Xilium.CefGlue;

public abstract class CefClient
{
    protected virtual CefLifeSpanHandler? GetLifeSpanHandler() => null;
    protected virtual CefLoadHandler? GetLoadHandler() => null;
    protected virtual CefDisplayHandler? GetDisplayHandler() => null;
    protected virtual CefKeyboardHandler? GetKeyboardHandler() => null;
    protected virtual CefFocusHandler? GetFocusHandler() => null;
    protected virtual CefRequestHandler? GetRequestHandler() => null;
    protected virtual CefDownloadHandler? GetDownloadHandler() => null;
}

public abstract class CefLifeSpanHandler
{
    /// <summary>
    /// Takes only six arguments here. CefGlue's OnBeforePopup also passes the popup features,
    /// window info, client, browser settings, extra info and a no-JavaScript-access flag for the
    /// new popup.
    /// </summary>
    protected virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName,
        CefWindowOpenDisposition targetDisposition, bool userGesture) => false;
    protected virtual void OnAfterCreated(CefBrowser browser) { }
    protected virtual bool DoClose(CefBrowser browser) => false;
    protected virtual void OnBeforeClose(CefBrowser browser) { }
}

public abstract class CefLoadHandler
{
    protected virtual void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward) { }
    protected virtual void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode) { }
    protected virtual void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText,
        string failedUrl) { }
}

public abstract class CefDisplayHandler
{
    protected virtual void OnAddressChange(CefBrowser browser, CefFrame frame, string url) { }
    protected virtual void OnTitleChange(CefBrowser browser, string title) { }
    protected virtual void OnFaviconUrlChange(CefBrowser browser, string[] iconUrls) { }
}

public abstract class CefKeyboardHandler
{
    protected virtual bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, nint osEvent,
        out bool isKeyboardShortcut)
    {
        isKeyboardShortcut = false;
        return false;
    }
}

public abstract class CefFocusHandler
{
    protected virtual void OnGotFocus(CefBrowser browser) { }
}

public abstract class CefRequestHandler
{
    protected virtual bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool userGesture,
        bool isRedirect) => false;
    protected virtual bool OnCertificateError(CefBrowser browser, CefErrorCode certError, string requestUrl,
        CefSslInfo sslInfo, CefCallback callback) => false;
    protected virtual CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
        CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        => null;
}

public abstract class CefResourceRequestHandler
{
    protected virtual CefCookieAccessFilter? GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request)
        => null;
    protected virtual CefReturnValue OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request,
        CefCallback callback) => CefReturnValue.Continue;
    protected virtual bool OnResourceResponse(CefBrowser browser, CefFrame frame, CefRequest request,
        CefResponse response) => false;
}

/// <summary>
/// Declares no members here, unlike CefGlue, where a cookie access filter has CanSendCookie and
/// CanSaveCookie callbacks.
/// </summary>
public abstract class CefCookieAccessFilter;

public abstract class CefRequestContextHandler
{
    protected virtual void OnRequestContextInitialized(CefRequestContext requestContext) { }
    protected virtual CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
        CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        => null;
}

public abstract class CefDownloadHandler
{
    protected virtual bool CanDownload(CefBrowser browser, string url, string requestMethod) => true;
    protected abstract bool OnBeforeDownload(CefBrowser browser, CefDownloadItem downloadItem, string suggestedName,
        CefBeforeDownloadCallback callback);
}

public abstract class CefSchemeHandlerFactory
{
    protected abstract CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request);
}

public abstract class CefResourceHandler
{
    protected abstract bool Open(CefRequest request, out bool handleRequest, CefCallback callback);
    protected abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string? redirectUrl);
    protected abstract bool Skip(long bytesToSkip, out long bytesSkipped, CefResourceSkipCallback callback);
    protected abstract bool Read(Stream response, int bytesToRead, out int bytesRead, CefResourceReadCallback callback);
    protected abstract void Cancel();
}

public abstract class CefUrlRequestClient
{
    protected abstract void OnRequestComplete(CefUrlRequest request);
    protected abstract void OnUploadProgress(CefUrlRequest request, long current, long total);
    protected abstract void OnDownloadProgress(CefUrlRequest request, long current, long total);
    protected abstract void OnDownloadData(CefUrlRequest request, Stream data);
}

public abstract class CefCookieVisitor
{
    protected abstract bool Visit(CefCookie cookie, int count, int total, out bool delete);
    protected virtual void Dispose(bool disposing) { }
}

/// <summary>
/// Empty here, whereas CefGlue's set-cookie callback has an OnComplete that reports whether the
/// cookie was set.
/// </summary>
public abstract class CefSetCookieCallback;

public abstract class CefCompletionCallback
{
    protected abstract void OnComplete();
}

public abstract class CefDevToolsMessageObserver
{
    protected virtual void OnDevToolsMethodResult(CefBrowser browser, int messageId, bool success, nint result,
        int resultSize) { }
    protected virtual void OnDevToolsEvent(CefBrowser browser, string method, nint parameters, int parametersSize) { }
}
