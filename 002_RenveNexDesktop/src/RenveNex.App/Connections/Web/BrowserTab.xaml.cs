/*
 * Hosts an embedded Chromium page for one saved web connection or for a quick tab, or hands the
 * address to the system browser when the connection asks for it. The constructor wires a
 * per-connection profile, a request handler and display, life-span and download handlers to the
 * browser, and sends every callback from those objects to the UI thread through the dispatcher
 * before touching controls. Navigation runs Navigate, then Load (optional cache buster), then
 * LoadRaw, which records the pending host and the status. Loading-state changes then finish the
 * status, retry the DevTools cache options and install the extension agent. Per-tab host rules are
 * edited in a popup, pushed to the profile, and followed by closing open connections and
 * reloading. Proxy connection events fill a per-host map that drives the "served by" line.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.Wpf;
using RenveNex.App.Connections.Web.NewTab;
using RenveNex.Core.Model;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;
using RenveNex.Core.Storage;

namespace RenveNex.App.Connections.Web;

/// <summary>Browser incorporado por ligação web, ou tab rapida sem host pre-definido.</summary>
public partial class BrowserTab : UserControl, IConnectionTab
{
    /// <summary>Tempo maximo para um comando ao DevTools.</summary>
    private static readonly TimeSpan DevToolsTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The profile, handler and browser stay null when the connection opens externally or Chromium
    /// fails to start, because the constructor returns before creating them; the methods below
    /// check for null before using them.
    /// </summary>
    private readonly SiteProfile? _profile;
    private readonly SiteRequestHandler? _handler;
    private readonly ChromiumWebBrowser? _browser;
    /// <summary>
    /// Both are only created when an unpacked extension with a popup URL is present.
    /// </summary>
    private readonly ExtensionPageAgent? _pageAgent;
    private readonly ExtensionPopover? _extension;
    /// <summary>
    /// Holds the explicit URL if one was given, otherwise the new-tab page for quick tabs,
    /// otherwise the URL built from the connection.
    /// </summary>
    private readonly string? _initialUrl;
    private bool _disposed;
    /// <summary>
    /// Set only after all three DevTools commands succeed; until then ShowLoading retries them at
    /// the end of each load.
    /// </summary>
    private bool _devToolsApplied;
    /// <summary>
    /// Host of the URL last passed to LoadRaw, used by RefreshServed before Address reflects the
    /// new page.
    /// </summary>
    private string? _pendingHost;
    /// <summary>
    /// Latest proxy connection per host, matched case-insensitively, so "A.test" and "a.test" share
    /// one entry; emptied on reconnect.
    /// </summary>
    private readonly Dictionary<string, ProxyConnection> _lastByHost = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as a copy of the connection's overrides and is replaced by ApplyRules, so edits here
    /// leave the saved connection unchanged.
    /// </summary>
    private List<HostOverride> _rules;

    public Connection Connection { get; private set; }
    /// <summary>As regras em vigor nesta aba.</summary>
    public IReadOnlyList<HostOverride> Rules => _rules;
    /// <summary>
    /// Returns null after Close, so callers never get the disposed agent.
    /// </summary>
    public ExtensionPageAgent? PageAgent => _disposed ? null : _pageAgent;
    public bool IsQuickTab { get; }
    public CacheOptions Options { get; private set; }
    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A abrir");
    public string Title => _browser is not null && !string.IsNullOrWhiteSpace(_browser.Title)
        && _browser.Title != "about:blank" ? _browser.Title : IsQuickTab ? HostOf(Address) ?? "Tab rápida" : Connection.Name;
    public string Protocol => "HTTP";
    public string Address => _browser?.Address ?? "";

    public event Action<TabStatus>? StatusChanged;
    public event Action<ImageSource?>? FaviconChanged;
    public event Action? CloseRequested;
    public event Action? TitleChanged;
    public event Action<string>? OpenInNewTabRequested;
    public event Action<string>? OpenInQuickTabRequested;
    public event Action<BrowserTab>? SaveAsConnectionRequested;
    public event Action<Guid>? OpenConnectionRequested;

    public BrowserTab(Connection connection, bool isQuickTab, string? initialUrl = null)
    {
        Connection = connection;
        _rules = HostRules.Copy(connection.Web.Overrides);
        IsQuickTab = isQuickTab;
        Options = connection.Web.Cache.Clone();
        _initialUrl = initialUrl ?? (isQuickTab ? "renvenex://nova-tab/" : WebAddress.BuildUrl(connection));

        InitializeComponent();
        // The save-as-connection button only makes sense for a quick tab.
        SaveSiteButton.Visibility = isQuickTab ? Visibility.Visible : Visibility.Collapsed;
        ShowAddress(_initialUrl);

        // In this branch no Chromium is created, so navigation methods become no-ops and the
        // status is Connected at once.
        if (!isQuickTab && connection.Web.ExternalBrowser)
        {
            OpenExternal();
            ShowRuntimeBanner("Aberto no browser do sistema: " + _initialUrl);
            SetStatus(TabState.Connected, _initialUrl);
            return;
        }

        // Returns an error message when the runtime cannot start, or null on success.
        var runtimeError = CefRuntime.EnsureInitialised();
        if (runtimeError is not null)
        {
            ShowRuntimeBanner(runtimeError);
            SetStatus(TabState.Failed, "Chromium indisponível");
            return;
        }

        _profile = new SiteProfile(connection, ProfilePaths.Default());
        // clearAsync runs the clearing on the UI thread, and Unwrap makes the returned task finish
        // when the clearing finishes rather than when it is scheduled. disableCache goes through
        // LoadRaw so no cache buster is added.
        _handler = new SiteRequestHandler(
            getOptions: () => Options,
            canRelax: () => true,
            clearAsync: url => Dispatcher.InvokeAsync(() => ClearStorageAsync(url)).Task.Unwrap(),
            disableCache: url => Dispatcher.BeginInvoke(() => LoadRaw(url)));
        // These events come off the UI thread, so each is queued on the dispatcher before touching
        // controls.
        _handler.DocumentLoaded += response => Dispatcher.BeginInvoke(() => ShowDocument(response));
        _handler.OpenConnectionRequested += id => Dispatcher.BeginInvoke(() => OpenConnectionRequested?.Invoke(id));
        _profile.Proxy.Connected += c => Dispatcher.BeginInvoke(() => OnConnected(c));
        _profile.PasskeyRefused += refused => Dispatcher.BeginInvoke(() => ShowPasskeyRefused(refused));
        // An error recorded before the event was subscribed would never be raised, so it is shown
        // here directly.
        if (_profile.PasskeyError is string rejected) ShowPasskeyRefused(rejected);

        _browser = new ChromiumWebBrowser
        {
            RequestContext = _profile.Context,
            RequestHandler = _handler,
            LifeSpanHandler = new SiteLifeSpanHandler(url => Dispatcher.BeginInvoke(() => OpenInNewTabRequested?.Invoke(url))),
            DownloadHandler = new SiteDownloadHandler(),
            DisplayHandler = new SiteDisplayHandler(bytes => Dispatcher.BeginInvoke(() => ShowFavicon(bytes))),
        };
        // Loading the first URL waits for Browser_Initialized, since the browser cannot navigate
        // before it exists.
        _browser.IsBrowserInitializedChanged += Browser_Initialized;
        _browser.AddressChanged += (_, e) => ShowAddress(e.NewValue as string);
        _browser.TitleChanged += (_, _) => Dispatcher.BeginInvoke(() => TitleChanged?.Invoke());
        _browser.LoadingStateChanged += (_, e) => Dispatcher.BeginInvoke(() => ShowLoading(e.IsLoading, e.CanGoBack, e.CanGoForward));
        // Only main-frame failures count, and aborted navigations are skipped; code and URL are
        // copied to locals so the queued lambda captures just those values.
        _browser.LoadError += (_, e) =>
        {
            // Uma navegacao abortada nao conta como falha.
            if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted) return;
            var code = e.ErrorCode;
            var url = e.FailedUrl;
            Dispatcher.BeginInvoke(() => SetStatus(TabState.Failed, $"{code} ({url})"));
        };
        // The banner tells the user that the host rules are not in effect while the local resolver
        // is down.
        BrowserHost.Children.Add(_browser);
        if (_profile.ProxyError is not null)
        {
            ProxyBanner.Visibility = Visibility.Visible;
            ProxyBannerText.Text = "Não foi possível iniciar o resolvedor local (" + _profile.ProxyError
                + "). As regras de servidor desta ligação não estão em vigor.";
        }
        RulesButton.Visibility = Visibility.Visible;
        // Sets the rule counter and tooltip for the rules copied from the connection.
        ShowRules();

        var unpacked = UnpackedExtension.Current;
        if (unpacked?.PopupUrl is not null)
        {
            _pageAgent = new ExtensionPageAgent(_browser, unpacked.Folder);
            _extension = new ExtensionPopover(ExtensionPopup, ExtensionHost,
                () => _pageAgent, url => OpenInQuickTabRequested?.Invoke(url));
            _ = ExtensionProfile.Context;

            ExtensionButton.Visibility = Visibility.Visible;
            ExtensionButton.ToolTip = unpacked.Name + " · extensão em teste (" + unpacked.Id
                + "). F12 com o popup aberto abre as ferramentas dele.";
            // When the extension has a decodable icon, it replaces the default glyph.
            if (ExtensionPopover.IconOf(unpacked) is { } icon)
            {
                ExtensionIcon.Source = icon;
                ExtensionIcon.Visibility = Visibility.Visible;
                ExtensionGlyph.Visibility = Visibility.Collapsed;
            }
        }
    }

    public void FocusAddress()
    {
        AddressBox.Focus();
        AddressBox.SelectAll();
    }

    public void FocusPage() => _browser?.Focus();

    public bool IsOnNewTabPage => NewTabPage.IsNewTab(Address);

    /// <summary>
    /// Resolve yields a URL or null. For null with non-blank text, the box is marked red and
    /// nothing is loaded. Whitespace-only input is ignored silently, and a later valid entry clears
    /// the marking.
    /// </summary>
    public void Navigate(string input)
    {
        var url = WebSearch.Resolve(input);
        if (url is null)
        {
            // Sem ser endereco nem ter sido pesquisado, nao enviamos o texto ao Google.
            if (input.Trim().Length > 0)
            {
                AddressBox.SetResourceReference(BorderBrushProperty, "Danger");
                AddressBox.ToolTip = "Isto parece um endereço que este browser não abre. Não foi pesquisado, para não enviar credenciais ao Google.";
            }
            return;
        }
        AddressBox.ClearValue(BorderBrushProperty);
        AddressBox.ToolTip = null;
        Load(url);
        FocusPage();
    }

    /// <summary>
    /// Does nothing before the browser is initialised or when there is no browser.
    /// </summary>
    public void Reload(bool ignoreCache)
    {
        if (_browser is { IsBrowserInitialized: true }) _browser.Reload(ignoreCache);
    }

    public void ShowDevTools()
    {
        if (_browser is { IsBrowserInitialized: true }) _browser.ShowDevTools();
    }

    public void Back()
    {
        if (_browser is { CanGoBack: true }) _browser.Back();
    }

    public void Forward()
    {
        if (_browser is { CanGoForward: true }) _browser.Forward();
    }

    /// <summary>Limpa cache, cookies e storage do site e recarrega a pagina sem cache.</summary>
    public async Task ClearAllAsync()
    {
        await ClearStorageAsync(Address);
        Reload(ignoreCache: true);
    }

    /// <summary>
    /// Runs only once because of _disposed. The extension and agent are disposed before the browser
    /// they use, and the profile's asynchronous disposal is started but not awaited. Status becomes
    /// Closed before CloseRequested is raised.
    /// </summary>
    public void Close()
    {
        if (_disposed) return;
        _disposed = true;
        _extension?.Dispose();
        _pageAgent?.Dispose();
        if (_browser is not null)
        {
            BrowserHost.Children.Remove(_browser);
            _browser.Dispose();
        }
        if (_profile is not null) _ = _profile.DisposeAsync();
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }

    private void Extension_Click(object? sender, RoutedEventArgs e)
    {
        if (!_disposed && _profile is not null) _extension?.Open();
    }

    /// <summary>
    /// Null bytes clear the favicon; nothing is raised once the tab is closed.
    /// </summary>
    private void ShowFavicon(byte[]? bytes)
    {
        if (!_disposed) FaviconChanged?.Invoke(bytes is null ? null : FaviconImage.Decode(bytes));
    }

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    /// <summary>
    /// The event fires on every change of the flag, so it acts only when the browser has become
    /// initialised. The first load is queued on the dispatcher.
    /// </summary>
    private void Browser_Initialized(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (_browser is null || !_browser.IsBrowserInitialized) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!string.IsNullOrEmpty(_initialUrl)) Load(_initialUrl);
            else
            {
                FocusAddress();
                SetStatus(TabState.Connected, "Tab rápida");
            }
            _ = ApplyDevToolsOptionsAsync();
        });
    }

    /// <summary>Aplica pelo DevTools as opcoes de cache e de service workers da ligacao.</summary>
    private async Task ApplyDevToolsOptionsAsync()
    {
        if (_browser is not { IsBrowserInitialized: true } || _disposed) return;
        try
        {
            using var devTools = _browser.GetDevToolsClient();
            await devTools.Network.EnableAsync().WaitAsync(DevToolsTimeout);
            await devTools.Network.SetCacheDisabledAsync(Options.DisableHttpCache).WaitAsync(DevToolsTimeout);
            await devTools.Network.SetBypassServiceWorkerAsync(Options.BypassServiceWorkers)
                .WaitAsync(DevToolsTimeout);
            _devToolsApplied = true;
        }
        catch (Exception)
        {
            // Fica por aplicar; volta a tentar no fim do proximo carregamento.
        }
    }

    /// <summary>Limpa a cache, os cookies e o storage do origin.</summary>
    private async Task ClearStorageAsync(string? url)
    {
        if (_browser is not { IsBrowserInitialized: true } || _disposed) return;
        try
        {
            using var devTools = _browser.GetDevToolsClient();
            await devTools.Network.EnableAsync().WaitAsync(DevToolsTimeout);
            await devTools.Network.ClearBrowserCacheAsync().WaitAsync(DevToolsTimeout);
            await devTools.Network.ClearBrowserCookiesAsync().WaitAsync(DevToolsTimeout);
            var origin = OriginOf(url) ?? "*";
            await devTools.Storage.ClearDataForOriginAsync(origin, "all").WaitAsync(DevToolsTimeout);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The timestamp buster is added only when the option is on, the URL parses as a web address
    /// and it has no buster yet. Otherwise the URL loads unchanged.
    /// </summary>
    private void Load(string url)
    {
        LoadRaw(Options.CacheBuster && WebAddress.TryParse(url, out _) && !CacheBuster.Has(url)
            ? CacheBuster.Apply(url, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            : url);
    }

    /// <summary>
    /// The host is recorded before loading so proxy events that arrive before Address changes can
    /// still be matched. The status shows the URL without the buster.
    /// </summary>
    private void LoadRaw(string url)
    {
        if (_disposed || _browser is null) return;
        _pendingHost = HostOf(url);
        ShowAddress(url);
        SetStatus(TabState.Connecting, IsBlank(url) ? "Tab rápida" : CacheBuster.Strip(url));
        _browser.Load(url);
    }

    private void ShowAddress(string? address)
    {
        // The text is left alone while the user is typing in the box, so their edit is not
        // overwritten.
        if (!AddressBox.IsKeyboardFocusWithin)
            AddressBox.Text = IsBlank(address) ? "" : CacheBuster.Strip(address!);
        RefreshServed();
    }

    private static bool IsBlank(string? address) =>
        string.IsNullOrEmpty(address) || address == "about:blank" || NewTabPage.IsNewTab(address);

    /// <summary>
    /// When a load ends, it retries DevTools options, installs the page agent and captures Google
    /// consent on Google pages. It then completes a Connecting status; a Failed status set by
    /// LoadError stays as it is.
    /// </summary>
    private void ShowLoading(bool isLoading, bool canGoBack, bool canGoForward)
    {
        if (!isLoading && !_devToolsApplied) _ = ApplyDevToolsOptionsAsync();
        if (!isLoading && !_disposed) _pageAgent?.InstallAsync();
        if (!isLoading && !_disposed && _profile is not null && WebSearch.IsGoogle(Address))
            GoogleConsentKeeper.CaptureAsync(_profile.Context);
        Loading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = canGoBack;
        ForwardButton.IsEnabled = canGoForward;
        BackButton.Opacity = canGoBack ? 1 : 0.4;
        ForwardButton.Opacity = canGoForward ? 1 : 0.4;
        if (isLoading)
        {
            // The response summary is cleared at the start of each load and refilled by
            // ShowDocument.
            DocumentText.Text = "";
        }
        else if (Status.State == TabState.Connecting)
        {
            SetStatus(TabState.Connected, IsBlank(Address) ? "Tab rápida" : CacheBuster.Strip(Address));
            TitleChanged?.Invoke();
        }
    }

    private void ShowDocument(DocumentResponse response)
    {
        // Missing headers are left out, except cache-control, which shows "—". Example: status 200
        // with max-age=60 and no other headers gives "200 · cache-control: max-age=60".
        var caching = new List<string> { response.Status.ToString(), $"cache-control: {response.CacheControl ?? "—"}" };
        if (response.Age is not null) caching.Add($"age: {response.Age}");
        if (response.CacheStatus is not null) caching.Add($"x-cache: {response.CacheStatus}");
        if (response.Server is not null) caching.Add(response.Server);
        DocumentText.Text = string.Join(" · ", caching);
    }

    private void OnConnected(ProxyConnection connection)
    {
        // The newest connection for a host replaces the earlier one.
        _lastByHost[connection.Host] = connection;
        RefreshServed();
    }

    /// <summary>Mostra quem serviu o host desta aba.</summary>
    private void RefreshServed()
    {
        // Uses the host of the current address, or the pending one while the new page has not
        // committed. With no entry, the previous text stays.
        var host = HostOf(Address) ?? _pendingHost;
        if (host is null || !_lastByHost.TryGetValue(host, out var connection)) return;
        // A connection error shows as danger, a rule override as accent, and a plain DNS
        // resolution as success.
        if (connection.Error is not null)
        {
            ServedText.Text = $"{host}: falhou a ligação a {connection.Target}:{connection.Port} ({connection.Error})";
            ServedDot.SetResourceReference(Shape.FillProperty, "Danger");
        }
        else if (connection.Overridden)
        {
            ServedText.Text = host + " servido por " + connection.Endpoint + " · regra";
            ServedDot.SetResourceReference(Shape.FillProperty, "Accent");
        }
        else
        {
            ServedText.Text = host + " servido por " + connection.Endpoint + " · DNS";
            ServedDot.SetResourceReference(Shape.FillProperty, "Success");
        }
    }

    /// <summary>Mostra quantas regras estao ativas e se diferem das da ligacao.</summary>
    private void ShowRules()
    {
        // Only enabled rules count. Colour is Text with none active, Warning when the rules differ
        // from the saved connection, and Accent when they match. Example: two enabled rules equal
        // to the saved ones show "2" in accent on a soft background.
        var active = _rules.Where(r => r.Enabled).ToList();
        var differs = !HostRules.Same(_rules, Connection.Web.Overrides);
        var brush = active.Count == 0 ? "Text" : differs ? "Warning" : "Accent";
        RulesText.Text = active.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RulesText.Visibility = active.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RulesText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        RulesIcon.SetResourceReference(Shape.StrokeProperty, brush);
        // O acento so sai quando combinam com a ligacao; divergente e aviso, nao informacao.
        if (active.Count > 0 && !differs) RulesButton.SetResourceReference(BackgroundProperty, "AccentSoft");
        else RulesButton.ClearValue(BackgroundProperty);
        var summary = string.Join(Environment.NewLine, active.Select(r =>
            r.Pattern + " → " + r.Target + (r.Port is null ? "" : ":" + r.Port)));
        RulesTip.Text = active.Count == 0 ? "Mande um host para outro IP ou servidor nesta tab, sem gravar a ligação."
            : differs ? summary + Environment.NewLine + "Aplicadas só a esta tab; a ligação gravada não as tem." : summary;
    }

    /// <summary>Abre o editor com as regras desta aba.</summary>
    private void Rules_Click(object? sender, RoutedEventArgs e)
    {
        // The editor gets the tab's current rules. Focus is set at Input priority so it runs after
        // the popup content is shown, and an empty list starts with one blank rule.
        LiveRules.Load(_rules);
        ResetRulesButton.Visibility = IsQuickTab ? Visibility.Collapsed : Visibility.Visible;
        RulesPopup.IsOpen = true;
        Dispatcher.InvokeAsync(() =>
        {
            if (LiveRules.Count == 0) LiveRules.AddRule();
            else LiveRules.FocusFirst();
        }, DispatcherPriority.Input);
    }

    /// <summary>Enter aplica, Escape fecha.</summary>
    private void RulesPopup_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            ApplyRules();
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            RulesPopup.IsOpen = false;
        }
    }

    private void ApplyRules_Click(object? sender, RoutedEventArgs e) => ApplyRules();

    /// <summary>
    /// Only reloads the editor with the saved overrides; nothing takes effect until ApplyRules.
    /// </summary>
    private void ResetRules_Click(object? sender, RoutedEventArgs e) => LiveRules.Load(Connection.Web.Overrides);

    private void CancelRules_Click(object? sender, RoutedEventArgs e) => RulesPopup.IsOpen = false;

    /// <summary>Aplica as regras do editor a esta aba e volta a ligar.</summary>
    private void ApplyRules()
    {
        // On a validation error, focus moves to the offending field and the popup stays open with
        // the old rules still active.
        var (rules, error, focus) = LiveRules.Read();
        if (error is not null)
        {
            focus?.Focus();
            return;
        }
        _rules = rules;
        _profile?.UseRules(rules);
        RulesPopup.IsOpen = false;
        ShowRules();
        _ = ReconnectAsync();
    }

    /// <summary>
    /// Clears the served map so stale hosts are not shown, then closes open connections so new ones
    /// go through the new rules. Waiting is capped at 3 s, and failures are ignored because the
    /// reload opens connections anyway.
    /// </summary>
    private async Task ReconnectAsync()
    {
        if (_profile is null || _disposed) return;
        _lastByHost.Clear();
        ServedText.Text = "A ligar de novo com as regras aplicadas";
        ServedDot.SetResourceReference(Shape.FillProperty, "Muted");
        try
        {
            var done = new TaskCompletionCallback();
            _profile.Context.CloseAllConnections(done);
            await done.Task.WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception) { /* o F5 abre as ligacoes de novo na mesma */ }
        // The tab may have closed during the wait, so this is checked again before reloading.
        if (_disposed) return;
        // Blank tabs are not reloaded.
        if (Address is { Length: > 0 } a && a != "about:blank") Reload(ignoreCache: true);
    }

    private void ShowPasskeyRefused(string reason)
    {
        ProxyBanner.Visibility = Visibility.Visible;
        ProxyBannerText.Text = "O Chromium não aceitou permitir passkeys com certificado inválido (" + reason
            + "). O login com passkey não vai funcionar nesta ligação.";
    }

    private void ShowRuntimeBanner(string message)
    {
        RuntimeBannerText.Text = message;
        RuntimeBanner.Visibility = Visibility.Visible;
    }

    private void OpenExternal()
    {
        try
        {
            // Prefers the current address without its cache buster, then the initial URL, and
            // otherwise opens nothing. In the external-browser constructor path, Address is empty,
            // so _initialUrl is used.
            var url = !IsBlank(Address) ? CacheBuster.Strip(Address!) : IsBlank(_initialUrl) ? "" : _initialUrl!;
            if (url.Length == 0) return;
            // Shell execute hands the URL to the system's default handler; the returned process
            // object is disposed right away.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            ShowRuntimeBanner("Não foi possível abrir o browser do sistema: " + e.Message);
        }
    }

    private void SaveConnection_Click(object? sender, RoutedEventArgs e) => SaveAsConnectionRequested?.Invoke(this);

    private void OpenExternal_Click(object? sender, RoutedEventArgs e) => OpenExternal();

    private void Back_Click(object? sender, RoutedEventArgs e) => Back();

    private void Forward_Click(object? sender, RoutedEventArgs e) => Forward();

    private void Reload_Click(object? sender, RoutedEventArgs e)
    {
        // Holding Shift while clicking reloads without cache.
        Reload(ignoreCache: (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    private void ClearAll_Click(object? sender, RoutedEventArgs e)
    {
        _ = ClearAllAsync();
    }

    private void DevTools_Click(object? sender, RoutedEventArgs e)
    {
        ShowDevTools();
    }

    private void Address_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Navigate(AddressBox.Text);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape drops the typed text, restores the current address and returns focus to the
            // page.
            AddressBox.Text = IsBlank(Address) ? "" : CacheBuster.Strip(Address!);
            FocusPage();
            e.Handled = true;
        }
    }

    private void Address_GotFocus(object sender, KeyboardFocusChangedEventArgs e) => AddressBox.SelectAll();

    private void Address_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The first click only focuses the box, and GotFocus selects all. The click is swallowed
        // so caret placement does not undo the selection; later clicks behave normally.
        if (AddressBox.IsKeyboardFocusWithin) return;
        AddressBox.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// The preview event tunnels down to the focused element, so these shortcuts reach this control
    /// even when the browser or the address box has focus. Alt combinations arrive as Key.System
    /// with the real key in SystemKey. Unmatched keys go to the base handler.
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var handled = true;
        switch (key)
        {
            case System.Windows.Input.Key.L when ctrl: FocusAddress(); break;
            // F5 ignores the cache when Ctrl or Shift is held; Ctrl+R does so with Shift.
            case System.Windows.Input.Key.F5: Reload(ctrl | shift); break;
            case System.Windows.Input.Key.R when ctrl: Reload(shift); break;
            case System.Windows.Input.Key.F12:
                // With the extension popup open, F12 opens the popup's tools instead of the
                // page's.
                if (_extension is { IsOpen: true }) _extension.ShowDevTools();
                else ShowDevTools();
                break;
            case System.Windows.Input.Key.Delete when ctrl && shift: _ = ClearAllAsync(); break;
            case System.Windows.Input.Key.Left when alt: Back(); break;
            case System.Windows.Input.Key.Right when alt: Forward(); break;
            default: handled = false; break;
        }
        if (handled)
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Returns null for absolute URLs whose scheme does not start with "http", such as about: or
    /// the new-tab scheme, and for anything that does not parse.
    /// </summary>
    private static string? HostOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? u.Host : null;

    /// <summary>Esquema, host e porta do endereco, ou null se nao for http(s).</summary>
    private static string? OriginOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? u.GetLeftPart(UriPartial.Authority) : null;
}
