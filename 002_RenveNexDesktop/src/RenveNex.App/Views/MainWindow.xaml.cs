using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenveNex.App.Connections;
using RenveNex.App.Connections.Local;
using RenveNex.App.Services;
using RenveNex.Core.Model;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace RenveNex.App.Views;

public partial class MainWindow : Window
{
    private readonly VaultSession _session;
    private readonly KnownHosts _knownHosts = KnownHosts.Default();
    private readonly TrayIcon _tray = new();
    private bool _closingForLock;
    private bool _exiting;

    /// <summary>Set once the tray has said that closing the window leaves the app running.</summary>
    private bool _trayHintShown;

    /// <summary>The session was locked while nothing was on screen, so the
    /// password prompt waits for the window to be opened again.</summary>
    private bool _unlockPending;
    private GridLength _sidebarWidth = new(292);

    /// <summary>The sessions, split over one or two stacked sets of tabs —
    /// kept out of the code-behind so the window stays thin.</summary>
    private readonly SessionPanes _panes;

    // The window opens at 1920×1080. On a screen that cannot show all of that,
    // the first line of the tab strip sits under the title bar and loses its
    // clicks, so a maximised window is kept within the work area.
    /// <summary>Sizes the first run is opened at — the designed layout.</summary>
    private const double DefaultWidth = 1920;

    private const double DefaultHeight = 1080;
    private readonly List<TreeViewItem> _litFolders = new();
    private readonly HashSet<string> _collapsedSections = new();
    private readonly HashSet<Guid> _expandedGroups = new();
    private readonly Dictionary<Guid, List<Ellipse>> _liveDots = new();
    private readonly Dictionary<TabItem, Guid> _tabConnections = new();
    private readonly HashSet<TreeViewItem> _selection = new();
    private readonly Dictionary<TabItem, System.Windows.Threading.DispatcherTimer> _autoClose = new();
    private const int AutoCloseSeconds = 8;

    /// <summary>The <see cref="VaultsPopup">WebExtensions popup</see> this window shows under its
    /// own Vaults button — null when no extension is unpacked.</summary>
    private readonly Connections.Web.ExtensionPopover? _vaults;
    private Point _dragStart;
    private TreeViewItem? _dragItem;
    private TreeViewItem? _dropHighlight;

    // Selecting the rows of the tree like a file explorer.
    private TreeViewItem? _anchor;
    private TreeViewItem? _pendingCollapse;

    // Moving a session between the two panes by dragging it out of the tab strip.
    private TabItem? _dragTab;
    private TabControl? _dragStrip;
    private Point _dragFrom;

    public MainWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;

        // Starting every profile at once means asking for the same login over and over —
        // these screens can ask for that themselves, and may always click No.
        Connections.Web.GoogleConsentKeeper.Use(session.Settings);

        // The two panes live inside SessionHost, which also holds the splitter and
        // the two drop-zone guides — so switching the layout never removes the
        // sessions that are open.
        _panes = new SessionPanes(
            SessionHost, Tabs, TabsAside,
            HomePane, PaneGap, AsidePane, PaneSplitter)
        {
            LeftFraction = session.Settings.SessionSplitLeft,
        };
        _panes.Changed += UpdateSessionLabel;

        // Listen for the lock before loading the tree, which already registers
        // tab activity.
        _session.Locked += OnLocked;

        RestoreWindowSize();
        PreviewMouseDown += (_, _) => _session.NoteActivity();
        PreviewKeyDown += (_, _) => _session.NoteActivity();
        StateChanged += OnStateChanged;
        Loaded += (_, _) => RefreshTree();
        UpdateEmptyState();

        ThemeManager.ApplyChrome(this);
        ThemeManager.Changed += UpdateThemeButton;
        Closed += (_, _) =>
        {
            ThemeManager.Changed -= UpdateThemeButton;
            if (App.Updates is { } updates) updates.Changed -= ShowUpdate;
            _tray.Dispose();
        };
        UpdateThemeButton();

        _tray.OpenRequested += () => Dispatcher.Invoke(ShowFromTray);
        _tray.LockRequested += () => Dispatcher.Invoke(() => { if (_session.IsUnlocked) _session.Lock(); });
        _tray.ExitRequested += () => Dispatcher.Invoke(ExitApplication);
        _tray.CheckUpdatesRequested += () => Dispatcher.Invoke(CheckUpdates);
        _tray.InstallUpdateRequested += () => Dispatcher.Invoke(() => App.Updates?.ShowAvailable());
        if (App.Updates is { } progress)
        {
            progress.Changed += ShowUpdate;
            ShowUpdate();
        }

        // The guide's keyboard bindings, which work anywhere in the window.
        InputBindings.Add(new KeyBinding(new RelayCommand(CloseActiveTab), Key.W, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(ToggleSidebar), Key.B, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(OpenMenu), Key.F10, ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(ShowAbout), Key.F1, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new RelayCommand(FocusSearch), Key.K, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(LockVault), Key.L, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(OpenSettings), Key.OemComma, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(OpenQuickTab), Key.T, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(OpenConsoleMenu), Key.T, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(ToggleSnippets), Key.S, ModifierKeys.Control | ModifierKeys.Shift));

        Snippets.Attach(session, ActiveTerminal);
        Snippets.CloseRequested += CloseSnippets;
        CommandBindings.Add(new CommandBinding(SessionCommands.NewTab, NewTabFromStrip));
        PreviewKeyDown += ReleaseShortcutsToSession;

