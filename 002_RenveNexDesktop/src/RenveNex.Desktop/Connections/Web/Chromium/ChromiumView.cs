/*
 * Hosts a CEF browser on macOS as a child of a fresh native view that is made when Avalonia asks
 * for the native control, and passes CEF's life span, load, display, key and focus callbacks
 * through small nested handler classes to this view's events and properties. A URL asked for
 * before the browser exists is kept in _pendingUrl and handed to CreateBrowser. Closing only goes
 * one way. _closing is set once and the DevTools session is disposed. Then either CefHost.Closed
 * is called at once, when there is no browser, or CEF is asked to force-close, and OnBeforeClose
 * clears _browser and raises Closed. If closing starts before OnAfterCreated, the browser is
 * closed as soon as it arrives.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// Um browser CEF dentro da janela: o <see cref="NativeControlHost"/> dá-lhe uma NSView filha e o CEF
/// cria lá a sua, que a enche. Enquanto vive está registado no <see cref="CefHost"/>, para o
/// encerramento o fechar.
/// </summary>
public sealed class ChromiumView : NativeControlHost
{
    /// <summary>
    /// The URL that CreateBrowser opens. Load changes it only while _browser is null. After that,
    /// loads go straight to the main frame.
    /// </summary>
    string _pendingUrl;
    /// <summary>
    /// The native view made in CreateNativeControlCore, or zero when this control made none.
    /// DestroyNativeControlCore compares the handle it is given with this one.
    /// </summary>
    nint _view;
    /// <summary>
    /// Set in OnAfterCreated and cleared in OnBeforeClose, so it is null both before creation and
    /// after CEF lets go of the browser. Every navigation method does nothing while it is null.
    /// </summary>
    CefBrowser? _browser;
    DevToolsSession? _devTools;
    /// <summary>
    /// Set only by CloseBrowser and never reset. Once set, it stops a new native browser, a new
    /// DevTools session and a second close.
    /// </summary>
    bool _closing;

    public ChromiumView(string initialUrl)
    {
        _pendingUrl = initialUrl;
        Address = initialUrl;
        Focusable = true;
    }

    /// <summary>
    /// RequestContext is read only once, when the browser is created. The two handlers below are
    /// read by Client each time CEF asks for them.
    /// </summary>
    public CefRequestContext? RequestContext { get; init; }
    public CefRequestHandler? RequestHandler { get; init; }
    public CefDownloadHandler? DownloadHandler { get; init; }
    /// <summary>
    /// Settable at any time, because Handlers reads it again on each popup and close callback.
    /// </summary>
    public BrowserLifeSpan? LifeSpan { get; set; }
    /// <summary>Vê cada tecla antes da página; true consome-a.</summary>
    public Func<CefKeyEvent, bool>? KeyFilter { get; init; }

    public CefBrowser? Browser => _browser;
    public bool IsBrowserInitialized => _browser != null;
    public string Address { get; private set; }
    public string? Title { get; private set; }
    public bool CanGoBack => _browser?.CanGoBack == true;
    public bool CanGoForward => _browser?.CanGoForward == true;

    /// <summary>A sessão do DevTools deste browser; null antes de o browser existir e depois de fechado.</summary>
    public DevToolsSession? DevTools => _browser == null || _closing ? null
        : _devTools is { IsDisposed: false } open ? open : _devTools = new DevToolsSession(_browser.GetHost());

    public event Action? BrowserInitialized;
    public event Action<string>? AddressChanged;
    public event Action<string>? TitleChanged;
    public event Action<bool, bool, bool>? LoadingStateChanged;
    public event Action<CefErrorCode, string>? LoadError;
    /// <summary>O documento principal acabou de carregar, com o código HTTP.</summary>
    public event Action<int>? MainFrameLoaded;
    public event Action<CefBrowser, IList<string?>>? FaviconUrlsChanged;
    public event Action? PageFocused;
    /// <summary>O CEF largou o browser.</summary>
    public event Action? Closed;

    public void Load(string url)
    {
        // Before the browser exists, the last call wins. For example, Load("a") and then Load("b")
        // before creation opens only "b".
        if (_browser == null)
            _pendingUrl = url;
        else
            _browser.GetMainFrame().LoadUrl(url);
    }

    public void Reload(bool ignoreCache)
    {
        if (ignoreCache)
            _browser?.ReloadIgnoreCache();
        else
            _browser?.Reload();
    }

    public void GoBack() => _browser?.GoBack();

    public void GoForward() => _browser?.GoForward();

    public void ExecuteScript(string code) => _browser?.GetMainFrame().ExecuteJavaScript(code, "", 0);

    public void FocusPage() => _browser?.GetHost().SetFocus(true);

    /// <summary>
    /// Opens DevTools in its own window with an empty client, default settings and a zero inspect
    /// point.
    /// </summary>
    public void ShowDevTools() => _browser?.GetHost().ShowDevTools(
        CefWindowInfo.Create(), new DevToolsClient(), new CefBrowserSettings(), new CefPoint());

    /// <summary>Fecha o browser; <see cref="Closed"/> chega quando o CEF o larga.</summary>
    public void CloseBrowser()
    {
        // Later calls return here, so the DevTools dispose and the CEF close request are each
        // issued once.
        if (_closing)
            return;
        _closing = true;
        _devTools?.Dispose();
        // With no browser, CefHost.Closed is called right away. If CreateBrowser is still in
        // flight, OnAfterCreated sees _closing and closes the new browser itself.
        if (_browser == null)
        {
            CefHost.Closed(this);
            return;
        }
        if (_view != 0)
            ObjC.TakeKeyboardFrom(_view);
        // The close finishes asynchronously: DoClose and then OnBeforeClose follow, and
        // OnBeforeClose clears _browser and raises Closed.
        _browser.GetHost().CloseBrowser(forceClose: true);
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // Falls back to the base control when not on macOS, when CEF is not running, or after
        // closing began, so no browser is created in those cases.
        if (!OperatingSystem.IsMacOS() || !CefHost.IsRunning || _closing)
            return base.CreateNativeControlCore(parent);

        // Clamped to at least 1×1 because Bounds can still be zero before layout.
        _view = ObjC.NewView(Math.Max(Bounds.Width, 1), Math.Max(Bounds.Height, 1));
        var bounds = ObjC.Bounds(_view);
        var window = CefWindowInfo.Create();
        // The child rectangle covers the whole view, at the size ObjC.Bounds reports.
        window.SetAsChild(_view, new CefRectangle(0, 0, (int)bounds.Width, (int)bounds.Height));
        // Called before CreateBrowser. It is paired with the CefHost.Closed call in CloseBrowser
        // or OnBeforeClose.
        CefHost.Opened(this);
        // Creation is asynchronous: the browser comes back in Handlers.OnAfterCreated, not from
        // this call.
        CefBrowserHost.CreateBrowser(window, new Client(this), new CefBrowserSettings(), _pendingUrl, null, RequestContext);
        return new PlatformHandle(_view, "NSView");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Handles that are not this control's view go to the base implementation.
        if (_view == 0 || control.Handle != _view)
        {
            base.DestroyNativeControlCore(control);
            return;
        }
        // CloseBrowser must run before the release, because it still uses _view to take the
        // keyboard away from it. Setting _view to zero afterwards lets a later destroy fall
        // through to the base.
        CloseBrowser();
        ObjC.Release(_view);
        _view = 0;
    }

    sealed class Client(ChromiumView owner) : CefClient
    {
        /// <summary>
        /// One handler of each kind per browser, each holding the owning view.
        /// </summary>
        readonly Handlers _handlers = new(owner);
        readonly Loads _loads = new(owner);
        readonly Display _display = new(owner);
        readonly Keys _keys = new(owner);
        readonly Focused _focus = new(owner);

        protected override CefLifeSpanHandler GetLifeSpanHandler() => _handlers;
        protected override CefLoadHandler GetLoadHandler() => _loads;
        protected override CefDisplayHandler GetDisplayHandler() => _display;
        protected override CefKeyboardHandler GetKeyboardHandler() => _keys;
        protected override CefFocusHandler GetFocusHandler() => _focus;
        protected override CefRequestHandler? GetRequestHandler() => owner.RequestHandler;
        protected override CefDownloadHandler? GetDownloadHandler() => owner.DownloadHandler;
    }

    /// <summary>
    /// A client with no handlers, used only for the DevTools window.
    /// </summary>
    sealed class DevToolsClient : CefClient;

    sealed class Handlers(ChromiumView owner) : CefLifeSpanHandler
    {
        // true cancela a janela nova; quem a pediu recebe o endereço pelo BrowserLifeSpan.
        protected override bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl,
            string targetFrameName, CefWindowOpenDisposition targetDisposition, bool userGesture)
            => owner.LifeSpan?.OnBeforePopup(targetUrl) ?? false;

        protected override void OnAfterCreated(CefBrowser browser)
        {
            // Stored first so that the browser is reachable even when closing is already under
            // way.
            owner._browser = browser;
            CefHost.Created(browser);
            ObjC.FillSuperview(browser.GetHost().GetWindowHandle());
            // Closing was requested while the browser was being created. It is closed now, and
            // BrowserInitialized is never raised.
            if (owner._closing)
            {
                browser.GetHost().CloseBrowser(forceClose: true);
                return;
            }
            owner.BrowserInitialized?.Invoke();
        }

        protected override bool DoClose(CefBrowser browser)
        {
            owner.LifeSpan?.DoClose();
            // Returning false lets CEF carry on with its normal close.
            return false;
        }

        protected override void OnBeforeClose(CefBrowser browser)
        {
            // Clears the browser and raises Closed only after the CefHost bookkeeping for both the
            // browser and the view.
            CefHost.Destroyed(browser);
            CefHost.Closed(owner);
            owner._browser = null;
            owner.Closed?.Invoke();
        }
    }

    sealed class Loads(ChromiumView owner) : CefLoadHandler
    {
        protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
            => owner.LoadingStateChanged?.Invoke(isLoading, canGoBack, canGoForward);

        protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
        {
            // Only the main document reports its HTTP status. Subframe loads are ignored.
            if (frame.IsMain)
                owner.MainFrameLoaded?.Invoke(httpStatusCode);
        }

        // ERR_ABORTED é uma navegação cancelada de propósito (OnBeforeBrowse, outra navegação), não uma falha.
        protected override void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText,
            string failedUrl)
        {
            if (frame.IsMain && errorCode != CefErrorCode.Aborted)
                owner.LoadError?.Invoke(errorCode, failedUrl);
        }
    }

    sealed class Display(ChromiumView owner) : CefDisplayHandler
    {
        protected override void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
        {
            // Address changes in subframes leave Address unchanged.
            if (!frame.IsMain)
                return;
            owner.Address = url;
            owner.AddressChanged?.Invoke(url);
        }

        protected override void OnTitleChange(CefBrowser browser, string title)
        {
            // Title is updated before the event, so handlers can read it from the view.
            owner.Title = title;
            owner.TitleChanged?.Invoke(title);
        }

        protected override void OnFaviconUrlChange(CefBrowser browser, string[] iconUrls)
            => owner.FaviconUrlsChanged?.Invoke(browser, iconUrls);
    }

    sealed class Keys(ChromiumView owner) : CefKeyboardHandler
    {
        protected override bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, nint osEvent,
            out bool isKeyboardShortcut)
        {
            // Never reported as a shortcut. Returning true from KeyFilter stops the page from
            // seeing the key.
            isKeyboardShortcut = false;
            return owner.KeyFilter?.Invoke(keyEvent) ?? false;
        }
    }

    sealed class Focused(ChromiumView owner) : CefFocusHandler
    {
        protected override void OnGotFocus(CefBrowser browser) => owner.PageFocused?.Invoke();
    }
}
