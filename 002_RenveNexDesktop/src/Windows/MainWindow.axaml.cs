using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Services;
using IExtensionPopover = RenveNex.Desktop.Connections.Web.IExtensionPopover;

namespace RenveNex.Desktop.Views;

public partial class MainWindow : Window
{
    readonly VaultSession _session;
    readonly KnownHosts _knownHosts;
    readonly SessionPanes _panes;
    bool _exiting;
    bool _unlockPending;
    UnlockWindow? _unlockWindow;
    const double DefaultWidth = 1920;
    const double DefaultHeight = 1080;
    NativeMenuItem? _quickTabMenuItem;
    NativeMenuItem? _snippetsMenuItem;
    GridLength _sidebarWidth;
    readonly HashSet<string> _collapsedSections = new();
    readonly HashSet<Guid> _expandedGroups = new();
    readonly Dictionary<Guid, List<SidebarNode>> _connectionRows = new();
    readonly Dictionary<SidebarNode, SidebarNode> _parents = new();
    bool _fixingSelection;
    Point _dragOrigin;
    SidebarNode? _dragNode;
    PointerPressedEventArgs? _dragStart;
    SidebarNode? _pendingCollapse;
    TreeViewItem? _dropHighlight;
    readonly Dictionary<TabStripItem, Connection> _tabConnections = new();
    readonly Dictionary<TabStripItem, TabParts> _tabParts = new();
    readonly Dictionary<TabStripItem, DispatcherTimer> _autoClose = new();
    const int AutoCloseSeconds = 8;
    TabStripItem? _dragTab;
    TabStrip? _dragStrip;
    Point _dragFrom;
    bool _tabDragging;
    Action? _quickTabOpener;
    IExtensionPopover? _vaults;

    public MainWindow() : this(DesignSession()) { }

    public MainWindow(VaultSession session)
    {
        _session = session;
        _knownHosts = KnownHosts.Default();
        InitializeComponent();

        // The two panes live inside SessionHost, with the splitter between them, so a change of
        // layout never removes the sessions that are open.
        _panes = new SessionPanes(SessionHost, Tabs, TabsAside, TabBar, TabBarAside, PaneSplitter)
        {
            LeftFraction = session.Settings.SessionSplitLeft,
        };
        _panes.Changed += UpdateSessionLabel;

        // Listen for the lock before loading the tree.
        _session.Locked += () => Dispatcher.UIThread.Post(OnLocked);

        RestoreWindowSize();
        Opened += (_, _) => RefreshTree();
        AddHandler(PointerPressedEvent, OnActivityPointerPressed, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
        PropertyChanged += OnWindowPropertyChanged;
        Closed += OnWindowClosed;
        Closed += UnhookTheme;

        Tree.AddHandler(PointerPressedEvent, Tree_PointerPressed, RoutingStrategies.Tunnel);
        Tree.AddHandler(PointerReleasedEvent, Tree_PointerReleased, RoutingStrategies.Tunnel);
        Tree.PointerMoved += Tree_PointerMoved;
        Tree.Tapped += Tree_Tapped;
        Tree.ContextRequested += Tree_ContextRequested;
        Tree.AddHandler(DragDrop.DragOverEvent, Tree_DragOver);
        Tree.AddHandler(DragDrop.DropEvent, Tree_Drop);
        Tree.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);

        SessionHost.AddHandler(PointerPressedEvent, SessionHost_PointerPressed, RoutingStrategies.Tunnel);
        foreach (var strip in new[] { Tabs, TabsAside })
        {
            strip.AddHandler(PointerPressedEvent, Tabs_PointerPressed, RoutingStrategies.Tunnel);
            strip.PointerMoved += Tabs_PointerMoved;
            strip.PointerReleased += Tabs_PointerReleased;
            strip.PointerCaptureLost += Tabs_PointerCaptureLost;
        }

        Chrome.SidebarPressed += OnToggleSidebar;
        Chrome.MenuPressed += OpenAppMenu;
        ThemeManager.Changed += OnThemeChanged;

        Snippets.Attach(session, ActiveTerminal);
        Snippets.CloseRequested += CloseSnippets;
        SearchShortcutText.Text = Shortcuts.Label("K");

        if (App.Updates is { } updates)
        {
            updates.Changed += ShowUpdate;
            Closed += (_, _) => updates.Changed -= ShowUpdate;
            ShowUpdate();
        }

        TabIcon = BuildTabIcon;
        KeepsFailedTabs = content => content is Connections.Web.BrowserTab; // a page that failed may still be retried
        SessionAdded += OnTabAttached;
        QuickTabOpener = OpenBlankQuickTab;
        RefreshNewTab = SeedNewTab;
        NewTabShortcutsCleared += ClearNewTab;
        _vaults = CreateVaults();
        VaultsOpener = ToggleVaults;
        UpdateEmptyState();
    }

