using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using RenveNex.Core.Model;
using RenveNex.Core.Web;
using RenveNex.Desktop.Connections.Web.NewTab;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// O que acontece a cada pedido: navegações da página nova, limpeza antes de navegar,
/// recursos cancelados e cabeçalhos de cache segundo a política, e a resposta do
/// documento principal relatada à barra.
/// </summary>
public sealed class SiteRequestHandler(
    Func<CacheOptions> options,
    Func<bool> ignoreCertificateErrors,
    Func<string, Task> clearAll,
    Action<string> navigateInstead) : CefRequestHandler
{
    private readonly Func<CacheOptions> _options = options;
    private readonly Func<bool> _ignoreCertificateErrors = ignoreCertificateErrors;
    private readonly Func<string, Task> _clearAll = clearAll;

    /// Navega para outro URL em vez do pedido em curso.
    private readonly Action<string> _navigateInstead = navigateInstead;

    /// URL que, depois de os dados terem sido apagados, segue sem nova limpeza.
    private string? _resumeUrl;

    /// Protege `_resumeUrl`.
    private readonly object _gate = new();

    /// Resposta do documento principal, com o que o servidor disse sobre a cache.
    public event Action<DocumentResponse>? DocumentLoaded;

    /// Uma página pediu para abrir outra ligação guardada.
    public event Action<Guid>? OpenConnectionRequested;

    protected override bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request,
        bool userGesture, bool isRedirect)
    {
        // Só o documento principal: um iframe de anúncio não pode mandar no destino
        // do browser.
        if (!frame.IsMain || isRedirect || !string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase)) return false;

        string url = request.Url;
        var decision = NewTabRequest.Interpret(url, frame.Url);
        switch (decision.Step)
        {
            case NewTabStep.Go:
                _navigateInstead(decision.Url!);
                return true;
            case NewTabStep.Open:
                OpenConnectionRequested?.Invoke(decision.ConnectionId);
                return true;
            case NewTabStep.Refuse:
                return true;
        }

        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return false;

        bool resumed = false;
        lock (_gate)
        {
            if (_resumeUrl == url)
            {
                // Consome-se aqui: uma segunda visita ao mesmo URL volta a limpar.
                _resumeUrl = null;
                resumed = true;
            }
        }

        if (resumed) return false;

        if (_options().ClearOnNavigate)
        {
            _ = ClearThenResumeAsync(url);
            return true;
        }
        return false;
    }

    private async Task ClearThenResumeAsync(string url)
    {
        try { await _clearAll(url); }
        catch (Exception) { /* falhou ao apagar: a página segue na mesma */ }
        lock (_gate) _resumeUrl = url;
        _navigateInstead(url);
    }

    protected override bool OnCertificateError(CefBrowser browser, CefErrorCode certError, string requestUrl,
        CefSslInfo sslInfo, CefCallback callback)
    {
        // O Google nunca passa com um certificado inválido, mesmo quando a ligação os tolera.
        if (WebSearch.IsGoogle(requestUrl)) return false;
        if (!_ignoreCertificateErrors()) return false;
        callback.Continue();
        return true;
    }

    protected override CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
        CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        => new ResourceHandler(this, isNavigation, requestInitiator);

    private sealed class ResourceHandler(SiteRequestHandler owner, bool isNavigation, string requestInitiator)
        : CefResourceRequestHandler
    {
        // Os cookies não são decididos aqui.
        protected override CefCookieAccessFilter? GetCookieAccessFilter(CefBrowser browser, CefFrame frame,
            CefRequest request) => null;

        protected override CefReturnValue OnBeforeResourceLoad(CefBrowser browser, CefFrame frame,
            CefRequest request, CefCallback callback)
        {
            var opts = owner._options();

            if (RequestPolicy.ShouldCancel(KindOf(request.ResourceType), opts))
                return CefReturnValue.Cancel;
            if (HeadersFor(request.GetHeaderMap(), opts, isNavigation, request.Url, requestInitiator) is { } changed)
                request.SetHeaderMap(changed);
            return CefReturnValue.Continue;
        }

        protected override bool OnResourceResponse(CefBrowser browser, CefFrame frame, CefRequest request,
            CefResponse response)
        {
            // Os recursos da página não são documentos: sem pedido de navegação principal não há nada a relatar.
            if (!isNavigation || frame is not { IsMain: true } || request.ResourceType != CefResourceType.MainFrame) return false;

            owner.DocumentLoaded?.Invoke(new DocumentResponse(
                response.Status,
                Header(response, "Cache-Control"),
                Header(response, "Age"),
                Header(response, "X-Cache") ?? Header(response, "CF-Cache-Status")
                    ?? Header(response, "X-Cache-Status") ?? Header(response, "X-Varnish-Cache"),
                Header(response, "Server")));
            return false;
        }

        private static string? Header(CefResponse response, string name)
            => response.GetHeaderByName(name) is { Length: > 0 } value ? value : null;
    }

    public static RequestKind KindOf(CefResourceType type) => type switch
    {
        CefResourceType.MainFrame => RequestKind.Document,
        CefResourceType.ServiceWorker => RequestKind.ServiceWorker,
        CefResourceType.Prefetch => RequestKind.Prefetch,
        _ => RequestKind.SubResource,
    };

    /// Os cabeçalhos deste pedido, ou `null` quando não há nada a mudar.
    public static NameValueCollection? HeadersFor(NameValueCollection headers, CacheOptions options,
        bool isNavigation, string url, string? initiator)
    {
        if (!RequestPolicy.SendsNoCacheHeaders(options, isNavigation, url, initiator)) return null;

        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string? key in headers.AllKeys)
        {
            if (key is null || headers[key] is not { } value) continue;
            current[key] = value;
        }

        var changed = new NameValueCollection();
        foreach (var (key, value) in RequestPolicy.ApplyHeaders(current, options)) changed.Add(key, value);
        return changed;
    }
}
