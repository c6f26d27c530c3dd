/*
 * Handles a browser's requests for the shell through CefSharp's request hooks. Main-frame GET
 * navigations first pass through NewTabRequest, which can redirect the navigation, open a
 * connection or refuse it. When ClearOnNavigate is set, each http or https navigation is
 * cancelled, the cache is cleared, and the same address is opened again. On that second pass
 * _resumeUrl, guarded by _gate, lets the navigation through once. For each resource, a per-request
 * handler can cancel the request or rewrite its headers, and for the top document it raises
 * DocumentLoaded with selected response headers.
 */
using RenveNex.App.Connections.Web.NewTab;
using RenveNex.Core.Model;
using RenveNex.Core.Web;
using CefSharp;
using CefSharp.Handler;

namespace RenveNex.App.Connections.Web;

/// <summary>Everything a page asks of the shell,</summary>
public sealed class SiteRequestHandler : RequestHandler
{
    /// <summary>
    /// The options are read again on every request, so a change takes effect from the next
    /// navigation.
    /// </summary>
    private readonly Func<CacheOptions> _options;
    private readonly Func<bool> _ignoreCertificateErrors;
    private readonly Func<string, Task> _clearAll;
    private readonly Action<string> _navigateInstead;
    /// <summary>
    /// _resumeUrl is written after an await and read in OnBeforeBrowse, which can run on different
    /// threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Only one address is held here, so a second clear that finishes first overwrites the pending
    /// one.
    /// </summary>
    private string? _resumeUrl;

    public SiteRequestHandler(
        Func<CacheOptions> options,
        Func<bool> ignoreCertificateErrors,
        Func<string, Task> clearAll,
        Action<string> navigateInstead)
    {
        _options = options;
        _ignoreCertificateErrors = ignoreCertificateErrors;
        _clearAll = clearAll;
        _navigateInstead = navigateInstead;
    }

    /// <summary>Raised once per top frame, with its answer as the server gave it.</summary>
    public event Action<DocumentResponse>? DocumentLoaded;

    /// <summary>Raised when the new tab page asks for a saved connection to be opened.</summary>
    public event Action<Guid>? OpenConnectionRequested;

    protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
    {
        // Returning false lets the navigation proceed untouched, and returning true cancels it.
        // Subframes and redirects are never intercepted.
        if (!frame.IsMain || isRedirect)
        {
            return false;
        }
        // A navigation is re-issued by its address alone, so a method other than GET could not be
        // repeated that way and is left alone.
        if (!HttpMethod.Get.Method.Equals(request.Method, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var target = request.Url;
        var retargeted = NewTabRequest.Interpret(target, frame.Url);
        // Each of the three handled steps cancels this navigation. Any other step falls through to
        // the cache handling below.
        switch (retargeted.Step)
        {
            case NewTabStep.Go:
                _navigateInstead(retargeted.Url);
                return true;
            case NewTabStep.Open:
                OpenConnectionRequested?.Invoke(retargeted.ConnectionId);
                return true;
            case NewTabStep.Refuse:
                return true;
        }
        // Uri.UriSchemeHttp is "http", so this prefix admits both http and https. Other schemes
        // proceed without clearing.
        if (!target.StartsWith(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        lock (_gate)
        {
            // This is the second pass after ClearThenResumeAsync. The field is emptied so that a
            // later visit to the same address is cleared again.
            if (_resumeUrl == target)
            {
                _resumeUrl = null;
                return false;
            }
        }
        if (!_options().ClearOnNavigate)
        {
            return false;
        }
        // The task is not awaited. The navigation is cancelled now and restarted once clearing
        // ends.
        _ = ClearThenResumeAsync(target);
        return true;
    }

    private async Task ClearThenResumeAsync(string url)
    {
        try
        {
            // A failed clear is ignored so that the page still opens.
            await _clearAll(url);
        }
        catch (Exception)
        {
        }
        // The address is recorded before navigating, so the re-entrant OnBeforeBrowse already sees
        // it.
        lock (_gate)
        {
            _resumeUrl = url;
        }
        _navigateInstead(url);
    }

    protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
    {
        // Google addresses are never let past a certificate error, whatever the setting.
        if (WebSearch.IsGoogle(requestUrl))
        {
            return false;
        }
        if (!_ignoreCertificateErrors())
        {
            return false;
        }
        using (callback)
        {
            // Continue(true) accepts the certificate. The callback is disposed once it has
            // answered.
            callback.Continue(true);
        }
        return true;
    }

    protected override IResourceRequestHandler GetResourceRequestHandler(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
        bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
    {
        // A new handler is made per request so that it keeps that request's navigation flag and
        // initiator.
        return new ResourceHandler(this, isNavigation, requestInitiator);
    }

    private sealed class ResourceHandler : ResourceRequestHandler
    {
        private readonly SiteRequestHandler _owner;
        private readonly bool _isNavigation;
        private readonly string? _requestInitiator;

        public ResourceHandler(SiteRequestHandler owner, bool isNavigation, string? requestInitiator)
        {
            _owner = owner;
            _isNavigation = isNavigation;
            _requestInitiator = requestInitiator;
        }

        protected override CefReturnValue OnBeforeResourceLoad(
            IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            var options = _owner._options();
            if (RequestPolicy.ShouldCancel(Kind(request.ResourceType), options))
            {
                return CefReturnValue.Cancel;
            }
            // The headers are copied into a case-insensitive dictionary, changed by RequestPolicy,
            // and then assigned back as a whole collection.
            if (RequestPolicy.SendsNoCacheHeaders(options, _isNavigation, request.Url, _requestInitiator))
            {
                request.Headers = ToCollection(
                    RequestPolicy.ApplyHeaders(FromCollection(request.Headers), options));
            }
            return CefReturnValue.Continue;
        }

        protected override bool OnResourceResponse(
            IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            // Only the top-level document's response is reported, not its subresources.
            if (_isNavigation && frame.IsMain && request.ResourceType == ResourceType.MainFrame)
            {
                // The cache status is the first non-empty value of X-Cache, CF-Cache-Status,
                // X-Cache-Status and X-Varnish-Cache, tried in that order.
                _owner.DocumentLoaded?.Invoke(new DocumentResponse(
                    response.StatusCode,
                    Header(response, "Cache-Control"), Header(response, "Age"),
                    Header(response, "X-Cache")
                        ?? Header(response, "CF-Cache-Status")
                        ?? Header(response, "X-Cache-Status")
                        ?? Header(response, "X-Varnish-Cache"),
                    Header(response, "Server")));
            }
            // Returning false leaves the response as it is.
            return false;
        }

        private static string? Header(IResponse response, string name)
        {
            var value = response.GetHeaderByName(name);
            // An empty value counts as missing, so the ?? chain moves on to the next header.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static RequestKind Kind(ResourceType type) => type switch
        {
            ResourceType.MainFrame => RequestKind.Document,
            ResourceType.ServiceWorker => RequestKind.ServiceWorker,
            ResourceType.Prefetch => RequestKind.Prefetch,
            _ => RequestKind.Other,
        };

        private static Dictionary<string, string> FromCollection(System.Collections.Specialized.NameValueCollection headers)
        {
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in headers.AllKeys)
            {
                // A name with several values yields them joined into one string. Null keys and
                // null values are skipped.
                if (key is not null && headers[key] is { } value)
                {
                    dictionary[key] = value;
                }
            }
            return dictionary;
        }

        private static System.Collections.Specialized.NameValueCollection ToCollection(
            IReadOnlyDictionary<string, string> headers)
        {
            var collection = new System.Collections.Specialized.NameValueCollection();
            foreach (var (name, value) in headers)
            {
                collection.Add(name, value);
            }
            return collection;
        }
    }
}