    /// <summary>
    /// Number of sessions currently open in this window.
    /// </summary>
    public int OpenSessionCount => _panes.Count;

    void ShowUpdate()
    {
        var update = App.Updates?.Available?.Version;
        UpdateButton.IsVisible = update != null;
        ToolTip.SetTip(UpdateButton, "Há uma versão nova: " + update);
    }

    void Update_Click(object? sender, RoutedEventArgs e) => App.Updates?.ShowAvailable();

    async void CheckUpdates()
    {
        if (App.Updates is { } updater)
            updater.CheckNow();
        else
            await ConfirmWindow.InformAsync(
                this,
                "CYMENEX Connect",
                "Esta cópia da CYMENEX Connect não recebe atualizações automáticas.",
                "IconInfo");
    }

    void ShowReleaseNotes()
    {
        if (App.Updates is { } updater)
            new ReleaseNotesWindow(updater).ShowDialog(this);
    }

    static VaultSession DesignSession()
    {
        var dir = Path.Combine(Path.GetTempPath(), "renvenex-design-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);

        var session = new VaultSession(new VaultStore(Path.Combine(dir, "vault.mcv"), new PortableMachineProtector()),
            new AppSettings());
        session.Attach(RenveNex.Core.Vault.Vault.Create("design-time-master-password", new PortableMachineProtector(),
            new Argon2Parameters(MemoryKib: 1024, Iterations: 1, Parallelism: 1)));
        return session;
    }

    public event Action? ExitRequested;
    public event Action<bool>? LockStateChanged;
    public IPasswordSource? PasswordSource { get; set; }

    /// <summary>
    /// Re-reads the tree's data from the session.
    /// </summary>
    public void RefreshForTests() => RefreshTree();

    /// <summary>
    /// Test-only: opens a connection directly.
    /// </summary>
    public void OpenForTests(Connection connection) => OpenConnection(connection);

    // --- Window size ---

    /// <summary>
    /// Captures the window size before it is locked, closed, or exited. The value is only
    /// stored in settings — the caller decides when the file is written.
    /// </summary>
    void RememberWindowSize()
    {
        var maximised = WindowState == WindowState.Maximized || WindowState == WindowState.FullScreen;

        // Only persist the size when the window is in its normal state.
        if (WindowState == WindowState.Normal)
        {
            if (Bounds.Width > 100 && Bounds.Height > 100)
            {
                _session.Settings.WindowWidth = Bounds.Width;
                _session.Settings.WindowHeight = Bounds.Height;
            }
        }

        _session.Settings.WindowMaximised = maximised;
    }

    /// <summary>
    /// Restores the saved size, clamped to what fits on the current screen — including the
    /// case where the monitor changed since it was saved.
    /// </summary>
    void RestoreWindowSize()
    {
        var settings = _session.Settings;

        if (Screens.Primary is { } screen)
        {
            var available = screen.WorkingArea.ToRect(screen.Scaling);

            // A saved size that covers the whole work area without being maximised is
            // suspicious, so fall back to the defaults instead.
            if (settings.WindowWidth >= available.Width - 2 &&
                settings.WindowHeight >= available.Height - 2 &&
                !settings.WindowMaximised)
            {
                settings.WindowWidth = DefaultWidth;
                settings.WindowHeight = DefaultHeight;
            }

            Width = Math.Min(Math.Max(settings.WindowWidth, MinWidth), available.Width);
            Height = Math.Min(Math.Max(settings.WindowHeight, MinHeight), available.Height);
        }
        else
        {
            Width = Math.Max(settings.WindowWidth, MinWidth);
            Height = Math.Max(settings.WindowHeight, MinHeight);
        }

        if (settings.WindowMaximised)
        {
            WindowState = WindowState.Maximized;
        }
    }

    void OnStateChanged()
    {
        if (WindowState == WindowState.Minimized &&
            _session.Settings.LockOnMinimize && _session.IsUnlocked)
        {
            _session.Lock();
        }
    }

    /// <summary>
    /// Brings the main window to the foreground: show and activate it. If the vault is locked,
    /// activates the unlock window, or shows it if an unlock is pending.
    /// </summary>
    public void BringToFront()
    {
        if (!_session.IsUnlocked)
        {
            if (_unlockWindow != null) { _unlockWindow.Activate(); return; }
            if (_unlockPending) PromptUnlock(exitWhenCancelled: false);
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = _session.Settings.WindowMaximised
                ? WindowState.Maximized : WindowState.Normal;
        }
        Activate();
    }

    public void ExitApplication()
    {
        _exiting = true;
        ExitRequested?.Invoke();
    }

    void OnLocked()
    {
        NewTabShortcutsCleared?.Invoke();
        var wasVisible = IsVisible;

        if (wasVisible)
        {
            RememberWindowSize();
            _session.Settings.Save();
        }

        Hide();
        LockStateChanged?.Invoke(true);

        if (wasVisible)
            PromptUnlock(exitWhenCancelled: true);
        else
            _unlockPending = true;
    }

    public event Action? NewTabShortcutsCleared;

    void PromptUnlock(bool exitWhenCancelled)
    {
        _unlockPending = false;
        var unlock = new UnlockWindow(_session);
        _unlockWindow = unlock;
        var unlocked = false;

        unlock.Unlocked += () =>
        {
            unlocked = true;
            LockStateChanged?.Invoke(false);
            RefreshTree();
            Snippets.Refresh();

            Show();
            WindowState = _session.Settings.WindowMaximised
                              ? WindowState.Maximized : WindowState.Normal;
            Activate();
            unlock.Close();
        };

        unlock.Closed += (_, _) =>
        {
            _unlockWindow = null;
            if (unlocked) return;

            if (exitWhenCancelled)
                ExitApplication();
            else
                _unlockPending = true;
        };

        unlock.Show();
    }

    // Closing the window hides it instead of quitting; all sessions are only shut down
    // when exit was requested or the application/OS is shutting down. The window size is
    // saved in either case.
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        var really = _exiting || e.CloseReason is WindowCloseReason.ApplicationShutdown
                                                  or WindowCloseReason.OSShutdown;

        if (!really)
        {
            e.Cancel = true;
            if (_session.IsUnlocked)
            {
                RememberWindowSize();
                _session.Settings.Save();
            }
            Hide();
            return;
        }

        CloseAllTabs();
        if (_session.IsUnlocked && IsVisible) RememberWindowSize();

        _session.Settings.Save();
        base.OnClosing(e);
    }