        _vaults = ShowVaultsButton();
        Icon = AppIcon.Render(64);
        MaximiseBounds.Constrain(this);
        WindowCorners.Round(this);
        UpdateChrome();
    }

    /// <summary>Brings the window forward again — from the tray icon, or after the
    /// session was locked while nothing was on screen.</summary>
    private void ShowFromTray()
    {
        if (!_session.IsUnlocked)
        {
            // A password prompt that wasn't finished is still there to finish —
            // the tray icon must not open a second one over it.
            foreach (Window window in Application.Current.Windows)
                if (window is UnlockWindow) { window.Activate(); return; }
            if (_unlockPending) PromptUnlock(exitWhenCancelled: false);
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Brings this window to the front — used when a second launch of
    /// the app is detected.</summary>
    public void BringToFront() => ShowFromTray();

    /// <summary>Closes the app for good, ignoring the tray-hide and lock behaviour.</summary>
    public void ExitApplication()
    {
        _exiting = true;
        Close();
    }

    public int OpenSessionCount => _panes.Count;

    /// <summary>Puts an update on the tray, in the menu and on the button.</summary>
    private void ShowUpdate()
    {
        string? latest = App.Updates?.Available?.Version;
        _tray.SetUpdate(latest);
        UpdateButton.Visibility = latest is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.ToolTip = "Há uma versão nova: " + latest;
    }

    #region Update actions

    private void Update_Click(object sender, RoutedEventArgs e) => App.Updates?.ShowAvailable();

    private void CheckUpdates()
    {
        if (App.Updates is { } updates) updates.CheckNow();
        else MessageBox.Show(this, "Esta cópia da CYMENEX Connect não recebe atualizações automáticas.",
            "CYMENEX Connect", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e) => CheckUpdates();

    private void ReleaseNotes_Click(object sender, RoutedEventArgs e) => ShowReleaseNotes();

    private void ShowReleaseNotes() =>
        new ReleaseNotesWindow(App.Updates) { Owner = this }.ShowDialog();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Document.Connections.Count == 0)
        {
            ConfirmWindow.Ask(this, "Exportar", "O cofre ainda não tem ligações para exportar.",
                "Fechar", "IconInfo");
            return;
        }

        var export = new ExportWindow(_session) { Owner = this };
        if (export.ShowDialog() != true || export.ExportedTo is not { } file) return;

        ConfirmWindow.Ask(this, "Exportação concluída",
            $"{(export.Exported == 1 ? "1 ligação exportada" : $"{export.Exported} ligações exportadas")} " +
            $"para {System.IO.Path.GetFileName(file)}, em {System.IO.Path.GetDirectoryName(file)}.\n\n" +
            "Para a trazer de volta noutro computador: Importar, CYMENEX Connect…, " +
            "com a palavra-passe que escolheu.",
            "Fechar", "IconInfo");
    }

    // Bringing the document over again is what updating by hand always was — but
    // until now it brought all of it, snippets included. They are a tool on the
    // machine now, and a full backup, not an update, restores them.
    private void ImportPrilaFen_Click(object sender, RoutedEventArgs e)
    {
        var import = new ImportWindow(_session, Core.Import.ImportSource.PrilaFen) { Owner = this };
        if (import.ShowDialog() != true) return;
        if (import.Imported > 0) RefreshTree();
        if (import.ImportedSnippets > 0) Snippets.Refresh();
    }

    #endregion

    #region Theme

    private void UpdateThemeButton()
    {
        ThemeIcon.Data = (Geometry)FindResource(ThemeManager.IsDark ? "IconSun" : "IconMoon");
        ThemeButton.ToolTip = ThemeManager.IsDark ? "Mudar para modo claro" : "Mudar para modo escuro";
    }

    #endregion

    #region Menu

    private void Menu_Click(object sender, RoutedEventArgs e) => OpenMenu();

    /// <summary>Opens or closes the menu — which closes it when it already is
    /// open, since the press on the button closes the menu first and the
    /// click after that would otherwise open it again.</summary>
    private void OpenMenu()
    {
        if (AppMenu.IsOpen || DateTime.UtcNow - _menuClosedAt < TimeSpan.FromMilliseconds(200))
            return;

        AppMenu.PlacementTarget = MenuButton;
        AppMenu.Placement = PlacementMode.Bottom;
        AppMenu.IsOpen = true;
    }

    private DateTime _menuClosedAt;

    /// <summary>Notes when the menu closed, so the press that closed it does
    /// not open it again (<see cref="OpenMenu"/>).</summary>
    private void Menu_Closed(object sender, RoutedEventArgs e) => _menuClosedAt = DateTime.UtcNow;

    private void About_Click(object sender, RoutedEventArgs e) => ShowAbout();

    private void ShowAbout() => new AboutWindow { Owner = this }.ShowDialog();

    private void RememberWindowSize()
    {
        // The normal size is wanted when the window is maximised — see the note
        // on the window size above.
        bool maximised = WindowState == WindowState.Maximized;
        Rect normal = maximised || WindowState == WindowState.Minimized
            ? RestoreBounds
            : new Rect(Left, Top, ActualWidth, ActualHeight);

        if (normal.Width > 100 && normal.Height > 100)
        {
            _session.Settings.WindowWidth = normal.Width;
            _session.Settings.WindowHeight = normal.Height;
        }
        _session.Settings.WindowMaximised = maximised;
    }

    private void RestoreWindowSize()
    {
        Rect work = SystemParameters.WorkArea;
        var settings = _session.Settings;

        // A previous version maximised the window on every start and still
        // remembered those screen-sized bounds — so opening sent the window
        // looking for a 1920×1080 monitor it was almost certainly not on, and
        // it opened half off-screen or behind the others. Saved
        // bounds of that kind are taken as the old default and ignored.
        if (settings.WindowWidth >= work.Width - 2 && settings.WindowHeight >= work.Height - 2 && !settings.WindowMaximised)
        {
            settings.WindowWidth = DefaultWidth;
            settings.WindowHeight = DefaultHeight;
        }

        Width = Math.Min(Math.Max(settings.WindowWidth, MinWidth), work.Width);
        Height = Math.Min(Math.Max(settings.WindowHeight, MinHeight), work.Height);

        // Open maximised again when the window was left that way.
        if (settings.WindowMaximised)
            WindowState = WindowState.Maximized;
    }

    /// <summary>Keeps the app's own Ctrl+B, Ctrl+L and Ctrl+W from acting while
    /// keyboard focus is inside a session — there they are shortcuts the
    /// program inside uses, which the app has no business to take.</summary>
    private void ReleaseShortcutsToSession(object sender, KeyEventArgs e)
    {
        // Ctrl+L in a browser session puts the caret in its address bar, as it
        // does in any browser.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
            (Keyboard.Modifiers & ModifierKeys.Alt) == 0 &&
            e.Key == Key.L && _panes.Active is { Tag: Connections.Web.BrowserTab active } && active.IsKeyboardFocusWithin)
        {
            active.FocusAddress();
            e.Handled = true;
            return;
        }

        if (!SessionHasFocus()) return;

        bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        bool releasable = control && !alt && e.Key is Key.B or Key.L or Key.W;
        if (releasable) e.Handled = true;
    }

    /// <summary>Whether keyboard focus is inside an open session.</summary>
    private bool SessionHasFocus() =>
        Keyboard.FocusedElement is System.Windows.DependencyObject focus &&
        SessionHost.IsAncestorOf(focus is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D ? focus : this);

    #endregion

    #region Sidebar and Snippets — turned on and off

    /// <summary>The sidebar's shortcut — shows it when it is hidden, hides it
    /// again when it is shown.</summary>
    private void Sidebar_Click(object sender, RoutedEventArgs e) => ToggleSidebar();

    private void ToggleSidebar()
    {
        if (Sidebar.Visibility == Visibility.Visible)
        {
            _sidebarWidth = SidebarColumn.Width;
            SidebarColumn.Width = new GridLength(0);
            Sidebar.Visibility = Visibility.Collapsed;
        }
        else
        {
            SidebarColumn.Width = _sidebarWidth;
            Sidebar.Visibility = Visibility.Visible;
        }
    }

    #endregion

    #region Title bar buttons

    private void Minimise_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaxRestore_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void UpdateChrome()
    {
        bool maximised = WindowState == WindowState.Maximized;
        RootBorder.BorderThickness = maximised ? new Thickness(0) : new Thickness(1);
        MaximiseIcon.Data = (Geometry)FindResource(maximised ? "IconRestore" : "IconMaximise");
        MaximiseButton.ToolTip = maximised ? "Restaurar" : "Maximizar";
    }

    #endregion

    #region Tabs

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each TabControl of the pair raises its own event now —
        // whichever one moved tells us which pane is active.
        if (e.Source is TabControl changed)
        {
            _panes.Activate(changed);
            _panes.ShowSelected();
            UpdateSessionLabel();
        }
    }

    private void UpdateSessionLabel()
    {
        // Which sessions are open has changed — move the snippets' target.
        UpdateSnippets();

        if (_panes.Active is not { Tag: Connections.IConnectionTab active })
        {
            SessionText.Text = "Sem sessões abertas";
            SessionText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            SessionDot.SetResourceReference(Shape.FillProperty, "Muted");
            return;
        }

        SessionText.Text = $"{active.Title} · {active.Protocol} · {active.Status.Message}";
        SessionText.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        SessionDot.SetResourceReference(Shape.FillProperty, StatusBrush(active.Status.State));
    }

    private static string StatusBrush(TabState state) => state switch
    {
        TabState.Connected => "Success",
        TabState.Failed => "Danger",
        TabState.Closed => "Muted",
        _ => "Warning"
    };

    private void Theme_Click(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

    #endregion

    #region Tree

    private Connection? SelectedConnection => (Tree.SelectedItem as TreeViewItem)?.Tag as Connection;

    private void RefreshTree()
    {
        RefreshNewTab();
        _selection.Clear();
        _anchor = _pendingCollapse = null;
        _litFolders.Clear();
        _liveDots.Clear();
        Tree.Items.Clear();
        TreeEmpty.Visibility = _session.Document.Connections.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        BuildTree();
        UpdateLiveDots();
    }

    private void BuildTree()
    {
        string search = SearchBox.Text;
        if (!string.IsNullOrWhiteSpace(search))
        {
            foreach (Connection connection in ConnectionTree.Search(_session.Document, search))
                Tree.Items.Add(NewConnectionItem(connection, showLastOpened: false, showPath: true));
            return;
        }

        // The three working sections of the sidebar come before the tree.
        IReadOnlyList<Connection> recent = ConnectionTree.Recent(_session.Document, 5);
        if (recent.Count > 0)
        {
            TreeViewItem section = NewSectionItem("Recentes");
            foreach (Connection connection in recent)
                section.Items.Add(NewConnectionItem(connection, showLastOpened: true));
            AddSectionAction(section, "Limpar", "Limpar a lista de recentes", ClearRecent);
            TrackSection(section, "recent");
            AddSection(section);
        }

        IReadOnlyList<Connection> favourites = ConnectionTree.Favourites(_session.Document);
        if (favourites.Count > 0)
        {
            TreeViewItem section = NewSectionItem("Favoritos");
            foreach (Connection connection in favourites)
                section.Items.Add(NewConnectionItem(connection, showPath: true));
            TrackSection(section, "favourites");
            AddSection(section);
        }

        IReadOnlyList<TreeNode> roots = ConnectionTree.Build(_session.Document);
        if (roots.Count > 0)
        {
            TreeViewItem section = NewSectionItem("Pastas");
            foreach (TreeNode node in roots)
                section.Items.Add(BuildNode(node));
            TrackSection(section, "folders");
            AddSection(section);
        }

        List<Connection> loose = _session.Document.Connections
            .Where(c => c.GroupId is null)
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (loose.Count > 0)
        {
            TreeViewItem section = NewSectionItem("Sem pasta");
            foreach (Connection connection in loose)
                section.Items.Add(NewConnectionItem(connection));
            TrackSection(section, "loose");
            AddSection(section);
        }
    }

    private void AddSection(TreeViewItem section)
    {
        if (Tree.Items.Count == 0)
            section.Margin = new Thickness(0);
        Tree.Items.Add(section);
    }

    /// <summary>Hands the saved connections to the new-tab page — and none while
    /// the vault is locked.</summary>
    private void RefreshNewTab()
    {
        Connections.Web.NewTab.NewTabPage.Shortcuts = _session.IsUnlocked
            ? Connections.Web.NewTab.NewTabShortcuts.From(_session.Document)
            : Array.Empty<Connections.Web.NewTab.NewTabShortcut>();
    }

    private TreeViewItem BuildNode(TreeNode node)
    {
        ConnectionGroup group = node.Group;
        TreeViewItem item = NewGroupItem(group, CountConnections(node));
        item.ContextMenu = BuildFolderMenu(group);

        Guid groupId = group.Id;
        item.IsExpanded = _expandedGroups.Contains(groupId);
        item.Expanded += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, item)) return;
            _expandedGroups.Add(groupId);
            ShowFolderOpen(item);
        };
        item.Collapsed += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, item)) return;
            _expandedGroups.Remove(groupId);
            ShowFolderOpen(item);
        };

        foreach (TreeNode child in node.Children)
            item.Items.Add(BuildNode(child));
        foreach (Connection connection in node.Connections)
            item.Items.Add(NewConnectionItem(connection));
        ShowFolderOpen(item);
        return item;
    }

    private static TreeViewItem NewSectionItem(string header)
    {
        var item = new TreeViewItem
        {
            Header = new TextBlock
            {
                Text = header.ToUpperInvariant(),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            }.WithResource(TextBlock.ForegroundProperty, "TreeSection"),
        };
        item.SetResourceReference(FrameworkElement.StyleProperty, "SectionTreeItem");
        return item;
    }

    /// <summary>Gives a section's heading a small action on the right of it,
    /// shown only while the heading is hovered — the same behaviour as the
    /// ×-buttons on the session tabs.</summary>
    private static void AddSectionAction(TreeViewItem section, string label, string tooltip, Action action)
    {
        // The heading's text moves into a grid, with the action beside it.
        var title = (TextBlock)section.Header;

        var row = new Grid { Margin = new Thickness(0, 0, 18, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        section.Header = row;

        row.Children.Add(title);
        var button = new Button
        {
            Content = label,
            ToolTip = tooltip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "TreeAction");
        button.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("IsMouseOver")
        {
            Source = section,
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
        });
        button.Click += (_, e) =>
        {
            e.Handled = true;
            action();
        };
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
    }

    private void ClearRecent()
    {
        if (!ConnectionTree.ClearRecent(_session.Document))
            return;

        _session.Save();
        RefreshTree();
    }

    private TreeViewItem NewGroupItem(ConnectionGroup group, int count)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Path folder = MakeIcon("IconFolder", "TreeMuted", 18);
        folder.HorizontalAlignment = HorizontalAlignment.Center;
        folder.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(folder);

        var label = new TextBlock
        {
            Text = group.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        }.WithResource(TextBlock.ForegroundProperty, "Text");
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // A pill with the count of what is inside — connections anywhere in the
        // folder, not only in the folder itself.
        var number = new TextBlock
        {
            Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }.WithResource(TextBlock.ForegroundProperty, "TreeMuted");
        // Tabular figures, so "36" and "15" take the same width on the pill.
        System.Windows.Documents.Typography.SetNumeralAlignment(number, System.Windows.FontNumeralAlignment.Tabular);

        var pill = new Border
        {
            Child = number,
            MinWidth = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible,
            ToolTip = count == 1 ? "1 ligação nesta pasta e nas subpastas" : $"{count} ligações nesta pasta e nas subpastas",
        }.WithResource(Border.BackgroundProperty, "TreeCount");
        Grid.SetColumn(pill, 2);
        grid.Children.Add(pill);

        var item = new TreeViewItem
        {
            Header = grid,
            Tag = group,
        };
        item.SetResourceReference(FrameworkElement.StyleProperty, "FolderTreeItem");
        return item;
    }

    private void ShowFolderOpen(TreeViewItem folder)
    {
        if (folder.Header is Grid { Children.Count: > 0 } grid && grid.Children[0] is Path path)
            path.Data = (Geometry)FindResource(folder.IsExpanded && folder.HasItems ? "IconFolderOpen" : "IconFolder");
    }

    private static int CountConnections(TreeNode node) =>
        node.Connections.Count + node.Children.Sum(CountConnections);

    /// <summary>The path of the folders a connection is in, as it is shown on the
    /// protocol icon's tooltip — including the folders themselves, which have no
    /// other place to show it.</summary>
    private string GroupPath(Guid? groupId)
    {
        var segments = new List<string>();
        var seen = new HashSet<Guid>();

        while (groupId is { } current && seen.Add(current))
        {
            ConnectionGroup? group = _session.Document.Groups.FirstOrDefault(g => g.Id == current);
            if (group is null) break;
            segments.Insert(0, group.Name);
            groupId = group.ParentId;
        }

        return string.Join(" › ", segments);
    }

    /// <summary>Lights the folder path of a selected connection up, and only that one.</summary>
    private static void LightFolder(TreeViewItem folder, bool on)
    {
        if (on) folder.SetResourceReference(Control.BorderBrushProperty, "TreeGuideLit");
        else folder.ClearValue(Control.BorderBrushProperty);

        if (folder.Header is Grid { Children.Count: > 0 } grid && grid.Children[0] is Path icon)
            icon.SetResourceReference(Shape.StrokeProperty, on ? "TreeLit" : "TreeMuted");
    }

    private System.Windows.Shapes.Path MakeIcon(string key, string brush, double size)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(key),
            Width = size,
            Height = size
        };
        path.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        path.SetResourceReference(Shape.StrokeProperty, brush);
        return path;
    }

    /// <summary>Remembers whether a section of the sidebar is collapsed, so a
    /// list that was closed stays closed — and a rebuild does not reopen them.</summary>
    private void TrackSection(TreeViewItem item, string key)
    {
        item.IsExpanded = !_collapsedSections.Contains(key);
        item.Expanded += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, item)) _collapsedSections.Remove(key);
        };
        item.Collapsed += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, item)) _collapsedSections.Add(key);
        };
    }

    private static string ProtocolIcon(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh or ConnectionProtocol.Telnet => "IconTerminal",
        ConnectionProtocol.HttpGet or ConnectionProtocol.HttpFormPost => "IconGlobe",
        ConnectionProtocol.Ftp => "IconTransfer",
        _ => "IconMonitor"
    };

    private static string ProtocolLabel(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh => "SSH",
        ConnectionProtocol.Vnc => "VNC",
        ConnectionProtocol.Telnet => "Telnet",
        ConnectionProtocol.HttpGet or ConnectionProtocol.HttpFormPost => "HTTP",
        ConnectionProtocol.Ftp => "FTP",
        _ => "RDP"
    };

    private static string ProtocolBrush(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh or ConnectionProtocol.Telnet => "ProtoSsh",
        ConnectionProtocol.HttpGet or ConnectionProtocol.HttpFormPost => "ProtoWeb",
        ConnectionProtocol.Ftp => "ProtoFtp",
        _ => "ProtoRdp"
    };

    /// <param name="showLastOpened">Shows, at the right of the row, when the connection
    /// was last opened.</param>
    private TreeViewItem NewConnectionItem(Connection connection, bool showLastOpened = false, bool showPath = false)
    {
        string icon = ProtocolIcon(connection.Protocol);
        string label = ProtocolLabel(connection.Protocol);
        string brushKey = ProtocolBrush(connection.Protocol);

        var grid = new Grid { Height = 40 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The protocol icon with a dot marking it as open — shown while a
        // session of the connection is connected.
        var badge = new Grid { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
        var bubble = new Border { CornerRadius = new CornerRadius(7) };
        bubble.SetResourceReference(Border.BackgroundProperty, brushKey + "Soft");
        bubble.Child = MakeIcon(icon, brushKey, 15);
        badge.Children.Add(bubble);

        var dot = new Ellipse
        {
            Width = 12,
            Height = 12,
            StrokeThickness = 2,
            Margin = new Thickness(0, 0, -4, -4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
            ToolTip = "Ligação aberta",
        }.WithResource(Shape.FillProperty, "Success").WithResource(Shape.StrokeProperty, "PanelAlt");
        badge.Children.Add(dot);
        TrackLiveDot(connection.Id, dot);
        grid.Children.Add(badge);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var name = new TextBlock
        {
            Text = connection.Name, FontSize = 13, FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        }.WithResource(TextBlock.ForegroundProperty, "Text");

        // "Protocol + host" is what the client shows next to a connection
        // — but not when the name already says the
        // host: then the protocol is shown instead of the host written twice,
        // and the tooltip still says both.
        string? host = connection.Host?.Trim();
        string subtitleText = string.IsNullOrEmpty(host) || string.Equals(host, connection.Name?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? label
            : host;

        // In search and in the working sections the row names the folder it lives
        // in, in a lighter colour — with no thread line to tell its folder apart
        // from the tree itself.
        var sub = new DockPanel
        {
            Margin = new Thickness(0, 2, 0, 0),
        };
        if ((showLastOpened || showPath) && GroupPath(connection.GroupId) is { Length: > 0 } path)
        {
            // The folder it lives in, with the same folder mark the tree uses.
            Path mark = MakeIcon("IconFolder", "TreeMuted", 11);
            mark.StrokeThickness = 2;
            mark.Margin = new Thickness(0, 0, 4, 0);
            mark.VerticalAlignment = VerticalAlignment.Center;
            sub.Children.Add(mark);

            subtitleText = path + " · " + subtitleText;
        }

        var subtitle = new TextBlock
        {
            Text = subtitleText, FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }.WithResource(TextBlock.ForegroundProperty, "TreeMuted");
        sub.Children.Add(subtitle);
        texts.Children.Add(name);
        texts.Children.Add(sub);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        // Favourite star and recency, right aligned — recency only where the
        // list says it.
        var side = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        if (connection.Favourite)
        {
            // As a path, through the same resource as everywhere else a star is
            // drawn — the old text glyph relied on a font to have a shape for it
            // and drew nothing where it had none.
            var star = new System.Windows.Shapes.Path
            {
                Data = (Geometry)FindResource("IconStarFilled"),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Favorito"
            }.WithResource(Shape.FillProperty, "Warning");
            side.Children.Add(star);
        }

        if (showLastOpened && connection.LastConnectedUtc is { } opened)
        {
            var when = new TextBlock
            {
                Text = ShortAge(opened),
                FontSize = 11,
                Margin = new Thickness(side.Children.Count > 0 ? 8 : 0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Última ligação: " + DescribeAge(opened)
            }.WithResource(TextBlock.ForegroundProperty, "TreeSection");
            System.Windows.Documents.Typography.SetNumeralAlignment(when, System.Windows.FontNumeralAlignment.Tabular);
            side.Children.Add(when);
        }

        if (side.Children.Count > 0)
        {
            Grid.SetColumn(side, 2);
            grid.Children.Add(side);
        }

        var item = new TreeViewItem { Header = grid, Tag = connection };
        item.ToolTip = connection.IsWeb
            ? $"{connection.Name}\n{label} · {Connections.Web.WebAddress.BuildUrl(connection)}"
            : $"{connection.Name}\n{label} · {connection.Host}:{connection.Port}";

        // Several connections can be selected, and their menu follows the
        // selection — so the menu is rebuilt every time it opens.
        var menu = new ContextMenu();
        FillConnectionMenu(menu, new[] { connection });
        item.ContextMenuOpening += (_, _) => FillConnectionMenu(menu, ConnectionMenuTargets(item)!);
        item.ContextMenu = menu;
        return item;
    }

    /// <summary>The connections a context menu opened on <paramref name="row"/>
    /// applies to — the whole selection when the row is part of it, that one row
    /// otherwise (and that one row becomes the selection).</summary>
    private IReadOnlyList<Connection>? ConnectionMenuTargets(TreeViewItem row)
    {
        IReadOnlyList<TreeViewItem> selected = FlattenConnections().Where(_selection.Contains).ToArray();
        IReadOnlyList<Connection> targets = SidebarSelection.Targets(row.Tag as Connection, _selection.Contains(row),
            selected.Select(item => item.Tag).OfType<Connection>());

        // Right-clicking one of several selected rows acts on the rows that are
        // selected — it only goes on to be that one row alone when that is what
        // it is.
        if (targets.Count == 1)
        {
            SelectOnly(row);
            _anchor = row;
        }
        return targets;
    }

    /// <summary>Fills a connection's context menu — one connection for the whole
    /// of the usual menu, several at once for the menu of a selection.</summary>
    private void FillConnectionMenu(ContextMenu menu, IReadOnlyList<Connection>? targets)
    {
        menu.Items.Clear();

        if (targets is { Count: 1 } && targets[0] is var connection)
        {
            menu.Items.Add(MenuItem("Ligar", "IconPlay", () => OpenConnection(connection)));
            menu.Items.Add(MenuItem("Editar…", "IconPencil", () => EditConnection(connection)));
            menu.Items.Add(MenuItem("Duplicar", "IconCopy", () => DuplicateConnection(connection)));
            menu.Items.Add(new Separator());
            menu.Items.Add(FavouriteMenuItem(targets));
            MenuItem copyPassword = MenuItem("Copiar palavra-passe", "IconCopy", () => connection.Password?.UseChars(characters =>
                TransientString.Use(characters, value => ClipboardHelper.CopyTransient(value, _session.Settings.ClipboardClearSeconds))));
            copyPassword.IsEnabled = connection.Password is not null;
            menu.Items.Add(copyPassword);
        }
        else
        {
            // Only what makes sense for several rows at once — opening them all,
            // and marking or unmarking them as favourites.
            menu.Items.Add(MenuItem("Ligar a todas", "IconPlay",
                () => { foreach (Connection target in targets!) OpenConnection(target); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(FavouriteMenuItem(targets!));
        }

        menu.Items.Add(new Separator());

        string delete = targets!.Count == 1 ? "Eliminar" : $"Eliminar {targets.Count} ligações";
        menu.Items.Add(MenuItem(delete, "IconTrash", () => DeleteConnections(targets), danger: true));
    }

    private MenuItem FavouriteMenuItem(IReadOnlyList<Connection> targets)
    {
        // One switch for all of them: when they all are favourites it removes
        // them all, otherwise it marks them all.
        bool remove = targets.All(connection => connection.Favourite);
        return MenuItem(remove ? "Remover dos favoritos" : "Adicionar aos favoritos", "IconStar", () =>
        {
            foreach (Connection connection in targets) connection.Favourite = !remove;
            _session.Save();
            RefreshTree();
        });
    }

    /// <summary>How long ago, long form — "há 5 min", "há 5 dias" — for the
    /// tooltips; the rows themselves use <see cref="ShortAge"/>.</summary>
    private static string DescribeAge(DateTimeOffset moment)
    {
        TimeSpan age = DateTimeOffset.UtcNow - moment;
        if (age < TimeSpan.FromMinutes(1)) return "agora mesmo";
        if (age < TimeSpan.FromHours(1)) return $"há {(int)age.TotalMinutes} min";
        if (age < TimeSpan.FromDays(1)) return $"há {(int)age.TotalHours} h";
        if (age < TimeSpan.FromDays(2)) return "ontem";
        if (age < TimeSpan.FromDays(30)) return $"há {(int)age.TotalDays} dias";
        return moment.ToLocalTime().ToString("d MMM yyyy", new System.Globalization.CultureInfo("pt-PT"));
    }

    /// <summary>How long ago, in a few characters — "3 min", "5 dias", "26 abr" —
    /// so the column does not take the whole row.</summary>
    private static string ShortAge(DateTimeOffset moment)
    {
        TimeSpan age = DateTimeOffset.UtcNow - moment;
        if (age < TimeSpan.FromMinutes(1)) return "agora";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} h";
        if (age < TimeSpan.FromDays(2)) return "ontem";
        if (age < TimeSpan.FromDays(30)) return $"{(int)age.TotalDays} dias";
        DateTimeOffset local = moment.ToLocalTime();
        return local.ToString(local.Year == DateTimeOffset.Now.Year ? "d MMM" : "MMM yyyy",
            new System.Globalization.CultureInfo("pt-PT"));
    }

    private void TrackLiveDot(Guid connection, Ellipse dot)
    {
        if (!_liveDots.TryGetValue(connection, out List<Ellipse>? dots))
            _liveDots[connection] = dots = new List<Ellipse>();
        dots.Add(dot);
    }

    /// <summary>Shows the dot of each connection that has a session open and in
    /// use — and hides the rest.</summary>
    private void UpdateLiveDots()
    {
        // What is open *and connected* — a tab with no host to talk to does
        // not count.
        var open = _tabConnections
            .Where(pair => pair.Key.Tag is Connections.IConnectionTab { Status.State: Connections.TabState.Connected })
            .Select(pair => pair.Value)
            .ToHashSet();
        foreach ((Guid connection, List<Ellipse> dots) in _liveDots)
        {
            Visibility visibility = open.Contains(connection) ? Visibility.Visible : Visibility.Collapsed;
            foreach (Ellipse dot in dots) dot.Visibility = visibility;
        }
    }

    private MenuItem MenuItem(string header, string iconKey, Action action,
        bool danger = false, string? iconBrushKey = null)
    {
        var item = new MenuItem { Header = header };
        if (danger)
            item.SetResourceReference(FrameworkElement.StyleProperty, "DangerMenuItem");

        var icon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(iconKey),
            Width = 15,
            Height = 15,
        };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        icon.SetResourceReference(Shape.StrokeProperty, danger ? "Danger" : iconBrushKey ?? "Muted");
        item.Icon = icon;

        item.Click += (_, _) => action();
        return item;
    }

    private ContextMenu BuildFolderMenu(ConnectionGroup group)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Nova ligação aqui", "IconPlus", () => CreateConnection(group)));
        menu.Items.Add(MenuItem("Nova subpasta", "IconFolderPlus", () => CreateFolder(group)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Mudar o nome…", "IconPencil", () => RenameFolder(group)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Eliminar pasta", "IconTrash", () => DeleteFolder(group), danger: true));
        return menu;
    }

    private void RenameFolder(ConnectionGroup group)
    {
        string? name = PromptWindow.Ask(this, "Mudar o nome da pasta", "Nome da pasta", group.Name);
        if (string.IsNullOrWhiteSpace(name))
            return;

        group.Name = name.Trim();
        _session.Save();
        RefreshTree();
    }

    private void DeleteFolder(ConnectionGroup group)
    {
        var connections = _session.Document.Connections.Where(c => c.GroupId == group.Id).ToList();
        var subgroups = _session.Document.Groups.Where(g => g.ParentId == group.Id).ToList();
        string detail = connections.Count + subgroups.Count == 0
            ? $"Eliminar a pasta \"{group.Name}\"?"
            : $"Eliminar a pasta \"{group.Name}\"? O que está lá dentro passa para o nível acima; nada é apagado.";
        if (!ConfirmWindow.AskDelete(this, "Eliminar pasta", detail, "Eliminar pasta")) return;

        foreach (Connection connection in connections) connection.GroupId = group.ParentId;
        foreach (ConnectionGroup child in subgroups) child.ParentId = group.ParentId;
        _session.Document.Groups.RemoveAll(g => g.Id == group.Id);

        _session.Save();
        RefreshTree();
    }

    private void CreateConnection(ConnectionGroup? group)
    {
        var connection = new Connection { Name = "Nova ligação", GroupId = group?.Id };
        var editor = new ConnectionEditor(connection, _session.Document, _session.Gestao360) { Owner = this };
        if (editor.ShowDialog() != true) return;

        _session.Document.Connections.Add(connection);
        _session.Save();
        RefreshTree();
    }

    private void CreateFolder(ConnectionGroup? parent)
    {
        string? name = PromptWindow.Ask(this, "Nova pasta", "Nome da pasta");
        if (string.IsNullOrWhiteSpace(name))
            return;

        _session.Document.Groups.Add(new ConnectionGroup { Name = name.Trim(), ParentId = parent?.Id });
        _session.Save();
        RefreshTree();
    }

    private void EditConnection(Connection connection)
    {
        var editor = new ConnectionEditor(connection, _session.Document, _session.Gestao360) { Owner = this };
        if (editor.ShowDialog() != true) return;

        _session.Save();
        RefreshTree();
    }

    private void DuplicateConnection(Connection connection)
    {
        Connection copy = ConnectionCloning.Duplicate(connection);

        var names = _session.Document.Connections.Select(existing => existing.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        copy.Name = ConnectionCloning.CopyName(connection.Name, names.Contains);

        _session.Document.Connections.Add(copy);
        _session.Save();
        RefreshTree();
    }

    private void DeleteConnections(IReadOnlyList<Connection> connections)
    {
        string title = connections.Count == 1 ? "Eliminar ligação" : "Eliminar ligações";
        if (!ConfirmWindow.AskDelete(this, title, SidebarSelection.DeleteMessage(connections), "Eliminar"))
            return;

        var ids = connections.Select(connection => connection.Id).ToHashSet();
        _session.Document.Connections.RemoveAll(c => ids.Contains(c.Id));
        _session.Save();
        RefreshTree();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        bool empty = SearchBox.Text.Length == 0;
        SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The shortcut hint hides while there is something typed — the clear
        // button takes its place.
        SearchShortcut.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        RefreshTree();
    }
    private void ClearSearch_Click(object sender, RoutedEventArgs e) { SearchBox.Clear(); SearchBox.Focus(); }
    private void Tree_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // When a connection is selected, every folder on its path lights up.
        // Selecting another connection puts the
        // lit path out and lights the new one up.
        foreach (TreeViewItem folder in _litFolders) LightFolder(folder, false);
        _litFolders.Clear();

        if (e.NewValue is not TreeViewItem { Tag: Connection } selected) return;
        for (var folder = ItemsControl.ItemsControlFromItemContainer(selected) as TreeViewItem;
             folder?.Tag is ConnectionGroup;
             folder = ItemsControl.ItemsControlFromItemContainer(folder) as TreeViewItem)
        {
            LightFolder(folder, true);
            _litFolders.Add(folder);
        }
    }

    /// <summary>The tree row under a point in the tree, whatever takes the click there.</summary>
    private static TreeViewItem? ItemAt(DependencyObject? source)
    {
        while (source is not null && source is not TreeViewItem)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        return source as TreeViewItem;
    }

    private void Tree_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(Tree);
        _pendingCollapse = null;

        TreeViewItem? row = ItemAt(e.OriginalSource as DependencyObject);
        _dragItem = row?.Tag is Connection ? row : null;
        if (_dragItem is null)
        {
            ClearSelection();
            return;
        }

        // Ctrl-click adds or takes out; Shift-click extends from the last row
        // clicked on; a plain click replaces the selection.
        // Selection always covers connections only, never the folders they are in.
        ModifierKeys modifiers = Keyboard.Modifiers;
        if ((modifiers & ModifierKeys.Shift) != 0 && _anchor is not null)
        {
            SelectRange(_anchor, _dragItem);
            _dragItem.IsSelected = true;
            e.Handled = true;
            return;
        }

        if ((modifiers & ModifierKeys.Control) != 0)
        {
            Toggle(_dragItem);
            _anchor = _dragItem;
            e.Handled = true;
            return;
        }

        // Clicking one of several selected rows keeps the selection, so dragging
        // carries them all — and letting go without moving is what collapses it
        // to that one row, as it is on the tabs.
        if (_selection.Contains(_dragItem) && _selection.Count > 1)
        {
            _pendingCollapse = _dragItem;
            _anchor = _dragItem;
            return;
        }

        SelectOnly(_dragItem);
        _anchor = _dragItem;
    }

    private void Tree_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_pendingCollapse is { } row)
        {
            SelectOnly(row);
            _anchor = row;
            _pendingCollapse = null;
        }
    }

    private void Tree_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem is null || e.LeftButton != MouseButtonState.Pressed)
            return;
        Vector delta = e.GetPosition(Tree) - _dragStart;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // What is dragged is the selection when the row belongs to it, and
        // only this row otherwise — so a row is never dragged along while it is
        // unselected.
        Connection[] dragged = _selection.Contains(_dragItem)
            ? _selection.Select(item => item.Tag).OfType<Connection>().Distinct().ToArray()
            : _dragItem.Tag is Connection one ? new[] { one } : Array.Empty<Connection>();

        _dragItem = null;
        _pendingCollapse = null;
        if (dragged.Length == 0) return;

        DragDrop.DoDragDrop(Tree, new DataObject(typeof(Connection[]), dragged), DragDropEffects.Move);
        ClearDropHighlight();
    }

    private void SelectOnly(TreeViewItem item)
    {
        ClearSelection();
        _selection.Add(item);
        item.IsSelected = true;
        Paint(item, true);
    }

    private void Toggle(TreeViewItem item)
    {
        if (_selection.Remove(item))
        {
            Paint(item, false);
            item.IsSelected = false;
            // Keep the focus on a row that still is selected.
            if (_selection.FirstOrDefault() is { } remaining) remaining.IsSelected = true;
        }
        else
        {
            _selection.Add(item);
            item.IsSelected = true;
            Paint(item, true);
        }
    }

    private void SelectRange(TreeViewItem from, TreeViewItem to)
    {
        List<TreeViewItem> all = FlattenConnections();
        int a = all.IndexOf(from), b = all.IndexOf(to);
        if (a < 0 || b < 0)
        {
            SelectOnly(to);
            return;
        }

        ClearSelection();
        for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
        {
            _selection.Add(all[i]);
            Paint(all[i], true);
        }
    }

    private void ClearSelection()
    {
        foreach (TreeViewItem item in _selection)
        {
            Paint(item, false);
            item.IsSelected = false;
        }
        _selection.Clear();
    }

    private static void Paint(TreeViewItem item, bool selected)
    {
        if (selected)
            item.SetResourceReference(Control.BackgroundProperty, "AccentSoft");
        else
            item.ClearValue(Control.BackgroundProperty);
    }

    /// <summary>Every tree row that holds a connection, whatever folder it is in.</summary>
    private List<TreeViewItem> FlattenConnections()
    {
        List<TreeViewItem> found = [];
        void Walk(ItemCollection items)
        {
            foreach (object node in items)
            {
                if (node is not TreeViewItem item) continue;
                if (item.Tag is Connection) found.Add(item);
                Walk(item.Items);
            }
        }
        Walk(Tree.Items);
        return found;
    }

    /// <summary>
    /// True when the row accepts a dropped connection: a folder, or the "SEM PASTA" heading.
    /// The other section headings — RECENTES, FAVORITOS, PASTAS — take no drop.
    /// </summary>
    private static bool IsDropTarget(TreeViewItem? item, out ConnectionGroup? group)
    {
        group = null;
        if (item is null) return true; // "drop on empty space" = root level

        if (item.Tag is ConnectionGroup g) { group = g; return true; }
        if (item.Tag is null)
        {
            var header = item.Header as TextBlock;
            return header is not null && header.Text == "SEM PASTA";
        }
        return false;
    }

    private void Tree_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!e.Data.GetDataPresent(typeof(Connection[])))
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        TreeViewItem? item = ItemAt(e.OriginalSource as DependencyObject);
        if (item?.Tag is Connection) item = ItemAt(System.Windows.Media.VisualTreeHelper.GetParent(item));

        bool ok = IsDropTarget(item, out _);
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        SetDropHighlight(ok ? item : null);
    }

    private void Tree_DragLeave(object sender, DragEventArgs e) => ClearDropHighlight();

    private void Tree_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        ClearDropHighlight();
        if (e.Data.GetData(typeof(Connection[])) is not Connection[] connections || connections.Length == 0)
            return;

        TreeViewItem? item = ItemAt(e.OriginalSource as DependencyObject);
        if (item?.Tag is Connection) item = ItemAt(System.Windows.Media.VisualTreeHelper.GetParent(item));
        if (!IsDropTarget(item, out ConnectionGroup? target))
            return;

        // Only the connections that actually move count.
        List<Connection> changed = connections.Where(connection => connection.GroupId != target?.Id).ToList();
        if (changed.Count == 0) return;

        foreach (Connection connection in changed) connection.GroupId = target?.Id;
        _session.Save();
        RefreshTree();
    }

    private void SetDropHighlight(TreeViewItem? item)
    {
        if (ReferenceEquals(_dropHighlight, item)) return;

        ClearDropHighlight();
        if (item is not null)
        {
            _dropHighlight = item;
            item.SetResourceReference(Control.BackgroundProperty, "AccentSoft");
        }
    }

    private void ClearDropHighlight()
    {
        _dropHighlight?.ClearValue(Control.BackgroundProperty);
        _dropHighlight = null;
    }

    private void Tree_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedConnection is { } connection)
            OpenConnection(connection);
    }

    #endregion

    #region Sessions

    private void OpenConnection(Connection connection)
    {
        // Stamp the moment before the session is built — the sidebar's list of
        // recent ones reads it.
        connection.LastConnectedUtc = DateTimeOffset.UtcNow;
        _session.Save();
        RefreshTree();

        // HTTP, HTTPS and HTTP (POST) are all pages in an embedded browser.
        UserControl content = connection.Protocol switch
        {
            ConnectionProtocol.Ssh => new SshTab(connection, connection.Password, _knownHosts, _session.Settings),
            ConnectionProtocol.Telnet => new Connections.Telnet.TelnetTab(connection),
            ConnectionProtocol.Vnc => new Connections.Vnc.VncTab(connection, connection.Password),
            ConnectionProtocol.HttpGet or ConnectionProtocol.HttpFormPost => new Connections.Web.BrowserTab(connection),
            ConnectionProtocol.Ftp => new Connections.Ftp.FtpTab(connection, connection.Password, _session.Settings),
            _ => new RdpTab(connection, connection.Password, _session.Settings.SendKeysToSession)
        };

        content.Visibility = Visibility.Visible;

        var tab = new TabItem { Tag = content };
        tab.Header = BuildTabHeader(connection.Name, content, tab);

        if (content is Connections.Web.BrowserTab browserTab)
            WireBrowser(browserTab, tab);

        // A session closes itself once it has nothing more to say; the tab just
        // goes with it instead of staying behind as a dead page.
        if (content is IConnectionTab tabContent)
        {
            tabContent.CloseRequested += () => Dispatcher.Invoke(() => CloseTab(tab));
            tabContent.StatusChanged += _ => Dispatcher.Invoke(UpdateLiveDots);
        }

        tab.ContextMenu = BuildTabMenu(tab);

        _panes.Add(tab, content);
        _tabConnections[tab] = connection.Id;
        UpdateLiveDots();
        UpdateEmptyState();
        UpdateSessionLabel();
    }

    /// <summary>Reflects a browser's page title in its tab, and opens the links
    /// it sends elsewhere — a new tab, a quick tab, a saved connection.</summary>
    private void WireBrowser(Connections.Web.BrowserTab browser, TabItem tab)
    {
        browser.TitleChanged += () =>
        {
            // The label is the header's text block.
            if (tab.Header is StackPanel header && header.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
                label.Text = browser.Title;
            if (_panes.Active == tab)
                UpdateSessionLabel();
        };
        browser.OpenInNewTabRequested += url => OpenBrowserTab(browser.Connection, browser.Rules, url);
        browser.OpenInQuickTabRequested += OpenQuickTab;
        // Saved as the connection its host rules and cache choice suggest — the editor
        // opens first, so backing out leaves the quick session alone.
        browser.SaveAsConnectionRequested += SaveQuickTabAsConnection;

        // A connection to a web page opens in a real, full-size tab.
        // The session it came from closes when it was a quick tab.
        browser.OpenConnectionRequested += id => OpenFromNewTab(browser, tab, id);
    }

    /// <summary>Opens a saved connection asked for from the quick tab's page, and closes
    /// that tab when it was the scratch one — whose page is being left behind.</summary>
    private void OpenFromNewTab(Connections.Web.BrowserTab browser, TabItem tab, Guid id)
    {
        if (!_panes.Contains(tab) || !_session.IsUnlocked)
            return;

        Connection? connection = _session.Document.Connections.FirstOrDefault(connection => connection.Id == id);
        if (connection is not { Protocol: ConnectionProtocol.HttpGet or ConnectionProtocol.HttpFormPost })
            return;

        bool closeOrigin = browser.IsQuickTab && browser.IsOnNewTabPage;
        OpenConnection(connection);
        if (closeOrigin)
            CloseTab(tab);
    }

    /// <summary>A new session opened from another one's page, with that session's host-by-host
    /// rules as they are right now, and a Web connection of its own address — so it can be saved
    /// as a connection from the only place that knows trust, SAN and self-signed per host.</summary>
    private void OpenBrowserTab(Connection connection, IReadOnlyList<HostOverride> rules, string url)
    {
        Connection spawned = new()
        {
            Id = connection.Id,
            Name = connection.Name,
            Protocol = ConnectionProtocol.HttpGet,
            Host = url,
            Web = new WebSettings { Overrides = Core.Web.HostRules.Copy(rules), Cache = connection.Web.Cache },
        };
        AddBrowserTab(new Connections.Web.BrowserTab(spawned), spawned.Name);
    }

    /// <summary>Puts a browser session that is not a saved connection in a tab of its own.</summary>
    private void AddBrowserTab(Connections.Web.BrowserTab content, string title)
    {
        content.Visibility = Visibility.Visible;

        var tab = new TabItem { Tag = content };
        tab.Header = BuildTabHeader(title, content, tab);

        content.CloseRequested += () => Dispatcher.Invoke(() => CloseTab(tab));
        WireBrowser(content, tab);

        tab.ContextMenu = BuildTabMenu(tab);

        _panes.Add(tab, content);
        UpdateEmptyState();
        UpdateSessionLabel();
    }

    /// <summary>Opens a quick tab from any point of the app — the toolbar's shortcut,
    /// its menu item, or Ctrl+T: a browser session with no saved connection
    /// behind it.</summary>
    private void OpenQuickTab()
    {
        var browser = new Connections.Web.BrowserTab(Core.Web.QuickTabConnection.Scratch(), quickTab: true);
        AddBrowserTab(browser, "Tab rápida");

        // Send the caret where it is wanted — into the address bar — only
        // after the tab is in the layout, so the press does not land in the
        // page of the tab that was open before.
        Dispatcher.BeginInvoke(new Action(browser.FocusAddress), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Opens a quick tab on an address an extension asked for — the
    /// popup's "Open in browser".</summary>
    private void OpenQuickTab(string url) =>
        AddBrowserTab(new Connections.Web.BrowserTab(Core.Web.QuickTabConnection.Scratch(), quickTab: true, url), "Tab rápida");

    /// <summary>Fills the connection editor's Web page from a quick tab's scratch connection,
    /// carrying its address, host-by-host rules and cache choice; the editor checks the address
    /// — a name and an address is all it asks for. Backing out of the editor leaves
    /// the quick session untouched; saving it closes that tab and opens the new connection on the
    /// same spot.</summary>
    private void SaveQuickTabAsConnection(Connections.Web.BrowserTab tab)
    {
        Connection? connection = Core.Web.QuickTabConnection.FromAddress(tab.Address, tab.Options);
        if (connection is null)
            return;
        connection.Web.Overrides = Core.Web.HostRules.Copy(tab.Rules);
        connection.GroupId = SelectedGroup()?.Id;

        var editor = new ConnectionEditor(connection, _session.Document, _session.Gestao360) { Owner = this };
        if (editor.ShowDialog() != true)
            return;

        _session.Document.Connections.Add(connection);
        _session.Save();
        RefreshTree();

        // Where the session is — the new one must land on the same side of the same
        // split. Read before the quick tab goes.
        TabItem origin = _panes.All.First(item => item.Tag == tab);
        int pane = _panes.PaneOf(origin);

        CloseTab(origin);
        OpenConnection(connection);

        // OpenConnection puts the new tab in the active pane, which need not be
        // the one the quick tab was in — move it there when it can go.
        TabItem opened = _panes.Active!;
        if (_panes.PaneOf(opened) != pane && _panes.CanMoveAside(opened)) MoveAside(opened);
    }

    private void NewConnection_Click(object sender, RoutedEventArgs e) => CreateConnection(SelectedGroup());
    private void NewFolder_Click(object sender, RoutedEventArgs e) => CreateFolder(SelectedGroup());

    private ConnectionGroup? SelectedGroup() => (Tree.SelectedItem as TreeViewItem)?.Tag as ConnectionGroup;

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        base.OnContextMenuOpening(e);
    }

    #endregion

    #region Import and settings

    private void ImportTerminals_Click(object sender, RoutedEventArgs e)
    {
        var import = new ImportWindow(_session) { Owner = this };
        if (import.ShowDialog() == true && import.Imported > 0)
            RefreshTree();
    }

    private void ImportFileZilla_Click(object sender, RoutedEventArgs e)
    {
        string file = Core.Import.FileZillaImport.DefaultPath;
        if (!System.IO.File.Exists(file))
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Escolher o sitemanager.xml do FileZilla",
                Filter = "Gestor de sites do FileZilla (sitemanager.xml)|sitemanager.xml|XML (*.xml)|*.xml"
            };
            if (dialog.ShowDialog() != true) return;
            file = dialog.FileName;
        }

        IReadOnlyList<Core.Import.FileZillaSite> sites;
        try
        {
            sites = Core.Import.FileZillaImport.Read(file);
        }
        catch (Exception ex)
        {
            ConfirmWindow.Ask(this, "Importar do FileZilla", $"Não foi possível ler {file}: {ex.Message}",
                "Fechar", "IconInfo");
            return;
        }

        ConnectionGroup root = EnsureGroup("FTP", null);

        int imported = 0, unsupported = 0, unreadable = 0;
        foreach (Core.Import.FileZillaSite site in sites)
        {
            if (!site.CanImport) { unsupported++; continue; }

            ConnectionGroup group = site.Folder.Length == 0 ? root : EnsureFolders(site.Folder, root);
            var exists = _session.Document.Connections.Any(c => c.GroupId == group.Id &&
                c.Name == site.Name && c.Host == site.Host);
            if (exists) continue;

            _session.Document.Connections.Add(Core.Import.FileZillaImport.ToConnection(site, group.Id));
            imported++;
            if (site.PasswordUnreadable) unreadable++;
        }

        _session.Save();
        RefreshTree();

        string text = imported == 0
            ? "Não havia nada de novo para importar."
            : $"{imported} de {sites.Count} sites importados para a pasta \"FTP\".";
        if (unsupported > 0)
            text += $" {unsupported} usam protocolos que ainda não falamos (S3, WebDAV e afins) e ficaram de fora.";
        if (unreadable > 0)
            text += $" {unreadable} têm a palavra-passe protegida pela palavra-passe mestra do FileZilla e vieram sem ela.";

        ConfirmWindow.Ask(this, "Importar do FileZilla", text, "Fechar", "IconInfo");
    }

    /// <summary>The folder with that name directly under <paramref name="parentId"/>,
    /// created the first time an import asks for it — so importing twice never makes the
    /// same folder twice.</summary>
    private ConnectionGroup EnsureGroup(string name, Guid? parentId)
    {
        ConnectionGroup? existing = _session.Document.Groups
            .FirstOrDefault(g => g.Name == name && g.ParentId == parentId);
        if (existing is not null) return existing;

        var group = new ConnectionGroup { Name = name, ParentId = parentId };
        _session.Document.Groups.Add(group);
        return group;
    }

    private ConnectionGroup EnsureFolders(string path, ConnectionGroup root)
    {
        ConnectionGroup current = root;
        foreach (string segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            current = EnsureGroup(segment.Trim(), current.Id);
        return current;
    }

    private void UpdateEmptyState() => EmptyState.Visibility = _panes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();
    private void OpenSettings() => new SettingsWindow(_session) { Owner = this }.ShowDialog();
    private void Lock_Click(object sender, RoutedEventArgs e) => LockVault();

    /// <summary>Shows the Vaults button and builds the popup behind it, when an
    /// unpacked extension has a popup to show.</summary>
    private Connections.Web.ExtensionPopover? ShowVaultsButton()
    {
        Connections.Web.UnpackedExtension? extension = Connections.Web.UnpackedExtension.Current;
        if (extension?.PopupUrl is null) return null;

        VaultsButton.ToolTip = extension.Name;
        VaultsButton.Visibility = Visibility.Visible;

        ImageSource? icon = Connections.Web.ExtensionPopover.IconOf(extension);
        if (icon is not null)
        {
            VaultsIcon.Source = icon;
            VaultsIcon.Visibility = Visibility.Visible;
            VaultsGlyph.Visibility = Visibility.Collapsed;
        }

        // What the popup fills in is the tab whose address the badge speaks for —
        // the press on the button changes which tab is active, so this is asked for
        // again each time the popup opens.
        return new Connections.Web.ExtensionPopover(
            VaultsPopup,
            VaultsHost,
            () => ActiveBrowserTab()?.PageAgent,
            OpenQuickTab);
    }

    /// <summary>Opens the popup, starting the browser engine first when it is
    /// not running yet.</summary>
    private void Vaults_Click(object sender, RoutedEventArgs e)
    {
        if (_vaults is null) return;
        if (Connections.Web.CefRuntime.EnsureInitialised() is { } failure)
        {
            MessageBox.Show(this, failure, "CYMENEX Connect", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _vaults.Open();
    }

    private Connections.Web.BrowserTab? ActiveBrowserTab() =>
        _panes.Active is { Tag: Connections.Web.BrowserTab browser } ? browser : null;

    private void LockVault() => _session.Lock();

    private void FocusSearch()
    {
        if (Sidebar.Visibility != Visibility.Visible)
            ToggleSidebar();
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        UpdateChrome();

        if (WindowState == WindowState.Minimized && _session.Settings.LockOnMinimize)
            _session.Lock();
    }

    private void OnLocked()
    {
        // The new-tab page no longer offers the saved connections.
        Connections.Web.NewTab.NewTabPage.Shortcuts = Array.Empty<Connections.Web.NewTab.NewTabShortcut>();

        // The vault is locked, so the popup closes with it.
        _vaults?.Close();

        _closingForLock = true;
        bool wasVisible = IsVisible;
        if (wasVisible)
        {
            RememberWindowSize();
            _session.Settings.Save();
        }
        Hide();

        // The tray menu must no longer offer a vault that is not open.
        _tray.SetLocked(true);

        if (wasVisible)
            PromptUnlock(exitWhenCancelled: true);
        else
            _unlockPending = true;
    }

    private void PromptUnlock(bool exitWhenCancelled)
    {
        _unlockPending = false;
        var unlock = new UnlockWindow(_session) { Owner = this };
        if (unlock.ShowDialog() == true)
        {
            _closingForLock = false;
            _tray.SetLocked(false);
            RefreshTree();
            Snippets.Refresh();
            Show();
            WindowState = _session.Settings.WindowMaximised ? WindowState.Maximized : WindowState.Normal;
            Activate();
        }
        else if (exitWhenCancelled)
        {
            // Canceling the password dialog while locked closes the app.
            ExitApplication();
        }
        else
        {
            _unlockPending = true;
        }
    }

    /// <summary>Closes every session at once.</summary>
    private void CloseAllTabs()
    {
        IReadOnlyList<TabItem> closed = _panes.RemoveAll();
        _tabConnections.Clear();
        UpdateLiveDots();
        UpdateSessionLabel();
        foreach (TabItem tab in closed)
        {
            try { (tab.Tag as IConnectionTab)?.Close(); } catch { /* nothing to clean up */ }
        }
        UpdateEmptyState();
    }

    /// <summary>Closing the window only hides it to the tray — unless the app
    /// is exiting or the vault is locking.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_exiting && !_closingForLock)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray.ShowBalloon("CYMENEX Connect continua a correr",
                    "As sessões mantêm-se abertas. Use o ícone na área de notificação para abrir ou sair.");
            }
            return;
        }

        CloseAllTabs();
        if (!_closingForLock)
        {
            RememberWindowSize();
            _session.Settings.Save();
        }
        base.OnClosing(e);
    }

    /// <summary>Opens the editor on the connection selected in the tree.</summary>
    public void EditSelected()
    {
        if (SelectedConnection is not { } connection)
            return;

        var editor = new ConnectionEditor(connection, _session.Document, _session.Gestao360) { Owner = this };
        if (editor.ShowDialog() != true) return;

        _session.Save();
        RefreshTree();
    }

    /// <summary>A browser tab's icon — the page's favicon once it has one, a
    /// globe until then.</summary>
    private FrameworkElement BuildFavicon(Connections.Web.BrowserTab browser)
    {
        var globe = new Path
        {
            Data = (Geometry)FindResource("IconGlobe"),
            Width = 14,
            Height = 14
        };
        globe.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        globe.SetResourceReference(Shape.StrokeProperty, "Muted");

        var icon = new System.Windows.Controls.Image { Width = 16, Height = 16, Visibility = Visibility.Collapsed };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

        var holder = new Grid
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        holder.Children.Add(globe);
        holder.Children.Add(icon);

        browser.FaviconChanged += source =>
        {
            icon.Source = source;
            icon.Visibility = source is null ? Visibility.Collapsed : Visibility.Visible;
            globe.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
        };
        return holder;
    }

    private object BuildTabHeader(string title, UserControl content, TabItem tab)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        Ellipse? dot = null;

        // A browser tab is judged by its own favicon, as it is everywhere else
        // on the web; the other protocols keep the coloured status dot.
        if (content is Connections.Web.BrowserTab browserTab)
        {
            header.Children.Add(BuildFavicon(browserTab));
        }
        else
        {
            dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            }.WithResource(Shape.FillProperty, "Warning");
            header.Children.Add(dot);
        }

        var label = new TextBlock
        {
            Text = title, VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis
        }.WithResource(TextBlock.ForegroundProperty, "Text");
        header.Children.Add(label);

        // Every tab shows its whole name when its width is not enough for it.
        tab.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = label });

        var close = new Path
        {
            Data = (Geometry)FindResource("IconClose"),
            Width = 10,
            Height = 10
        };
        close.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        close.SetResourceReference(Shape.StrokeProperty, "Muted");

        var closeButton = new Button
        {
            Content = close,
            Padding = new Thickness(5, 3, 5, 3),
            Margin = new Thickness(8, 0, -4, 0),
            ToolTip = "Fechar sessão",
        };
        closeButton.SetResourceReference(FrameworkElement.StyleProperty, "Ghost");
        closeButton.Click += (_, e) =>
        {
            e.Handled = true;
            CloseTab(tab);
        };
        header.Children.Add(closeButton);

        // The dot follows the session's state, and so does the title bar's
        // label while the tab is the active one.
        if (content is IConnectionTab tabContent)
            tabContent.StatusChanged += status => Dispatcher.Invoke(() =>
            {
                if (dot is not null)
                {
                    dot.SetResourceReference(Shape.FillProperty, StatusBrush(status.State));
                    dot.ToolTip = status.Message;
                }

                if (_panes.Active == tab) UpdateSessionLabel();

                // A failed connection leaves an empty tab behind — unless it is
                // a page, which may still be retried when the moment is better.
                if (status.State is TabState.Failed or TabState.Closed &&
                    content is not Connections.Web.BrowserTab)
                    ScheduleAutoClose(tab, label);
                else
                    CancelAutoClose(tab);
            });
        return header;
    }

    private void ScheduleAutoClose(TabItem tab, TextBlock label)
    {
        if (_autoClose.ContainsKey(tab)) return;

        string title = label.Text;
        int remaining = AutoCloseSeconds;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (--remaining > 0) { label.Text = $"{title}  ({remaining})"; return; }
            timer.Stop();
            _autoClose.Remove(tab);
            label.Text = title;
            CloseTab(tab);
        };
        _autoClose[tab] = timer;
        label.Text = $"{title}  ({remaining})";
        timer.Start();
    }

    private void CancelAutoClose(TabItem tab)
    {
        if (_autoClose.Remove(tab, out System.Windows.Threading.DispatcherTimer? timer))
            timer.Stop();
    }

    private void CloseTab(TabItem tab)
    {
        CancelAutoClose(tab);
        if (!_panes.Contains(tab)) return;

        _panes.Remove(tab);
        // A closed session's connection no longer counts as open, and its dot
        // goes out.
        if (_tabConnections.Remove(tab)) UpdateLiveDots();
        UpdateEmptyState();
        UpdateSessionLabel();
        try { (tab.Tag as IConnectionTab)?.Close(); } catch { /* nothing to clean up */ }
    }

    #endregion

    #region Sessions side by side — two sets of tabs

    /// <summary>The strip nearest the press decides where a move can start and
    /// which pane gets the click — there are two of them now (<see cref="UIElement.PreviewMouseDown"/>).</summary>
    private void Tabs_MouseDown(object sender, MouseButtonEventArgs e)
    {
        TabItem? tab = TabUnder(e.OriginalSource as DependencyObject);

        if (sender is TabControl strip) _panes.Activate(strip);

        if (e.ChangedButton == MouseButton.Middle)
        {
            if (tab is not null)
            {
                e.Handled = true;
                CloseTab(tab);
            }
            return;
        }

        if (e.ChangedButton != MouseButton.Left || tab is null) return;
        _dragTab = tab;
        _dragStrip = sender as TabControl;
        _dragFrom = e.GetPosition(SessionHost);
    }

    private void Tabs_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTab is null || e.LeftButton != MouseButtonState.Pressed) { EndTabDrag(); return; }

        Point now = e.GetPosition(SessionHost);
        if (Math.Abs(now.X - _dragFrom.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(now.Y - _dragFrom.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // Once the drag is really happening, go on receiving the mouse — wherever
        // it wanders — so the tab follows and the release lands on its new strip.
        if (_dragStrip is not null && !_dragStrip.IsMouseCaptured)
        {
            _dragStrip.CaptureMouse();
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        if (_panes.InSessionArea(now.Y))
        {
            // Over the sessions: the tab goes to the pane that is under it.
            int pane = _panes.PaneForPoint(now.X);
            if (pane != _panes.PaneOf(_dragTab))
            {
                _panes.MoveTo(_dragTab, pane);
                _dragFrom = now;
                UpdateSessionLabel();
            }
        }
        else
        {
            // Over a strip: moving sideways reorders the tabs of that strip.
            TabControl? strip = _panes.StripOf(_dragTab);
            Point inStrip = e.GetPosition(strip);
            TabItem? hovered = TabUnder(strip.InputHitTest(inStrip) as DependencyObject);
            if (hovered is not null && hovered != _dragTab)
            {
                _panes.Reorder(_dragTab, hovered);
                _dragFrom = now;
            }
        }

        UpdateDropZone(now);
    }

    private void Tabs_MouseUp(object sender, MouseButtonEventArgs e) => EndTabDrag();

    private void EndTabDrag()
    {
        if (_dragStrip is not null && _dragStrip.IsMouseCaptured)
            _dragStrip.ReleaseMouseCapture();
        _dragTab = null;
        _dragStrip = null;
        Mouse.OverrideCursor = null;
        HideDropZone();
    }

    #region Drop zone

    /// <summary>Shows where the dragged tab will land — the half of the session
    /// area it goes to once the drag ends.</summary>
    private void UpdateDropZone(Point now)
    {
        if (_dragTab is null || !_panes.CanMoveAside(_dragTab))
        {
            HideDropZone();
            return;
        }

        // The target is the other half of the screen — which, once there are two
        // of the pair, is only one of them.
        bool opens = !_panes.IsSplit;
        int side = opens ? 1 - _panes.PaneOf(_dragTab) : _panes.PaneForPoint(now.X);
        (double x, double width) = _panes.PaneSpan(side);

        double top = Tabs.ActualHeight > 0 ? Tabs.ActualHeight : TabsAside.ActualHeight;
        double height = SessionHost.ActualHeight - top;

        if (width < 1 || height < 1)
        {
            HideDropZone();
            return;
        }

        DropZoneBox.Width = width;
        DropZoneBox.Height = height;
        DropZoneLabel.Text = opens ? "Ver ao lado" : "Mover para aqui";

        // The popup follows the drag rather than sitting fixed, and it never
        // takes the click itself (IsHitTestVisible=False).
        DropZone.HorizontalOffset = x;
        DropZone.VerticalOffset = top;
        DropZone.IsOpen = true;
    }

    private void HideDropZone() => DropZone.IsOpen = false;

    #endregion

    #region Dividing line

    /// <summary>Pressing a session gives that pane the keyboard — so Ctrl+W and
    /// the rest act on what was clicked.</summary>
    private void SessionHost_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Point now = e.GetPosition(SessionHost);
        if (_panes.InSessionArea(now.Y))
            _panes.Activate(_panes.PaneForPoint(now.X));
    }

    /// <summary>Remembers where the dividing line was left, as a share of the
    /// width.</summary>
    private void PaneSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        double total = HomePane.ActualWidth + AsidePane.ActualWidth;
        if (total <= 0) return;

        _panes.LeftFraction = HomePane.ActualWidth / total;
        _session.Settings.SessionSplitLeft = _panes.LeftFraction;
        _session.Settings.Save();
    }

    #endregion

    /// <summary>A session's own right-click menu — for bringing it over from the
    /// other set of tabs instead of dragging it.</summary>
    private ContextMenu BuildTabMenu(TabItem tab)
    {
        var menu = new ContextMenu();

        var aside = new MenuItem();
        aside.Click += (_, _) => MoveAside(tab);
        menu.Items.Add(aside);
        menu.Items.Add(new Separator());

        var close = new MenuItem { Header = "Fechar sessão" };
        close.Click += (_, _) => CloseTab(tab);
        menu.Items.Add(close);

        var closeAll = new MenuItem { Header = "Fechar todas as sessões" };
        closeAll.Click += (_, _) => CloseAllTabs();
        menu.Items.Add(closeAll);

        menu.Opened += (_, _) =>
        {
            aside.Header = _panes.PaneOf(tab) == 0 ? "Ver ao lado" : "Juntar ao painel da esquerda";
            aside.IsEnabled = _panes.CanMoveAside(tab);
            aside.ToolTip = aside.IsEnabled
                ? "Também se faz arrastando o separador para essa metade."
                : "Com uma só sessão aberta não há nada para pôr ao lado.";
            closeAll.IsEnabled = _panes.Count > 1;
        };
        return menu;
    }

    private void MoveAside(TabItem tab)
    {
        if (!_panes.CanMoveAside(tab)) return;
        _panes.MoveTo(tab, _panes.PaneOf(tab) == 0 ? 1 : 0);
        UpdateSessionLabel();
    }

    private static TabItem? TabUnder(DependencyObject? source)
    {
        while (source is not null && source is not TabItem)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        return source as TabItem;
    }

    #endregion

    #region Console

    private void CloseActiveTab()
    {
        if (_panes.Active is { } active)
            CloseTab(active);
    }

    private void Console_Click(object sender, RoutedEventArgs e) => OpenConsoleMenu();

    /// <summary>Opens the console menu under its button, or where the session
    /// area is when the sidebar is closed and the button is not there to drop from.
    /// Ctrl+Shift+T opens it directly.</summary>
    private void OpenConsoleMenu()
    {
        var menu = new ContextMenu();
        foreach (Control item in ConsoleItems())
            menu.Items.Add(item);

        if (ConsoleButton.IsVisible)
        {
            menu.PlacementTarget = ConsoleButton;
            menu.Placement = PlacementMode.Bottom;
        }
        else
        {
            menu.PlacementTarget = SessionHost;
            menu.Placement = PlacementMode.Relative;
            menu.HorizontalOffset = 12;
            menu.VerticalOffset = 12;
        }

        // The keyboard lands on the first item of the menu, so the arrow keys
        // step through the shells right away.
        menu.Opened += (_, _) => menu.Items.OfType<MenuItem>()
            .FirstOrDefault(item => item.Focusable)?.Focus();
        menu.IsOpen = true;
    }

    /// <summary>What the console menu offers: a normal terminal first, and
    /// the same shells again as an administrator — normal tabs above admin
    /// tabs, separated by a heading.</summary>
    private IEnumerable<Control> ConsoleItems()
    {
        IReadOnlyList<LocalShell> detected = LocalShell.Available();
        var items = new List<Control>();

        // Already running as administrator, the normal list would only repeat
        // the administrator one — so it is left out.
        if (!LocalShell.RunningAsAdministrator)
        {
            // Normal tab section
            items.Add(MenuSection("Neste computador", administrator: false));
            items.AddRange(detected.Select(shell => MenuItem(shell.Name, "IconConsole", () => OpenLocalShell(shell))));
            items.Add(new Separator());
        }

        // Admin tab section
        items.Add(MenuSection("Como administrador", administrator: true));
        items.AddRange(detected.Select(shell => shell with { AsAdministrator = true })
                               .Select(shell => MenuItem(shell.Name, "IconShield", () => OpenLocalShell(shell), iconBrushKey: "Warning")));

        return items;
    }

    /// <summary>A non-interactive line working as a section marker inside of the console menu.</summary>
    private MenuItem MenuSection(string title, bool administrator)
    {
        var header = new TextBlock
        {
            Text = title.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-PT")),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold
        };

        header.SetResourceReference(TextBlock.ForegroundProperty, administrator ? "WarningText" : "Muted");

        var item = new MenuItem { Header = header };
        item.SetResourceReference(FrameworkElement.StyleProperty, "MenuSection");
        System.Windows.Automation.AutomationProperties.SetName(item, title);
        return item;
    }

    // Rebuilds the console submenu of the app menu each time it opens, so the
    // list of shells is fresh.
    private void ConsoleMenu_Opened(object sender, RoutedEventArgs e)
    {
        ConsoleMenu.Items.Clear();
        foreach (Control item in ConsoleItems())
            ConsoleMenu.Items.Add(item);
    }

    /// <summary>Opens a local console as a normal session tab.</summary>
    private void OpenLocalShell(LocalShell shell)
    {
        var content = new LocalShellTab(shell) { Visibility = Visibility.Visible };

        var tab = new TabItem { Tag = content };
        tab.Header = BuildTabHeader(shell.DisplayName, content, tab);

        content.CloseRequested += () => Dispatcher.Invoke(() => CloseTab(tab));
        // The snippets' target follows the console's state.
        content.StatusChanged += _ => Dispatcher.Invoke(Snippets.UpdateTarget);

        tab.ContextMenu = BuildTabMenu(tab);

        _panes.Add(tab, content);
        UpdateEmptyState();
        UpdateSessionLabel();
    }

    /// <summary>The terminal snippets act on: the active tab's terminal
    /// when it is connected, otherwise the first connected terminal in sight.</summary>
    private Connections.ITerminalSession? ActiveTerminal() =>
        _panes.Showing.OrderBy(tab => !ReferenceEquals(tab, _panes.Active))
            .Select(tab => tab.Tag)
            .OfType<Connections.ITerminalSession>()
            .FirstOrDefault(terminal => (terminal as Connections.IConnectionTab)?.Status.State == TabState.Connected);

    /// <summary>Whether any session in sight is a terminal — what the button, and
    /// the snippets behind it, only exist for.</summary>
    private bool ConsoleShowing => _panes.Showing.Any(tab => tab.Tag is Connections.ITerminalSession);

    #endregion

    #region Snippets

    /// <summary>The push-pin opens or closes the snippets.</summary>
    private void SnippetsToggle_Click(object sender, RoutedEventArgs e) => ToggleSnippets();

    /// <summary>Opens or closes the snippets (Ctrl+Shift+S) — and,
    /// when it opens, puts the caret where it is meant to land: the search box.
    /// Nothing happens without a terminal session to send them to.</summary>
    private void ToggleSnippets()
    {
        if (!ConsoleShowing)
            return;

        _session.Settings.SnippetsClosed = !_session.Settings.SnippetsClosed;
        _session.Settings.Save();
        UpdateSnippets();

        if (!_session.Settings.SnippetsClosed)
            Snippets.FocusSearch();
    }

    private void CloseSnippets()
    {
        _session.Settings.SnippetsClosed = true;
        _session.Settings.Save();
        UpdateSnippets();
    }

    /// <summary>The push-pin is there only when there is a terminal to send the
    /// snippets into — the same rule as for Ctrl+Shift+S — and carries the mark
    /// while they are open.</summary>
    private void UpdateSnippets()
    {
        bool showing = ConsoleShowing;
        SnippetsButton.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;

        // The push-pin's colour is where the snippets' state is read off:
        // accent while they are open, muted while not.
        if (_session.Settings.SnippetsClosed)
            SnippetsGlyph.ClearValue(Shape.StrokeProperty);
        else
            SnippetsGlyph.SetResourceReference(Shape.StrokeProperty, "Accent");

        // The column follows the panel: 300 wide while it shows, nothing while
        // it does not.
        bool showed = showing && !_session.Settings.SnippetsClosed;
        if (showed != (Snippets.Visibility == Visibility.Visible))
        {
            Snippets.Visibility = showed ? Visibility.Visible : Visibility.Collapsed;
            SnippetsColumn.Width = showed ? new GridLength(300) : new GridLength(0);
            if (showed) Snippets.Refresh();
        }
        Snippets.UpdateTarget();
    }

    #endregion

    #region Quick tabs

    private void QuickTab_Click(object sender, RoutedEventArgs e) => OpenQuickTab();

    /// <summary>Ctrl+T on a strip of tabs — the new-tab command
    /// (<see cref="SessionCommands.NewTab"/>). The strip the command came from
    /// becomes the active pane first.</summary>
    private void NewTabFromStrip(object sender, ExecutedRoutedEventArgs e)
    {
        // The element that raised the command sits in the strip's template —
        // so the tab opens in whichever of the two it came from.
        if ((e.OriginalSource as FrameworkElement)?.TemplatedParent is TabControl strip)
            _panes.Activate(strip);

        OpenQuickTab();
    }

    #endregion
}
