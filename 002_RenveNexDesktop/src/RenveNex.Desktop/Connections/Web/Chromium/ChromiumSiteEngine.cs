/*
 * Pairs one ChromiumView with one SiteProfile and exposes them as an ISiteEngine. The constructor
 * builds the profile first, because its Context becomes the view's request context, then attaches
 * the request, download, popup and display handlers. Events from those handlers and from the
 * profile are re-posted to the Avalonia UI thread, while the view's own events are forwarded as
 * they arrive. Cache and storage commands go through the DevTools protocol and are skipped when no
 * DevTools session exists. Dispose closes the browser and releases the profile only after the
 * browser reports Closed, or at once if it never initialised.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// A <see cref="ChromiumView"/> together with the site profile its request context is built from.
/// <para/>
/// Disposing it closes the browser and then releases the profile.
/// </summary>
public sealed class ChromiumSiteEngine : ISiteEngine, IDisposable
{
    /// <summary>
    /// Owns the request context and proxy the view uses, so it must outlive the browser and is
    /// released last in Dispose.
    /// </summary>
    readonly SiteProfile _profile;
    readonly ChromiumView _browser;
    /// <summary>
    /// Null unless an unpacked extension with a popup URL is current when the engine is built.
    /// </summary>
    readonly ExtensionPageAgent _pageAgent;
    /// <summary>
    /// Set once by Dispose and read by IsReady, Page and the posted load-finished callback.
    /// </summary>
    bool _disposed;

    public ChromiumSiteEngine(SiteEngineOptions options)
    {
        _profile = new SiteProfile(options.Connection, ProfilePaths.Default());

        // Certificate handling is passed as a delegate, so the handler reads the connection's
        // setting each time it asks rather than a value captured now.
        var requestHandler = new SiteRequestHandler(options.Options,
            ignoreCertificateErrors: () => options.Connection.Web.IgnoreCertificateErrors,
            clearAll: options.ClearAll,
            navigateInstead: options.NavigateInstead);

        // These events may be raised off the UI thread, so each is re-posted to the UI thread
        // before it is forwarded.
        requestHandler.DocumentLoaded += response => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => DocumentLoaded?.Invoke(response),
            Avalonia.Threading.DispatcherPriority.Default);

        requestHandler.OpenConnectionRequested += id => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => OpenConnectionRequested?.Invoke(id),
            Avalonia.Threading.DispatcherPriority.Default);

        _profile.Proxy.Connected += connection => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => Connected?.Invoke(connection),
            Avalonia.Threading.DispatcherPriority.Default);

        _profile.PasskeyRefused += refused => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => PasskeyRefused?.Invoke(refused),
            Avalonia.Threading.DispatcherPriority.Default);

        // The favicon URLs come from FaviconUrlsChanged, wired below; the bytes it fetches are
        // posted to the UI thread before FaviconLoaded is raised.
        var display = new SiteDisplayHandler(bytes => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => FaviconLoaded?.Invoke(bytes),
            Avalonia.Threading.DispatcherPriority.Default));

        // The download handler's lambda reads _browser only when it is called, after this
        // initializer has assigned the field.
        _browser = new ChromiumView("about:blank")
        {
            RequestContext = _profile.Context,
            RequestHandler = requestHandler,
            DownloadHandler = new SiteDownloadHandler(() => TopLevel.GetTopLevel(_browser)),

            // Popup requests are forwarded as PopupRequested.
            LifeSpan = new SiteLifeSpanHandler(url => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => PopupRequested?.Invoke(url),
                Avalonia.Threading.DispatcherPriority.Default)),

            KeyFilter = OnKey,
        };

        _browser.FaviconUrlsChanged += display.OnFaviconUrlChange;

        // Unlike the handler events above, these are forwarded on whatever thread the view raises
        // them.
        _browser.BrowserInitialized += () => Ready?.Invoke();
        _browser.AddressChanged += address => AddressChanged?.Invoke(address);
        _browser.TitleChanged += _ => TitleChanged?.Invoke();
        _browser.LoadingStateChanged += OnLoadingStateChanged;
        // The error code reaches LoadFailed as its enum name, for example a value printed by
        // ToString rather than a number.
        _browser.LoadError += (code, url) => LoadFailed?.Invoke(code.ToString(), url);

        _browser.PageFocused += () => PageFocused?.Invoke();

        // Both a current unpacked extension and a non-null PopupUrl are required; otherwise
        // _pageAgent stays null and Page returns null.
        if (UnpackedExtension.Current is { PopupUrl: not null } extension)
        {
            _pageAgent = new ExtensionPageAgent(_browser, extension.Folder);

            _ = ExtensionProfile.Context;
        }
    }

    /// <inheritdoc />
    public Control View => _browser;

    /// <inheritdoc />
    public bool IsReady => !_disposed && _browser.IsBrowserInitialized;

    /// <inheritdoc />
    public string? Address => _browser.Address;

    /// <inheritdoc />
    public string? Title => _browser.Title;

    /// <summary>
    /// Why the proxy the user asked for is not the one in use, for the UI to show.
    /// </summary>
    public string? ProxyError => _profile.ProxyError;

    /// <summary>
    /// Why no gateway authenticated the connection, when none did.
    /// </summary>
    public string? PasskeyError => _profile.PasskeyError;

    /// <summary>
    /// null after Dispose, so a torn-down agent is invisible rather than half-working.
    /// </summary>
    public IExtensionPage? Page => _disposed ? null : _pageAgent;

    public event Action? Ready;
    public event Action<string>? AddressChanged;
    public event Action? TitleChanged;
    public event Action<bool, bool, bool>? LoadingStateChanged;
    public event Action<string, string>? LoadFailed;
    public event Action<DocumentResponse>? DocumentLoaded;
    public event Action<ProxyConnection>? Connected;
    public event Action<string>? PasskeyRefused;
    public event Action<byte[]>? FaviconLoaded;
    public event Action<string>? PopupRequested;
    public event Action<Guid>? OpenConnectionRequested;
    public event Action<KeyEventArgs, bool>? KeyPressed;
    public event Action? PageFocused;

    /// <inheritdoc />
    public void Load(string url) => _browser.Load(url);

    public void Reload(bool ignoreCache) => _browser.Reload(ignoreCache);

    /// <summary>
    /// With no history entry in that direction, Back and Forward do nothing.
    /// </summary>
    public void Back()
    {
        if (_browser.CanGoBack)
        {
            _browser.GoBack();
        }
    }

    public void Forward()
    {
        if (_browser.CanGoForward)
        {
            _browser.GoForward();
        }
    }

    /// <inheritdoc />
    public void ShowDevTools() => _browser.ShowDevTools();

    /// <inheritdoc />
    public void FocusPage() => _browser.FocusPage();

    /// <inheritdoc />
    public async Task ApplyCacheOptionsAsync(CacheOptions options)
    {
        // Without a DevTools session nothing is applied and the task completes at once.
        if (_browser.DevTools is not { } devTools)
        {
            return;
        }

        // Each call is awaited in turn, so the Network domain is enabled before the cache and
        // service-worker settings are sent.
        await devTools.CallAsync("Network.enable");
        await devTools.CallAsync("Network.setCacheDisabled",
            new { cacheDisabled = options.DisableHttpCache });
        await devTools.CallAsync("Network.setBypassServiceWorker",
            new { bypass = options.BypassServiceWorkers });
    }

    /// <inheritdoc />
    public async Task ClearStorageAsync(string? url)
    {
        if (_browser.DevTools is not { } devTools)
        {
            return;
        }

        await devTools.CallAsync("Network.enable");
        await devTools.CallAsync("Network.clearBrowserCache");
        await devTools.CallAsync("Network.clearBrowserCookies");
        await devTools.CallAsync("Storage.clearDataForOrigin",
            new { origin = OriginOf(url) ?? "*", storageTypes = "all" });
    }

    /// <inheritdoc />
    public void UseRules(IEnumerable<HostOverride> rules) => _profile.UseRules(rules);

    /// <inheritdoc />
    public Task CloseAllConnectionsAsync()
    {
        // The task finishes when CEF calls OnComplete on the callback passed to
        // CloseAllConnections.
        var completion = new Completion();
        _profile.Context.CloseAllConnections(completion);
        return completion.Task;
    }

    internal sealed class Completion : CefCompletionCallback
    {
        /// <summary>
        /// Continuations are queued rather than run inside OnComplete, which keeps awaiting code
        /// off CEF's calling thread.
        /// </summary>
        readonly TaskCompletionSource _done = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Completes on CEF's own thread; continuations run asynchronously.
        /// </summary>
        public Task Task => _done.Task;

        /// <summary>
        /// TrySetResult means a second OnComplete is ignored rather than throwing.
        /// </summary>
        protected override void OnComplete() => _done.TrySetResult();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before teardown so a repeated Dispose returns early and a callback already posted by
        // OnLoadingStateChanged returns without acting.
        _disposed = true;

        _pageAgent?.Dispose();
        _browser.CloseBrowser();

        // An initialised browser may still use the request context while closing, so the profile
        // is released only from the Closed event; otherwise it is released immediately.
        if (_browser.IsBrowserInitialized)
        {
            _browser.Closed += () => _ = _profile.DisposeAsync();
        }
        else
        {
            _ = _profile.DisposeAsync();
        }
    }

    void OnLoadingStateChanged(bool isLoading, bool canGoBack, bool canGoForward)
    {
        // Only a finished load posts work. The flag is checked again inside the posted block
        // because Dispose may run before the block does.
        if (!isLoading && !_disposed)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_disposed)
                {
                    return;
                }

                if (_pageAgent is not null)
                {
                    // The agent is reinstalled after every finished load; the returned task is not
                    // awaited.
                    _ = _pageAgent.InstallAsync();
                }

                if (WebSearch.IsGoogle(Address))
                {
                    GoogleConsentCookies.CaptureAsync(_profile.Context);
                }
            });
        }

        // Raised for every state change, loading or not, on the thread that reported it.
        LoadingStateChanged?.Invoke(isLoading, canGoBack, canGoForward);
    }

    /// <summary>
    /// Returns true only when a KeyPressed subscriber marks the event handled; otherwise the key
    /// stays with the page.
    /// </summary>
    bool OnKey(CefKeyEvent key)
    {
        // Raw key-down only: the events that follow each of these would route the same key again.
        if (key.EventType != CefKeyEventType.RawKeyDown || KeyPressed is null)
        {
            return false;
        }

        // Virtual keys with no mapping in BrowserShortcuts are left to the page.
        var mapped = BrowserShortcuts.FromVirtualKey(key.WindowsKeyCode);
        if (mapped == Key.None)
        {
            return false;
        }

        // CEF flags are mapped one by one, with Command becoming Meta, so Cmd+Shift arrives as
        // Shift|Meta.
        KeyModifiers modifiers = KeyModifiers.None;
        if (key.Modifiers.HasFlag(CefEventFlags.ShiftDown)) modifiers |= KeyModifiers.Shift;
        if (key.Modifiers.HasFlag(CefEventFlags.ControlDown)) modifiers |= KeyModifiers.Control;
        if (key.Modifiers.HasFlag(CefEventFlags.AltDown)) modifiers |= KeyModifiers.Alt;
        if (key.Modifiers.HasFlag(CefEventFlags.CommandDown)) modifiers |= KeyModifiers.Meta;

        var args = new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = mapped,
            KeyModifiers = modifiers,
        };

        // The second argument tells the subscriber whether focus is in an editable field when the
        // key was pressed.
        KeyPressed(args, key.FocusOnEditableField);
        return args.Handled;
    }

    /// <returns>null when the URL names no http(s) origin (about:blank, a custom scheme)</returns>
    static string? OriginOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var parsed)
        && parsed.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? parsed.GetLeftPart(UriPartial.Authority)
            : null;
}

/// <summary>
/// Default behaviour for subclasses to override: OnBeforePopup returns true for any URL, including
/// null, and DoClose does nothing.
/// </summary>
public abstract class BrowserLifeSpan
{
    public virtual bool OnBeforePopup(string? targetUrl) => true;

    public virtual void DoClose() { }
}