    void OnThemeChanged()
    {
        // Repaint what this code colours itself: the tree and the tabs' status dots.
        RefreshTree();

        foreach (var tab in _panes.All)
        {
            if (!_tabParts.TryGetValue(tab, out var parts)) continue;
            if (parts.Dot is { } dot && SessionOf(tab) is { } s) SetBrush(dot, StatusBrush(s.Status.State));
        }

        UpdateSessionLabel();
    }

    void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        _session.NoteActivity();
        // F1 opens the About dialog.
        if (e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            ShowAbout();
            return;
        }

        // Shift+F10 opens the app menu.
        if (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift)
        {
            e.Handled = true;
            OpenAppMenu(Chrome);
            return;
        }

        // On macOS the native menu already handles these shortcuts.
        if (OperatingSystem.IsMacOS() || !_session.IsUnlocked)
            return;

        // Inside the session area, only the close-tab, sidebar and lock shortcuts still fire.
        var inSessionArea = SessionHasFocus();
        if (inSessionArea && e.Key is not (Key.B or Key.L or Key.W))
            return;

        Action? shortcut = e.Key switch
        {
            Key.W when Shortcuts.Is(e, Key.W, KeyModifiers.None) => CloseActiveTab,
            Key.B when Shortcuts.Is(e, Key.B, KeyModifiers.None) => ToggleSidebar,
            Key.K when Shortcuts.Is(e, Key.K, KeyModifiers.None) => FocusSearch,
            Key.L when Shortcuts.Is(e, Key.L, KeyModifiers.None) => LockVault,
            Key.OemComma when Shortcuts.Is(e, Key.OemComma, KeyModifiers.None) => OpenSettings,
            Key.T when Shortcuts.Is(e, Key.T, KeyModifiers.None) => OpenQuickTab,
            Key.T when Shortcuts.Is(e, Key.T, KeyModifiers.Shift) => OpenConsole,
            Key.S when Shortcuts.Is(e, Key.S, KeyModifiers.Shift) => ToggleSnippets,
            _ => null
        };

