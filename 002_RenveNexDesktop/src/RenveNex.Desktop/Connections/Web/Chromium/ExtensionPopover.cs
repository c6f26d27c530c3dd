/*
 * Shows an unpacked extension's popup page in a borderless window owned by the anchor's window,
 * with a Chromium view inside. Open builds the window and calls OpenPage, which creates a fresh
 * browser on about:blank. Once that browser is initialized, PrepareAsync sets up the host bridge
 * and theme emulation through DevTools, then loads the popup address. After an extension page
 * loads with status 200, OnPageLoadedAsync either reloads a stale extension or fits the window to
 * the page body. Load errors and closes before the page is shown go through Retry, which rebuilds
 * the browser a bounded number of times. Every delayed step first checks that _browser still
 * refers to the same view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Services;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

public sealed class ExtensionPopover : IExtensionPopover, IDisposable
{
    /// <summary>
    /// Total browser builds per opening, counting the first. Retry goes on only while attempt + 1
    /// &lt; 10, so attempts 0 to 9 can run.
    /// </summary>
    private const int PageAttempts = 10;
    /// <summary>
    /// Name passed to PopupBridge.InstallAsync as the binding the popup page uses to reach the
    /// host.
    /// </summary>
    private const string HostBinding = "__renvenexHost";
    /// <summary>
    /// Size before FitAsync measures the page. DefaultHeight is also the upper bound for the fitted
    /// height.
    /// </summary>
    private const double DefaultWidth = 400;
    private const double DefaultHeight = 600;
    private static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Calls to Open within this interval after the last window close are ignored.
    /// </summary>
    private static readonly TimeSpan ReopenGuard = TimeSpan.FromMilliseconds(200);
    private readonly Control _anchor;
    private readonly PopoverPlacement _placement;
    private readonly Func<IExtensionPage?> _pageOf;
    private readonly Action<string> _openInQuickTab;
    private IExtensionPage? _page;
    private Window? _window;
    private Panel? _host;
    private ChromiumView? _browser;
    /// <summary>
    /// UTC time of the last window close, compared with ReopenGuard. Its default value lets the
    /// first Open through.
    /// </summary>
    private DateTime _closedAt;
    private bool _disposed;
    /// <summary>
    /// While true, deactivation does not close the popup. It is reset on each Open.
    /// </summary>
    private bool _staysOpen;
    // chrome.runtime.reload() já foi pedido: enquanto o browser recupera, OnPageClosed não
    // fecha o popup em que reabrimos a página.
    private bool _reloading;

    public ExtensionPopover(Control anchor, Func<IExtensionPage?> pageOf,
        Action<string> openInQuickTab, PopoverPlacement placement)
    {
        _anchor = anchor;
        _placement = placement;
        _pageOf = pageOf;
        _openInQuickTab = openInQuickTab;
    }

    /// <summary>
    /// Close clears _window before closing the window, so this turns false at once.
    /// </summary>
    public bool IsOpen => _window is { IsVisible: true };

    /// <summary>
    /// Works as a toggle: calling it while the popup is open closes it.
    /// </summary>
    public void Open()
    {
        if (_disposed || UnpackedExtension.Current?.PopupUrl is null ||
            DateTime.UtcNow - _closedAt < ReopenGuard) return;
        if (IsOpen)
        {
            Close();
            return;
        }
        var owner = TopLevel.GetTopLevel(_anchor) as Window;
        if (owner is null) return;

        // Read once per opening and handed to every bridge that OpenPage builds, retries included.
        _page = _pageOf();
        _reloading = false;
        _staysOpen = false;
        _host = new()
        {
            Width = DefaultWidth,
            Height = DefaultHeight,
        };
        Border border = new()
        {
            BorderThickness = new(1),
            Child = _host,
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Panel"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Border"));

        // Captured by this window's handlers, so a deactivation close posted after this window has
        // closed does nothing.
        var closed = false;
        Window window = new()
        {
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            CanResize = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = border,
            Title = UnpackedExtension.Current?.Name ?? "",
        };
        // Tamanho inicial: 400x600 CSS px mais a borda.
        window.Position = Place(owner, DefaultWidth + 2, DefaultHeight + 2);
        window.Deactivated += (_, _) =>
        {
            // The close is posted, and only then it checks that this window has not closed and has
            // not been replaced by a newer Open.
            if (!_staysOpen) Dispatcher.UIThread.Post(() =>
            {
                if (!closed && ReferenceEquals(_window, window)) Close();
            });
        };
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Avalonia.Input.Key.F12 ||
                (e.Key == Avalonia.Input.Key.I &&
                 e.KeyModifiers == (Avalonia.Input.KeyModifiers.Alt | Avalonia.Input.KeyModifiers.Meta)))
            {
                e.Handled = true;
                ShowDevTools();
            }
        };
        // Runs for every way of closing. It stamps the time for ReopenGuard and tears down the
        // browser. It clears _window only if no newer window has taken its place.
        window.Closed += (_, _) =>
        {
            closed = true;
            _closedAt = DateTime.UtcNow;
            _reloading = false;
            CloseBrowser();
            if (ReferenceEquals(_window, window)) _window = null;
        };
        _window = window;
        window.Show(owner);
        OpenPage(0);
    }

    public void Close()
    {
        // Clearing _window before window.Close() turns re-entrant calls from Closed or Deactivated
        // into no-ops.
        if (_window is not { } window) return;
        _window = null;
        window.Close();
    }

    public void Dispose()
    {
        _disposed = true;
        _page = null;
        // CloseBrowser is also called directly, in case no window was open to raise Closed.
        Close();
        CloseBrowser();
    }

    public void ShowDevTools()
    {
        // Acts only on an initialized browser. _staysOpen stays set until the next Open, so
        // deactivation never closes this opening again.
        if (_browser is { IsBrowserInitialized: true })
        {
            // DevTools é uma janela de topo: o foco sai do popup e ele fecharia por Deactivated.
            _staysOpen = true;
            _browser.ShowDevTools();
        }
    }

    /// <summary>
    /// Returns a screen position in pixels. Above places the popup left-aligned with the anchor,
    /// with its bottom edge a gap above the anchor. Otherwise the popup is right-aligned with the
    /// anchor and sits a gap below it. Example at scale 1, anchor ending at (1000, 50), width 402:
    /// x = 598, y = 54.
    /// </summary>
    private PixelPoint Place(Window owner, double width, double height)
    {
        var scale = owner.RenderScaling;
        var pixelWidth = (int)Math.Round(width * scale);
        var pixelHeight = (int)Math.Round(height * scale);
        var start = _anchor.PointToScreen(new Point(0, 0));
        var end = _anchor.PointToScreen(new Point(_anchor.Bounds.Width, _anchor.Bounds.Height));
        var gap = (int)Math.Round(4 * scale);
        int x;
        int y;
        if (_placement == PopoverPlacement.Above)
        {
            x = start.X;
            y = start.Y - gap - pixelHeight;
        }
        else
        {
            x = end.X - pixelWidth;
            y = end.Y + gap;
        }
        var screen = owner.Screens.ScreenFromWindow(owner);
        if (screen is not null)
        {
            var area = screen.WorkingArea;
            // When the popup is wider or taller than the working area, Math.Max makes both clamp
            // bounds the area's left or top edge, pinning it there.
            x = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - pixelWidth));
            y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - pixelHeight));
        }
        return new(x, y);
    }

    private void OpenPage(int attempt)
    {
        // Each call replaces any earlier browser. It returns early if the popover is disposed, the
        // window is closed, or no popup URL is set.
        if (_disposed || !IsOpen || _host is null ||
            UnpackedExtension.Current is not { PopupUrl: { } popupUrl } extension) return;
        CloseBrowser();
        // A new object name for each browser, embedded in the popup address by PopupAddress.
        var objectName = ExtensionHostBridge.NextObjectName();
        // Declared before it is assigned so the lambdas below can capture the variable.
        ChromiumView? browser = null;
        // Starts blank and hidden. The real address is loaded only after PrepareAsync.
        browser = new ChromiumView("about:blank")
        {
            RequestContext = ExtensionProfile.Context,
            IsVisible = false,
            KeyFilter = key =>
                key.EventType == CefKeyEventType.RawKeyDown && OnPopupKey(key),
        };
        var bridge = new ExtensionHostBridge(_page, Dispatcher.UIThread,
            url => OpenFromExtension(browser, url));
        // Set once an extension page has loaded. OnPageClosed uses it to tell a shown page that
        // closed (close the popup) from one that never showed (retry).
        var shown = false;
        browser.LifeSpan = new ExtensionPopupLifeSpanHandler(url =>
        {
            Dispatcher.UIThread.Post(() => OpenFromExtension(browser, url));
        }, () =>
        {
            Dispatcher.UIThread.Post(() => OnPageClosed(browser, shown, attempt));
        });
        browser.BrowserInitialized += () => _ = PrepareAsync(browser, bridge, extension,
            ExtensionHostBridge.PopupAddress(popupUrl, objectName), attempt);
        browser.LoadError += (_, _) => Dispatcher.UIThread.Post(() => Retry(browser, attempt));
        browser.MainFrameLoaded += status =>
        {
            // about:blank, error pages and non-200 loads do not count as shown.
            if (status == 200 && browser.Address.StartsWith(
                    "chrome-extension://", StringComparison.OrdinalIgnoreCase))
            {
                shown = true;
                Dispatcher.UIThread.Post(() => _ = OnPageLoadedAsync(browser));
            }
        };
        _browser = browser;
        _host.Children.Add(browser);
    }

    /// Escape, F12 e Cmd+Alt+I consomem a tecla.
    private bool OnPopupKey(CefKeyEvent key)
    {
        var commandAlt = key.Modifiers.HasFlag(CefEventFlags.CommandDown) &&
            key.Modifiers.HasFlag(CefEventFlags.AltDown);
        if (key.WindowsKeyCode == 0x1B && key.Modifiers == CefEventFlags.None)
        {
            // The action is posted to the UI thread rather than run inside the key filter.
            Dispatcher.UIThread.Post(Close);
            return true;
        }
        if (key.WindowsKeyCode == 0x7B || (key.WindowsKeyCode == 0x49 && commandAlt))
        {
            Dispatcher.UIThread.Post(ShowDevTools);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Instala a ponte ANTES do load e aplica o tema activo à página do popup.
    /// </summary>
    private async Task PrepareAsync(ChromiumView browser, ExtensionHostBridge bridge,
        UnpackedExtension extension, string address, int attempt)
    {
        // Without DevTools nothing is loaded, so the browser stays blank and hidden.
        if (browser.DevTools is not { } devTools) return;
        try
        {
            await PopupBridge.InstallAsync(devTools, bridge, extension.Id, HostBinding);
            // Emular o tema activo.
            await devTools.CallAsync("Emulation.setEmulatedMedia", new
            {
                features = new[]
                {
                    new { name = "prefers-color-scheme", value = ThemeManager.IsDark ? "dark" : "light" },
                },
            }, timeout: ScriptTimeout);
        }
        catch (Exception) { }
        // Se entretanto houve reabertura, esta página já não pertence ao popup.
        if (!ReferenceEquals(_browser, browser)) return;
        browser.Load(address);
        // The browser becomes visible only here, so the blank page is never shown.
        browser.IsVisible = true;
    }

    private void OnPageClosed(ChromiumView browser, bool shown, int attempt)
    {
        if (!ReferenceEquals(_browser, browser)) return;
        // A page that was shown and then closed ends the popup, unless a reload is pending. A page
        // that closed before showing, or during a reload, is rebuilt instead.
        if (shown && !_reloading) Close();
        else Retry(browser, attempt);
    }

    private void Retry(ChromiumView browser, int attempt)
    {
        // Callbacks from replaced browsers are ignored. After attempt 9 nothing more happens.
        if (ReferenceEquals(_browser, browser) && attempt + 1 < PageAttempts)
            _ = ReopenAsync(attempt + 1);
    }

    private async Task ReopenAsync(int attempt)
    {
        // After the pause, OpenPage rechecks disposal and IsOpen, since the popup may have closed
        // in the meantime.
        CloseBrowser();
        // 0.5 s em todas as tentativas.
        await Task.Delay(RetryPause);
        OpenPage(attempt);
    }

    /// <summary>
    /// Links do próprio popup navegam neste mesmo browser; os destinados a uma Quick Tab
    /// fecham o popup e abrem lá.
    /// </summary>
    private bool OpenFromExtension(ChromiumView browser, string url)
    {
        var active = UnpackedExtension.Current;
        switch (active is null ? ExtensionOpenTarget.None : ExtensionHostBridge.TargetOf(url, active.Id))
        {
            case ExtensionOpenTarget.Popup when ReferenceEquals(_browser, browser):
                browser.Load(url);
                return true;
            case ExtensionOpenTarget.QuickTab:
                Close();
                _openInQuickTab(url);
                return true;
        }
        return false;
    }

    private async Task OnPageLoadedAsync(ChromiumView browser)
    {
        // A successful load ends any pending reload state.
        _reloading = false;
        // The page is fitted only when no reload was started.
        if (!await ReloadStaleExtensionAsync(browser)) await FitAsync(browser);
    }

    /// <summary>
    /// Se a extensão mudou desde a última abertura, grava a nova impressão digital no perfil e
    /// pede chrome.runtime.reload(); o popup é depois reaberto por Retry.
    /// </summary>
    private async Task<bool> ReloadStaleExtensionAsync(ChromiumView browser)
    {
        if (UnpackedExtension.Current is not { } extension ||
            browser.DevTools is not { } devTools)
            return false;
        var container = ExtensionProfile.Folder;
        try
        {
            // The fingerprint is computed on the thread pool.
            var fingerprint = await Task.Run(() =>
                UnpackedExtension.FingerprintOf(extension.Folder));
            // Stops if the browser was replaced while waiting, or if the stored fingerprint
            // already matches.
            if (!ReferenceEquals(_browser, browser) ||
                await ExtensionFreshness.IsCurrentAsync(container, fingerprint)) return false;
            var detected = await devTools.CallAsync("Runtime.evaluate", new
            {
                expression = "typeof chrome?.runtime?.reload === 'function'",
                returnByValue = true,
            }, timeout: ScriptTimeout);
            // Goes on only if the page reports chrome.runtime.reload as a function, and the
            // browser is still current.
            if (!detected.TryGetProperty("result", out var result) ||
                !result.TryGetProperty("value", out var value) ||
                value.ValueKind != System.Text.Json.JsonValueKind.True ||
                !ReferenceEquals(_browser, browser)) return false;
            // Stored before reloading, so the next load sees the extension as current and does not
            // reload again.
            await ExtensionFreshness.RememberAsync(container, fingerprint);
            // Makes OnPageClosed rebuild the popup instead of closing it when the reload closes
            // the page.
            _reloading = true;
            browser.ExecuteScript("chrome.runtime.reload()");
        }
        catch (Exception) { return false; }
        // Passing 0 queues a reopen as attempt 1, which restarts the retry budget.
        Retry(browser, 0);
        return true;
    }

    /// <summary>
    /// Ajusta o popup ao tamanho do corpo do documento: largura entre 25 e 800 px, altura entre
    /// 25 px e a altura por omissão.
    /// </summary>
    private async Task FitAsync(ChromiumView browser)
    {
        try
        {
            if (!ReferenceEquals(_browser, browser) || browser.DevTools is not { } devTools) return;
            // The script returns the body's width and height including margins, or null when there
            // is no body.
            var size = await devTools.CallAsync("Runtime.evaluate", new
            {
                expression = "(() => {\n  const body = document.body;\n  if (!body) return null;\n  const box = body.getBoundingClientRect();\n  const style = getComputedStyle(body);\n  return [\n    box.width + parseFloat(style.marginLeft) + parseFloat(style.marginRight),\n    box.height + parseFloat(style.marginTop) + parseFloat(style.marginBottom),\n  ];\n})()",
                returnByValue = true,
            }, timeout: ScriptTimeout);
            // A null or malformed result leaves the size unchanged.
            if (!ReferenceEquals(_browser, browser) || _host is null || _window is null ||
                !size.TryGetProperty("result", out var result) ||
                !result.TryGetProperty("value", out var value) ||
                value.ValueKind != System.Text.Json.JsonValueKind.Array ||
                value.GetArrayLength() != 2) return;
            // The value is rounded up, then clamped. Example: 312.4 becomes 313, 1000 becomes 800,
            // and 10 becomes 25. Heights above 600 become 600.
            var width = Math.Clamp(Math.Ceiling(value[0].GetDouble()), 25, 800);
            var height = Math.Clamp(Math.Ceiling(value[1].GetDouble()), 25, DefaultHeight);
            _host.Width = width;
            _host.Height = height;
            // Repositioned with the 2-pixel border added, using the anchor's current owner window.
            if (TopLevel.GetTopLevel(_anchor) is Window owner)
                _window.Position = Place(owner, width + 2, height + 2);
        }
        catch (Exception) { }
    }

    private void CloseBrowser()
    {
        // _browser is cleared first, so later callbacks from this view fail their identity checks.
        if (_browser is not { } browser) return;
        _browser = null;
        _host?.Children.Remove(browser);
        browser.CloseBrowser();
    }
}
