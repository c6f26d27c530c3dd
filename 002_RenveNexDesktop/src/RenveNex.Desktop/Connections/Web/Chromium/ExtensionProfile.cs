/*
 * Provides one CEF request context for the extension, created on first use and then reused. Its
 * cache lives in an "_extension" folder under the profiles directory, and it keeps session
 * cookies. Its handler sets two preferences once the context initializes, and it supplies no
 * resource request handler.
 */
using RenveNex.Core.Storage;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// Perfil só para a extensão: cookies, IndexedDB e service-worker store estáveis entre aberturas.
/// </summary>
public static class ExtensionProfile
{
    private static CefRequestContext? _context;

    /// <summary>
    /// ExtensionPopover also passes this folder to ExtensionFreshness to store the extension's
    /// fingerprint.
    /// </summary>
    public static string Folder => Path.Combine(AppPaths.ProfilesDirectory, "_extension");

    public static CefRequestContext Context
    {
        get
        {
            // Created on the first read of Context and returned unchanged after that.
            _context ??= CefRequestContext.CreateContext(new CefRequestContextSettings
            {
                CachePath = Folder,
                PersistSessionCookies = true,
                AcceptLanguageList = "pt-PT,pt,en",
            }, new ContextHandler());
            return _context;
        }
    }

    private sealed class ContextHandler : CefRequestContextHandler
    {
        protected override void OnRequestContextInitialized(CefRequestContext requestContext)
        {
            // The results of SetPreference are discarded, so a rejected preference goes unnoticed.
            requestContext.SetPreference("extensions.ui.developer_mode",
                SiteProfile.Value(true), out _);
            requestContext.SetPreference("net.network_prediction_options",
                SiteProfile.Value(2), out _);
        }

        protected override CefResourceRequestHandler? GetResourceRequestHandler(
            CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation,
            bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Returning null leaves every request to CEF's default handling.
            return null;
        }
    }
}
