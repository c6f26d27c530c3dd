/*
 * Hosts one web page as an application tab: an ISiteEngine from SiteEngines draws the page, and
 * this control adds the address bar, navigation buttons, an editor for per-tab host rules and a
 * line saying which server answered. The private constructor picks the path. The tab opens the
 * system browser when the saved connection asks for it or the runtime is missing; otherwise it
 * creates the engine, wires its events and waits for Ready before the first load. Engine events
 * are posted to Dispatcher.UIThread before they touch controls. Close sets _disposed, and most
 * handlers check it so late engine callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenveNex.Desktop.Connections.Web.NewTab;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Connections.Web
{
    /// <summary>
    /// Um site aberto pelo próprio RenveNex, como mais uma tab.
    /// O motor é posto por SiteEngines.Create; a vista, barra, regras e servidores não sabem com qual está.
    /// </summary>
    public partial class BrowserTab : UserControl, IConnectionTab
    {
        /// <summary>
        /// Stays null when the page went to the system browser or the runtime was missing, so every
        /// engine call is guarded by a null or IsReady check.
        /// </summary>
        private readonly ISiteEngine? _engine;
        /// <summary>
        /// Set only when the unpacked extension has a popup URL and SiteEngines.CreatePopover
        /// returned a popover; Run and Close check it for null.
        /// </summary>
        private readonly IExtensionPopover? _extension;
        /// <summary>
        /// Last ProxyConnection reported for each host, with hosts compared case-insensitively.
        /// OnConnected fills it, RefreshServed reads it, and ReconnectAsync empties it when the
        /// rules change.
        /// </summary>
        private readonly Dictionary<string, ProxyConnection> _lastByHost = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _initialUrl;
        /// <summary>
        /// Set once by Close. Callbacks posted to the UI thread before that still arrive afterwards
        /// and return early on this flag.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Becomes true only after ApplyCacheOptionsAsync succeeds. Until then, ShowLoading retries
        /// each time a load finishes.
        /// </summary>
        private bool _devToolsApplied;
        /// <summary>
        /// Host of the address last handed to the engine. RefreshServed falls back to it while
        /// Address still reports the previous page.
        /// </summary>
        private string? _pendingHost;
        /// <summary>
        /// The tab's own rule list. It starts from the connection's overrides and is replaced by
        /// ApplyRules, but it is never written back to Connection; ShowRules compares the two.
        /// </summary>
        private List<HostOverride> _rules;
        /// <summary>
        /// Whether Shift was held at the last press on the reload button; Reload_Click reads it and
        /// then resets it.
        /// </summary>
        private bool _shiftDown;

        /// <summary>Para o XAML do tema; fora daí abre-se sempre uma ligação.</summary>
        public BrowserTab() : this(QuickTabConnection.Scratch(), true, NewTabPage.Url, false)
        {
        }

        /// <summary>
        /// Public path: startEngine is always true, so a page or the system browser is opened.
        /// </summary>
        public BrowserTab(Connection connection, bool isQuickTab = false, string? initialUrl = null)
            : this(connection, isQuickTab, initialUrl, true)
        {
        }

        /// <param name="startEngine">
        /// Falso só para o XAML do tema: carrega a vista sem abrir uma página.
        /// </param>
        private BrowserTab(Connection connection, bool isQuickTab, string? initialUrl, bool startEngine)
        {
            // From here to the InitializeComponent call, state is set before any control exists,
            // because ShowAddress and ShowRules later read it.
            Connection = connection;
            _rules = HostRules.Copy(connection.Web.Overrides);
            IsQuickTab = isQuickTab;
            Options = connection.Web.Cache.Clone();
            // Example: a quick tab with no URL starts on NewTabPage.Url, and a saved connection
            // with no URL starts on WebAddress.BuildUrl(connection). A URL passed in wins in both
            // cases.
            _initialUrl = initialUrl ?? (isQuickTab ? NewTabPage.Url : WebAddress.BuildUrl(connection));

            InitializeComponent();
            NewTabPage.FollowTheme();
            SaveSiteButton.IsVisible = isQuickTab;
            // Fills the address bar before the engine exists, so the intended address shows even
            // if the engine never starts.
            ShowAddress(_initialUrl);

            AddressBox.KeyDown += Address_KeyDown;
            AddressBox.GotFocus += (_, _) => AddressBox.SelectAll();
            // Tunnel routing lets the handler see the press before the text box handles it, so the
            // first click can select everything.
            AddressBox.AddHandler(PointerPressedEvent, Address_PointerPressed, RoutingStrategies.Tunnel);
            // Tunnel on the whole tab so shortcuts are seen before child controls, text fields
            // included, consume the key.
            AddHandler(KeyDownEvent, Tab_KeyDown, RoutingStrategies.Tunnel);
            RulesPopup.Child?.AddHandler(KeyDownEvent, RulesPopup_KeyDown, RoutingStrategies.Tunnel);
            // The last argument asks for handled events too, so Shift is recorded even though the
            // button handles its own press; the Click handler runs after this.
            ReloadButton.AddHandler(PointerPressedEvent,
                (_, e) => _shiftDown = e.KeyModifiers.HasFlag(KeyModifiers.Shift), RoutingStrategies.Tunnel, true);

            // The theme's designer instance stops here with only the layout.
            if (!startEngine)
                return;

            // Only saved connections can be sent to the system browser by setting; quick tabs
            // always try the built-in engine.
            if (!isQuickTab && connection.Web.ExternalBrowser)
            {
                OpenExternal();
                ShowRuntimeBanner($"Aberto no browser do sistema: {_initialUrl}");
                SetStatus(TabState.Connected, _initialUrl);
                return;
            }

            // EnsureRuntime returns a message when the runtime cannot be used and null when it
            // can.
            var blocked = SiteEngines.EnsureRuntime();
            if (blocked != null)
            {
                // On macOS, or with no real address to open, the tab stays with the banner and a
                // Failed status instead.
                if (!OperatingSystem.IsMacOS() && !IsBlank(_initialUrl))
                {
                    // Fora do macOS, sem runtime, o endereço abre-se no browser do sistema.
                    OpenExternal();
                    ShowRuntimeBanner($"Aberto no browser do sistema: {_initialUrl}. {blocked}");
                    SetStatus(TabState.Connected, _initialUrl);
                    return;
                }

                ShowRuntimeBanner(blocked);
                SetStatus(TabState.Failed, "Chromium indisponível");
                return;
            }

            // The engine gets the connection, a getter for Options, a storage-clearing callback
            // run on the UI thread, and a raw loader posted to the UI thread, which skips the
            // cache-busting parameter that Load adds.
            _engine = SiteEngines.Create(new SiteEngineOptions(
                connection, () => Options,
                url => Dispatcher.UIThread.InvokeAsync(() => ClearStorageAsync(url)),
                url => Dispatcher.UIThread.Post(() => LoadRaw(url))));
            // The first load waits for Ready, through Browser_Initialized.
            _engine.Ready += () => Dispatcher.UIThread.Post(Browser_Initialized);
            _engine.AddressChanged += address => ShowAddress(address);
            _engine.TitleChanged += () => Dispatcher.UIThread.Post(() => TitleChanged?.Invoke());
            _engine.LoadingStateChanged += (isLoading, canGoBack, canGoForward) =>
                Dispatcher.UIThread.Post(() => ShowLoading(isLoading, canGoBack, canGoForward));
            _engine.LoadFailed += (code, url) => Dispatcher.UIThread.Post(() => SetStatus(
                TabState.Failed, $"{code} ({url})"));
            _engine.DocumentLoaded += response => Dispatcher.UIThread.Post(() => ShowDocument(response));
            _engine.OpenConnectionRequested += id =>
                Dispatcher.UIThread.Post(() => OpenConnectionRequested?.Invoke(id));
            _engine.Connected += proxyConnection => Dispatcher.UIThread.Post(() => OnConnected(proxyConnection));
            _engine.PasskeyRefused += refused => Dispatcher.UIThread.Post(() => ShowPasskeyRefused(refused));
            _engine.FaviconLoaded += bytes => Dispatcher.UIThread.Post(() => ShowFavicon(bytes));
            _engine.PopupRequested += url => Dispatcher.UIThread.Post(() => OpenInNewTabRequested?.Invoke(url));
            // Not posted: OnPageKey must set Handled while the engine is still inside its keydown.
            _engine.KeyPressed += OnPageKey;
            // When the page takes focus, keyboard focus moves to the view that hosts it.
            _engine.PageFocused += () => _engine.View.Focus();
            // A passkey error already known when the engine was created is shown now, in addition
            // to any later PasskeyRefused events.
            if (_engine.PasskeyError is { } passkeyRefused)
                ShowPasskeyRefused(passkeyRefused);

            BrowserHost.Children.Add(_engine.View);

            // The banner warns that this connection's rules are not applied when the local
            // resolver failed to start.
            if (_engine.ProxyError != null)
            {
                ProxyBanner.IsVisible = true;
                ProxyBannerText.Text =
                    $"Não foi possível iniciar o resolvedor local ({_engine.ProxyError}). " +
                    "As regras de servidor desta ligação não estão em vigor.";
            }

            // The rules button appears only with a running engine, since rules are handed to it.
            RulesButton.IsVisible = true;
            ShowRules();

            var extension = UnpackedExtension.Current;
            if (extension?.PopupUrl != null
                && SiteEngines.CreatePopover(ExtensionButton, () => PageAgent, url => OpenInQuickTabRequested?.Invoke(url),
                        PopoverPlacement.Below)
                    is { } popover)
            {
                _extension = popover;
                ExtensionButton.IsVisible = true;
                ToolTip.SetTip(ExtensionButton,
                    $"{extension.Name} · extensão ({extension.Id}). F12 com o popup aberto abre as " +
                    "ferramentas dele.");
                // A loaded icon replaces the default glyph; without one the glyph stays.
                if (ExtensionIcons.Load(extension) is { } icon)
                {
                    ExtensionIcon.Source = icon;
                    ExtensionIcon.IsVisible = true;
                    ExtensionGlyph.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Uma ligação gravada, aberta no browser do RenveNex com as regras e opções da ligação em vez das da
        /// tab rápida.
        /// </summary>
        public static BrowserTab Open(Connection connection, TabServices services)
        {
            // Consent handling uses the session's settings before the tab is built.
            GoogleConsentKeeper.Use(services.Session.Settings);
            return new BrowserTab(connection, false);
        }

        public static BrowserTab OpenQuick(AppSettings settings, string? url = null)
        {
            GoogleConsentKeeper.Use(settings);
            // A quick tab uses a scratch connection; a null url ends on the New tab page.
            return new BrowserTab(QuickTabConnection.Scratch(), true, url);
        }

        public Connection Connection { get; private set; }
        public IReadOnlyList<HostOverride> Rules => _rules;
        /// <summary>
        /// Null after Close or without an engine, so the extension popup stops reaching a closed
        /// page.
        /// </summary>
        public IExtensionPage? PageAgent => _disposed ? null : _engine?.Page;
        public bool IsQuickTab { get; }
        public CacheOptions Options { get; private set; }

        public event Action<TabStatus>? StatusChanged;
        /// <summary>
        /// The accessors are empty: subscribers are dropped and never called by this tab.
        /// </summary>
        public event Action Ended
        {
            add { }
            remove { }
        }
        public event Action<Bitmap?>? FaviconChanged;
        public event Action? CloseRequested;
        public event Action? TitleChanged;
        public event Action<string>? OpenInNewTabRequested;
        public event Action<string>? OpenInQuickTabRequested;
        public event Action<BrowserTab>? SaveAsConnectionRequested;
        /// <summary>Um atalho da página de Páginas rápidas a abrir uma ligação gravada.</summary>
        public event Action<Guid>? OpenConnectionRequested;

        /// <summary>
        /// Fallback order: the engine's title unless it is empty or "about:blank", then the
        /// connection name for a saved tab, then the host of the address, and finally "Tab rápida".
        /// </summary>
        public string Title
        {
            get
            {
                if (_engine != null && !string.IsNullOrWhiteSpace(_engine.Title)
                    && _engine.Title != "about:blank")
                    return _engine.Title;

                if (!IsQuickTab)
                    return Connection.Name;

                return HostOf(Address) ?? "Tab rápida";
            }
        }
        public string Protocol => "HTTP";

        /// <summary>Se a tab está na página de Nova tab.</summary>
        public bool IsOnNewTabPage => NewTabPage.IsNewTab(Address);
        /// <summary>
        /// Starts as Connecting; SetStatus replaces the value and raises StatusChanged.
        /// </summary>
        public TabStatus Status { get; private set; } = new(TabState.Connecting, "A abrir");
        /// <summary>
        /// Empty when there is no engine, which IsBlank and HostOf treat as no page.
        /// </summary>
        public string Address => _engine?.Address ?? "";

        private void Address_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter sends whatever was typed; Navigate decides whether it is an address or a
                // search.
                Navigate(AddressBox.Text ?? "");
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Repõe o endereço da página e devolve-lhe o foco.
                AddressBox.Text = IsBlank(Address) ? "" : CacheBuster.Strip(Address);
                FocusPage();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Foca a barra ao clicar nela e selecciona o endereço todo.
        /// </summary>
        private void Address_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the first click into an unfocused box selects everything; later clicks go to
            // the box so the caret can be placed.
            if (!AddressBox.IsKeyboardFocusWithin)
            {
                AddressBox.Focus();
                AddressBox.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Atalhos com o foco na tab (⌘R, F5…).
        /// </summary>
        private void Tab_KeyDown(object? sender, KeyEventArgs e)
        {
            // inTextField tells the shortcut map whether the key came from a text box or its
            // presenter.
            var command = BrowserShortcuts.Map(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS(),
                inTextField: e.Source is TextBox or TextPresenter);
            // Unmapped keys are left unhandled so they keep routing.
            if (Run(command))
                e.Handled = true;
        }

        /// <summary>
        /// Uma tecla vinda da página. O comando corre por Post no Dispatcher da UI, depois de o motor acabar
        /// o keydown dele.
        /// </summary>
        private void OnPageKey(KeyEventArgs e, bool inTextField)
        {
            if (_disposed)
                return;

            // Keys from the page carry their own inTextField flag from the engine.
            var command = BrowserShortcuts.Map(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS(), inTextField);
            if (command != BrowserCommand.None)
            {
                // Handled is set now so the engine does not act on the key; the command itself
                // runs after the engine's keydown ends.
                e.Handled = true;
                Dispatcher.UIThread.Post(() => Run(command));
                return;
            }

            // Um atalho que pode ser da janela sobe a partir desta tab, para a janela o tratar.
            if (BrowserShortcuts.MayBeWindowShortcut(e.Key, e.KeyModifiers))
            {
                // The same event arguments are re-raised as a KeyDownEvent from this control so
                // they bubble up to the window.
                e.RoutedEvent = InputElement.KeyDownEvent;
                e.Source = this;
                RaiseEvent(e);
            }
        }

        /// <summary>
        /// Returns true only for the commands it runs; None and anything else return false so the
        /// caller leaves the key unhandled.
        /// </summary>
        private bool Run(BrowserCommand command)
        {
            switch (command)
            {
                case BrowserCommand.FocusAddress:
                    FocusAddress();
                    return true;
                case BrowserCommand.Reload:
                    Reload(false);
                    return true;
                case BrowserCommand.HardReload:
                    Reload(true);
                    return true;
                case BrowserCommand.DevTools:
                {
                    // Com o popup da extensão aberto, o inspector é o dele, não o da página por baixo.
                    var popover = _extension;
                    if (popover is { IsOpen: true })
                        popover.ShowDevTools();
                    else
                        ShowDevTools();
                    return true;
                }
                case BrowserCommand.ClearAll:
                    // Started without awaiting; ClearStorageAsync swallows errors, so the hard
                    // reload still follows.
                    _ = ClearAllAsync();
                    return true;
                case BrowserCommand.Back:
                    Back();
                    return true;
                case BrowserCommand.Forward:
                    Forward();
                    return true;
                default:
                    return false;
            }
        }

        public void FocusAddress()
        {
            AddressBox.Focus();
            AddressBox.SelectAll();
        }

        public void FocusPage() => _engine?.FocusPage();

        public void Navigate(string input)
        {
            // Sem esquema, um nome de servidor vira endereço e uma frase vira pesquisa.
            var url = WebSearch.Resolve(input);
            // A null from Resolve means no address or search could be made from the input.
            if (url == null)
            {
                // Empty or whitespace input returns quietly; only non-empty input marks the bar in
                // red with a reason.
                if (input.Trim().Length > 0)
                {
                    // Diz-se porque não abre, e o foco fica na barra para corrigir.
                    SetBrush(AddressBox, BorderBrushProperty, "Danger");
                    ToolTip.SetTip(AddressBox,
                        "Isto parece um endereço que este browser não abre. Não foi pesquisado, " +
                        "para não enviar credenciais ao Google.");
                }
                return;
            }
            // A valid input removes any earlier red border and tooltip.
            AddressBox.ClearValue(BorderBrushProperty);
            ToolTip.SetTip(AddressBox, null);
            if (_engine == null)
            {
                // Sem runtime, o endereço vai para o browser do sistema.
                OpenExternal(url);
                return;
            }

            // Load may add the cache-busting parameter; focus then moves to the page.
            Load(url);
            FocusPage();
        }

        /// <summary>
        /// Reload, DevTools, Back and Forward do nothing until the engine reports IsReady.
        /// </summary>
        public void Reload(bool ignoreCache)
        {
            if (_engine is { IsReady: true })
                _engine.Reload(ignoreCache);
        }

        public void ShowDevTools()
        {
            if (_engine is { IsReady: true })
                _engine.ShowDevTools();
        }

        public void Back()
        {
            if (_engine is { IsReady: true })
                _engine.Back();
        }

        public void Forward()
        {
            if (_engine is { IsReady: true })
                _engine.Forward();
        }

        public async Task ClearAllAsync()
        {
            // Storage for the current address is cleared first, then the page is reloaded ignoring
            // the cache.
            await ClearStorageAsync(Address);
            Reload(true);
        }

        /// <summary>
        /// Can be called more than once. The flag is set first, so anything posted meanwhile
        /// returns; then the popover is disposed, the view detached, the engine disposed, and the
        /// host told to close.
        /// </summary>
        public void Close()
        {
            if (_disposed)
                return;

            _disposed = true;
            _extension?.Dispose();
            if (_engine != null)
            {
                BrowserHost.Children.Remove(_engine.View);
                _engine.Dispose();
            }
            SetStatus(TabState.Closed, "Fechado");
            CloseRequested?.Invoke();
        }

        private void Extension_Click(object? sender, RoutedEventArgs e)
        {
            // Without an engine there is no page for the popover.
            if (_disposed || _engine == null)
                return;

            _extension?.Open();
        }

        private void ShowFavicon(byte[]? bytes)
        {
            if (!_disposed)
                FaviconChanged?.Invoke(bytes == null ? null : FaviconImage.Decode(bytes));
        }

        private void SetStatus(TabState state, string message)
        {
            // Every status change goes through here, so StatusChanged always carries the new
            // Status.
            Status = new TabStatus(state, message);
            StatusChanged?.Invoke(Status);
        }

        private void Browser_Initialized()
        {
            if (_engine is not { IsReady: true } || _disposed)
                return;
            // _initialUrl can be empty only when the caller passed an empty string; then the tab
            // waits for typing with focus in the bar.
            if (!string.IsNullOrEmpty(_initialUrl))
                Load(_initialUrl);
            else
            {
                FocusAddress();
                SetStatus(TabState.Connected, "Tab rápida");
            }

            // Cache options are applied after the first load starts; ShowLoading retries if this
            // fails.
            _ = ApplyDevToolsOptionsAsync();
        }

        /// <summary>Aplica as opções de cache da tab quando o motor está pronto.</summary>
        private async Task ApplyDevToolsOptionsAsync()
        {
            if (_engine is not { IsReady: true } || _disposed)
                return;
            try
            {
                // If this throws, _devToolsApplied stays false and the next finished load tries
                // again.
                await _engine.ApplyCacheOptionsAsync(Options);
                _devToolsApplied = true;
            }
            catch (Exception)
            {
                // Sem as opções aplicadas a página continua aberta.
            }
        }

        private async Task ClearStorageAsync(string url)
        {
            if (_engine is not { IsReady: true } || _disposed)
                return;

            try
            {
                // Errors are dropped so callers such as ClearAllAsync still go on to reload.
                await _engine.ClearStorageAsync(url);
            }
            catch (Exception)
            {
                // Sem a limpeza a página continua como estava.
            }
        }

        private void Load(string url)
        {
            // Com a cache desligada junta-se ao endereço um parâmetro único, para nenhuma cache pelo caminho
            // responder por ele.
            LoadRaw(Options.CacheBuster && WebAddress.TryParse(url, out _) && !CacheBuster.Has(url)
                ? CacheBuster.Apply(url, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                : url);
        }

        private void LoadRaw(string url)
        {
            if (_disposed || _engine == null)
                return;

            // The pending host is recorded before the engine loads, so RefreshServed can match a
            // Connected event for the new host before Address changes.
            _pendingHost = HostOf(url);
            ShowAddress(url);
            // The status text hides the cache-busting parameter; blank pages read "Tab rápida".
            SetStatus(TabState.Connecting, IsBlank(url) ? "Tab rápida" : CacheBuster.Strip(url));
            _engine.Load(url);
        }

        private void ShowAddress(string address)
        {
            // Não se reescreve o que está a ser escrito na barra.
            if (!AddressBox.IsKeyboardFocusWithin)
                AddressBox.Text = IsBlank(address) ? "" : CacheBuster.Strip(address);
            // Every address change redraws the served-by line for the new host.
            RefreshServed();
        }

        /// <summary>
        /// Empty, "about:blank" and the New tab page all count as no page: the bar shows nothing
        /// and OpenExternal skips them.
        /// </summary>
        private static bool IsBlank(string address) => string.IsNullOrEmpty(address)
            || address == "about:blank" || NewTabPage.IsNewTab(address);

        private void ShowLoading(bool isLoading, bool canGoBack, bool canGoForward)
        {
            if (_disposed)
                return;

            // A finished load retries the cache options until they apply once.
            if (!isLoading && !_devToolsApplied)
                _ = ApplyDevToolsOptionsAsync();

            Loading.IsVisible = isLoading;
            BackButton.IsEnabled = canGoBack;
            ForwardButton.IsEnabled = canGoForward;
            // Disabled navigation buttons are also dimmed to 40% opacity.
            BackButton.Opacity = canGoBack ? 1 : 0.4;
            ForwardButton.Opacity = canGoForward ? 1 : 0.4;
            if (isLoading)
                DocumentText.Text = "";
            else if (Status.State == TabState.Connecting)
            {
                SetStatus(TabState.Connected, IsBlank(Address) ? "Tab rápida" : CacheBuster.Strip(Address));
                TitleChanged?.Invoke();
            }
        }

        private void ShowDocument(DocumentResponse response)
        {
            // Example: status 200, no Cache-Control and Age 120 give "200 · cache-control: — ·
            // age: 120"; x-cache and the server are added only when present.
            var facts = new List<string>
            {
                response.Status.ToString(System.Globalization.CultureInfo.InvariantCulture),
                $"cache-control: {response.CacheControl ?? "—"}",
            };
            if (response.Age != null)
                facts.Add($"age: {response.Age}");
            if (response.CacheStatus != null)
                facts.Add($"x-cache: {response.CacheStatus}");
            if (response.Server != null)
                facts.Add(response.Server);
            DocumentText.Text = string.Join(" · ", facts);
        }

        private void OnConnected(ProxyConnection connection)
        {
            // A newer result for the same host replaces the older one.
            _lastByHost[connection.Host] = connection;
            RefreshServed();
        }

        private void RefreshServed()
        {
            // Uses the page's host, or the pending one while a load starts. With no result for
            // that host, the previous line is left as it was.
            var host = HostOf(Address) ?? _pendingHost;
            if (host == null || !_lastByHost.TryGetValue(host, out var connection))
                return;

            // Three cases: a failed connection shows target and port in Danger, a rule match shows
            // the endpoint in Accent, and a normal lookup shows it in Success.
            if (connection.Error != null)
            {
                ServedText.Text = $"{host}: falhou a ligação a {connection.Target}:{connection.Port} " +
                                  $"({connection.Error})";
                SetBrush(ServedDot, Shape.FillProperty, "Danger");
            }
            else if (connection.Overridden)
            {
                ServedText.Text = $"{host} servido por {connection.Endpoint} · regra";
                SetBrush(ServedDot, Shape.FillProperty, "Accent");
            }
            else
            {
                ServedText.Text = $"{host} servido por {connection.Endpoint} · DNS";
                SetBrush(ServedDot, Shape.FillProperty, "Success");
            }
        }

        private void ShowRules()
        {
            // Only enabled rules are counted and listed, but the unsaved check compares the whole
            // list, disabled rules included.
            var active = _rules.Where(rule => rule.Enabled).ToList();
            // Regras mudadas nesta tab e ainda não gravadas: avisa-se em vez de parecerem as da ligação.
            var unsaved = !HostRules.Same(_rules, Connection.Web.Overrides);
            // Example: two enabled rules equal to the connection's give "2" in Accent on an
            // AccentSoft button; edit one in the tab and the count turns Warning with no
            // background.
            var brushKey = active.Count == 0 ? "Text" : unsaved ? "Warning" : "Accent";
            RulesText.Text = active.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            RulesText.IsVisible = active.Count > 0;
            SetBrush(RulesText, TextBlock.ForegroundProperty, brushKey);
            SetBrush(RulesIcon, Shape.StrokeProperty, brushKey);

            if (active.Count > 0 && !unsaved)
                SetBrush(RulesButton, BackgroundProperty, "AccentSoft");
            else
                RulesButton.ClearValue(BackgroundProperty);

            var description = string.Join(Environment.NewLine, active.Select(rule =>
                rule.Pattern + " → " + rule.Target + (rule.Port is { } port ? ":" + port : "")));
            RulesTip.Text = active.Count == 0
                ? "Mande um host para outro IP ou servidor nesta tab, sem gravar a ligação."
                : unsaved
                    ? description + Environment.NewLine +
                      "Aplicadas só a esta tab; a ligação gravada não as tem."
                    : description;
        }

        /// <summary>
        /// Binds to the resource instead of copying it, so the colour follows theme changes.
        /// </summary>
        private static void SetBrush(StyledElement target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));

        private void Rules_Click(object? sender, RoutedEventArgs e)
        {
            // The editor opens with the tab's current rules, not the connection's.
            LiveRules.Load(_rules);
            // Só há regras gravadas para repor quando a tab está ligada a uma ligação; a rápida não tem nenhuma.
            ResetRulesButton.IsVisible = !IsQuickTab;
            RulesPopup.IsOpen = true;
            // Depois de o popup abrir: sem regras junta-se uma, senão foca-se a primeira.
            Dispatcher.UIThread.Post(() =>
            {
                if (LiveRules.Count == 0)
                    LiveRules.AddRule();
                else
                    LiveRules.FocusFirst();
            }, DispatcherPriority.Input);
        }

        private void RulesPopup_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter inside the popup applies the rules; Escape closes it and leaves the tab's
                // rules unchanged.
                e.Handled = true;
                ApplyRules();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                RulesPopup.IsOpen = false;
            }
        }

        private void ApplyRules_Click(object? sender, RoutedEventArgs e) => ApplyRules();

        /// <summary>
        /// Only refills the editor; nothing changes until Apply.
        /// </summary>
        private void ResetRules_Click(object? sender, RoutedEventArgs e) => LiveRules.Load(Connection.Web.Overrides);

        private void CancelRules_Click(object? sender, RoutedEventArgs e) => RulesPopup.IsOpen = false;

        private void ApplyRules()
        {
            // Read returns either the parsed rules or an error together with the control that
            // caused it.
            var (rules, error, culprit) = LiveRules.Read();
            if (error != null)
            {
                // Fica aberto para corrigir a regra errada.
                culprit?.Focus();
                return;
            }

            // Order: keep the rules, hand them to the engine, close the popup, redraw the button,
            // then reconnect in the background.
            _rules = rules;
            _engine?.UseRules(rules);
            RulesPopup.IsOpen = false;
            ShowRules();
            _ = ReconnectAsync();
        }

        /// <summary>
        /// Fecha as ligações do proxy desta página e recarrega-a, para os pedidos seguintes já seguirem as
        /// regras aplicadas. Corre em segundo plano: o fecho pode demorar.
        /// </summary>
        private async Task ReconnectAsync()
        {
            if (_engine == null || _disposed)
                return;

            // Results gathered under the old rules are dropped so the served-by line does not
            // describe them.
            _lastByHost.Clear();
            ServedText.Text = "A ligar de novo com as regras aplicadas";
            SetBrush(ServedDot, Shape.FillProperty, "Muted");

            try
            {
                // Espera-se pelo fecho das ligações, no máximo três segundos.
                await _engine.CloseAllConnectionsAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception)
            {
                // Sem as ligações fechadas a página recarrega à mesma; as regras só pesam nas seguintes.
            }

            // The tab may have been closed while waiting.
            if (_disposed)
                return;

            // A hard reload runs only when there is a real page; an empty address or "about:blank"
            // stays as it is.
            if (Address is { Length: > 0 } address && address != "about:blank")
                Reload(true);
        }

        private void ShowPasskeyRefused(string reason)
        {
            // Shares the banner with the proxy error, so this text replaces that message when both
            // happen.
            ProxyBanner.IsVisible = true;
            ProxyBannerText.Text = $"O Chromium não aceitou permitir passkeys com certificado inválido ({reason}). " +
                                   "O login com passkey não vai funcionar nesta ligação.";
        }

        private void ShowRuntimeBanner(string message)
        {
            RuntimeBannerText.Text = message;
            RuntimeBanner.IsVisible = true;
        }

        // Abre o sítio no browser do sistema. Chamado sem argumento, vai o endereço que a tab já tem ou, sem
        // ele, o inicial.
        private void OpenExternal(string? address = null)
        {
            try
            {
                // A passed address is used as given; otherwise the current page without the
                // cache-busting parameter, or the initial URL unless it is blank.
                var target = address
                             ?? (!IsBlank(Address) ? CacheBuster.Strip(Address) :
                                 IsBlank(_initialUrl) ? "" : _initialUrl);
                if (target.Length == 0)
                    return;

                SystemBrowser.Open(target);
            }
            catch (Exception ex)
            {
                // Failures to open the system browser show in the runtime banner instead of
                // escaping.
                ShowRuntimeBanner("Não foi possível abrir o browser do sistema: " + ex.Message);
            }
        }

        private void SaveConnection_Click(object? sender, RoutedEventArgs e) => SaveAsConnectionRequested?.Invoke(this);

        private void OpenExternal_Click(object? sender, RoutedEventArgs e) => OpenExternal();

        private void Back_Click(object? sender, RoutedEventArgs e) => Back();

        private void Forward_Click(object? sender, RoutedEventArgs e) => Forward();

        private void Reload_Click(object? sender, RoutedEventArgs e)
        {
            // The flag is reset so the next plain click does a normal reload.
            Reload(_shiftDown);
            _shiftDown = false;
        }

        private void ClearAll_Click(object? sender, RoutedEventArgs e) => _ = ClearAllAsync();

        private void DevTools_Click(object? sender, RoutedEventArgs e) => ShowDevTools();

        /// <summary>
        /// Returns the host only for absolute URLs whose scheme starts with "http"; about:blank,
        /// the New tab page and other schemes give null.
        /// </summary>
        private static string? HostOf(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith(
                "http", StringComparison.OrdinalIgnoreCase)
                ? uri.Host
                : null;
    }
}