        if (shortcut is not null)
        {
            e.Handled = true;
            shortcut();
        }
    }

    bool SessionHasFocus() =>
        FocusManager?.GetFocusedElement() is Visual focused &&
        SessionHost.IsVisualAncestorOf(focused);

    // --- Native menu ---

    public NativeMenu BuildNativeMenu()
    {
        var file = new NativeMenu();
        file.Add(CreateMenuItem("Nova ligação", () => CreateConnection(SelectedGroup()), Key.N));
        file.Add(CreateMenuItem("Nova pasta", () => CreateFolder(SelectedGroup()), Key.N, KeyModifiers.Shift));

        var quickTab = CreateMenuItem("Tab rápida", OpenQuickTab, Key.T);
        file.Add(quickTab);

        // Follows the visibility of the sidebar's console button.
        var console = CreateMenuItem("Consola", OpenConsole, Key.T, KeyModifiers.Shift);
        console.IsVisible = ConsoleButton.IsVisible;
        file.Add(console);

        file.Add(new NativeMenuItemSeparator());

        var import = new NativeMenu();
        import.Add(CreateMenuItem("Terminals…", ImportTerminals));
        import.Add(CreateMenuItem("FileZilla…", ImportFileZilla));
        import.Add(CreateMenuItem("CYMENEX Connect…", ImportPrilaFen));
        file.Add(new NativeMenuItem("Importar") { Menu = import });

        file.Add(CreateMenuItem("Exportar…", Export));
        file.Add(new NativeMenuItemSeparator());
        file.Add(CreateMenuItem("Fechar sessão", CloseActiveTab, Key.W));
        file.Add(CreateMenuItem("Fechar todas as sessões", CloseAllTabs, Key.W, KeyModifiers.Shift));

        var view = new NativeMenu();
        view.Add(CreateMenuItem("Mostrar ou ocultar a lista", ToggleSidebar, Key.B));
        view.Add(CreateMenuItem("Procurar", FocusSearch, Key.K));
        var snippets = CreateMenuItem("Snippets", ToggleSnippets, Key.S, KeyModifiers.Shift);
        snippets.ToggleType = MenuItemToggleType.CheckBox;
        view.Add(snippets);
        view.Add(new NativeMenuItemSeparator());
        view.Add(CreateMenuItem("Alternar modo claro e escuro", ThemeManager.Toggle));

        var vault = new NativeMenu();
        vault.Add(CreateMenuItem("Bloquear cofre", LockVault, Key.L));

        var help = new NativeMenu();
        help.Add(CreateMenuItem("Acerca do CYMENEX Connect", ShowAbout));

        var menu = new NativeMenu();
        menu.Add(new NativeMenuItem("Ficheiro") { Menu = file });
        menu.Add(new NativeMenuItem("Ver") { Menu = view });
        menu.Add(new NativeMenuItem("Cofre") { Menu = vault });
        menu.Add(new NativeMenuItem("Ajuda") { Menu = help });

        _quickTabMenuItem = quickTab;
        quickTab.IsVisible = QuickTabButton.IsVisible;

        _snippetsMenuItem = snippets;
        UpdateSnippets();
        return menu;
    }

    // The title bar's app menu.
    void OpenAppMenu(Control anchor)
    {
        BuildAppMenu().Open(anchor);
    }

    internal ContextMenu BuildAppMenu()
    {
        var menu = new ContextMenu
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };

        // Entries with a keyboard shortcut show it as help text.
        var quickTab = MenuItem("Tab rápida", "IconGlobe", OpenQuickTab, Shortcuts.Label("T"));
        quickTab.IsVisible = QuickTabButton.IsVisible;
        menu.Items.Add(quickTab);

        if (quickTab.IsVisible)
            menu.Items.Add(new Separator());

        var console = MenuItem("Consola", "IconConsole", OpenConsole, Shortcuts.Label("T", shift: true));
        console.IsVisible = ConsoleButton.IsVisible;
        menu.Items.Add(console);

        menu.Items.Add(new Separator());

        menu.Items.Add(MenuItem("Definições", "IconSliders", OpenSettings, Shortcuts.Label(",")));

        var import = MenuItem("Importar", "IconImport", () => { });
        import.Items.Add(MenuItem("Terminals…", "IconMonitor", ImportTerminals));
        import.Items.Add(MenuItem("FileZilla…", "IconTransfer", ImportFileZilla));
        import.Items.Add(MenuItem("CYMENEX Connect…", "IconKey", ImportPrilaFen));
        menu.Items.Add(import);

        menu.Items.Add(MenuItem("Exportar…", "IconSave", Export));

        var help = MenuItem("Ajuda", "IconHelp", () => { });
        help.Items.Add(MenuItem("Verificar atualizações", "IconRefresh", CheckUpdates));
        help.Items.Add(MenuItem("Novidades", "IconStar", ShowReleaseNotes));
        help.Items.Add(MenuItem("Acerca do CYMENEX Connect", "IconInfo", ShowAbout, "F1"));
        menu.Items.Add(help);

        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Bloquear cofre", "IconLock", LockVault, Shortcuts.Label("L")));

        return menu;
    }

    void ShowAbout()
    {
        var about = new AboutWindow();
        if (IsVisible)
        {
            about.ShowDialog(this);
        }
        else
        {
            about.Show();
        }
    }

    ColumnDefinition SidebarColumn => (ColumnDefinition)Body.ColumnDefinitions[0];
}
