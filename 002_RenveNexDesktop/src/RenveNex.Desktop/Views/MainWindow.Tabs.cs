namespace RenveNex.Desktop.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

public partial class MainWindow : Window
{
    #region Sessions: two side by side

    private ContextMenu BuildTabMenu(TabStripItem tab)
    {
        ContextMenu menu = new();

        MenuItem aside = new();
        aside.Click += (_, _) => MoveAside(tab);
        menu.Items.Add(aside);

        menu.Items.Add(new Separator());

        MenuItem close = new() { Header = "Fechar sessão" };
        close.Click += (_, _) => CloseTab(tab);
        menu.Items.Add(close);

        MenuItem closeAll = new() { Header = "Fechar todas as sessões" };
        closeAll.Click += (_, _) => CloseAllTabs();
        menu.Items.Add(closeAll);

        menu.Opening += (_, _) =>
        {
            aside.Header = _panes.PaneOf(tab) == 0
                ? "Ver ao lado"
                : "Juntar ao painel da esquerda";
            aside.IsEnabled = _panes.CanMoveAside(tab);
            ToolTip.SetTip(aside, aside.IsEnabled
                ? "Também se faz arrastando o separador para essa metade."
                : "Com uma só sessão aberta não há nada para pôr ao lado.");
            closeAll.IsEnabled = _panes.Count > 1;
        };

        return menu;
    }

    /// <summary>Moves a session across rather than opening a second one - the same connection, unreconnected.</summary>
    private void MoveAside(TabStripItem tab)
    {
        if (!_panes.CanMoveAside(tab)) return;
        _panes.MoveTo(tab, _panes.PaneOf(tab) == 0 ? 1 : 0);
        UpdateSessionLabel();
    }

    private void PaneSplitter_DragCompleted(object? sender, VectorEventArgs e)
    {
        _panes.LeftFraction = _panes.MeasureLeftFraction();
        _session.Settings.SessionSplitLeft = _panes.LeftFraction;
        _session.Settings.Save();
    }

    private void SessionHost_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Anywhere in the session area: that half becomes the one tabs open in and keys
        // go to. Not only over its header, or a session laid out tall would still answer from the
        // other side.
        Avalonia.Point point = e.GetPosition(SessionHost);
        if (_panes.InSessionArea(point.Y)) _panes.Activate(_panes.PaneForPoint(point.X));
    }

    /// <summary>The tab under <paramref name="source"/>, <c>null</c> when it is on the strip rather than a tab.</summary>
    private static TabStripItem? TabUnder(object? source) =>
        source is Avalonia.Visual visual ? visual.FindAncestorOfType<TabStripItem>(true) : null;

    private void Tabs_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        TabStripItem? tab = TabUnder(e.Source);

        if (sender is TabStrip strip) _panes.Activate(strip);

        Avalonia.Input.PointerPointProperties properties = e.GetCurrentPoint(this).Properties;

        if (properties.IsMiddleButtonPressed)
        {
            if (tab != null)
            {
                e.Handled = true;
                CloseTab(tab);
            }

            return;
        }

        // Not on the tab's own close button: a press there is that click, and a drag begun under
        // the pointer would eat it.
        if (properties.IsLeftButtonPressed && tab != null
            && (e.Source as Avalonia.Visual)?.FindAncestorOfType<Button>(false) == null)
        {
            _dragTab = tab;
            _dragStrip = sender as TabStrip;
            _dragFrom = e.GetPosition(SessionHost);
            _tabDragging = false;
        }
    }

    private void Tabs_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragTab == null || _dragStrip == null) return;

        // Only while the button is down: losing the release, over the other strip or off the window,
        // would otherwise leave the next ordinary click reading as a drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed == false)
        {
            EndTabDrag();
            return;
        }

        // From the session area, not the tab's own strip: a point over another host's strip is
        // outside this one's bounds.
        Avalonia.Point now = e.GetPosition(SessionHost);

        if (_tabDragging == false)
        {
            // A few pixels, not zero: a click also moves a little and that must stay a click.
            if (Math.Abs(now.X - _dragFrom.X) < 4 && Math.Abs(now.Y - _dragFrom.Y) < 4) return;
            _tabDragging = true;

            // The drag stays with the strip it began in wherever the pointer goes: leaving the tab
            // row is how the other half is reached, and it must not drop the drag when it does.
            e.Pointer.Capture(_dragStrip);
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeAll);
        }

        if (_panes.InSessionArea(now.Y))
        {
            int pane = _panes.PaneForPoint(now.X);

            if (pane != _panes.PaneOf(_dragTab) && _panes.CanMoveAside(_dragTab))
            {
                _panes.MoveTo(_dragTab, pane);
                _dragStrip = _panes.StripOf(_dragTab);

                // The capture was on the strip it left for the other half.
                e.Pointer.Capture(_dragStrip);
                _dragFrom = now;
                UpdateSessionLabel();
            }
        }
        else
        {
            TabStrip top = _panes.StripOf(_dragTab);
            Avalonia.Point local = e.GetPosition(top);

            if (TabUnder(top.InputHitTest(local)) is { } under && under != _dragTab)
            {
                _panes.Reorder(_dragTab, under);
                _dragFrom = now;
            }
        }

        UpdateDropZone(now);
    }

    private void Tabs_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_tabDragging) e.Pointer.Capture(null);
        EndTabDrag();
    }

    private void EndTabDrag()
    {
        _dragTab = null;
        _dragStrip = null;

        if (_tabDragging)
        {
            _tabDragging = false;
            Cursor = Avalonia.Input.Cursor.Default;
        }

        DropZone.IsOpen = false;
    }

    /// <summary>
    /// Points at where the tab would land while it is being dragged over the session area. Nothing to
    /// show for a tab that cannot be moved aside, or when there is nowhere else for it to go.
    /// </summary>
    private void UpdateDropZone(Avalonia.Point now)
    {
        if (_dragTab == null || _panes.CanMoveAside(_dragTab) == false)
        {
            DropZone.IsOpen = false;
            return;
        }

        // Not split yet: the drag itself creates the second half, so it is the other half that
        // invites it. Once split, hovering a half shows that half.
        bool offerWhole = _panes.IsSplit == false;
        int pane = offerWhole ? 1 - _panes.PaneOf(_dragTab) : _panes.PaneForPoint(now.X);
        (double left, double width) = _panes.PaneSpan(pane);
        double height = TabBar.Bounds.Height > 0 ? TabBar.Bounds.Height : TabBarAside.Bounds.Height;
        double top = SessionHost.Bounds.Height - height;

        if (width < 1 || top < 1)
        {
            DropZone.IsOpen = false;
            return;
        }

        DropZoneBox.Width = width;
        DropZoneBox.Height = top;
        DropZoneLabel.Text = offerWhole
            ? "Ver ao lado"
            : "Mover para aqui";
        DropZone.HorizontalOffset = left;
        DropZone.VerticalOffset = height;
        DropZone.IsOpen = true;
    }

    #endregion

    #region Quick tab: an ordinary session, separate from the list

    public Action? QuickTabOpener
    {
        get => _quickTabOpener;
        set
        {
            _quickTabOpener = value;
            QuickTabButton.IsVisible = value != null;
            if (_quickTabMenuItem != null) _quickTabMenuItem.IsVisible = value != null;
        }
    }

    /// <summary>Opens a console: the first of the computer's own shells.</summary>
    private void Console_Click(object? sender, RoutedEventArgs e) => OpenConsole();

    private void OpenConsole()
    {
        if (_session.IsUnlocked == false) return;
        IReadOnlyList<RenveNex.Desktop.Connections.Local.LocalShell> shells =
            RenveNex.Desktop.Connections.Local.LocalShell.Available();
        if (shells == null || shells.Count < 1) return;
        RenveNex.Desktop.Connections.Local.LocalShell shell = shells[0];
        AddSession(new RenveNex.Desktop.Connections.Local.LocalShellTab(shell), shell.Name);
    }

    private void QuickTab_Click(object? sender, RoutedEventArgs e) => OpenQuickTab();
    private void OpenQuickTab()
    {
        if (_session.IsUnlocked) _quickTabOpener?.Invoke();
    }

    /// <summary>
    /// The + beside a half's tabs: makes that half the active one, then opens a quick tab there.
    /// </summary>
    private void TabPlus_Click(object? sender, RoutedEventArgs e)
    {
        // Before the opening call: it adds the tab and moves the active one there, and a + under
        // the other half would then put its tab next to the other session.
        if (sender is Control button && button.Tag is string ownerTag && int.TryParse(ownerTag, out int owner))
            _panes.Activate(owner);

        OpenQuickTab();
    }

    #endregion

    #region Vaults: the extension's toolbar button

    /// <summary>
    /// Puts the toolbar's button up, named for the extension, with its icon in place of the glyph
    /// when it has one.
    /// </summary>
    public void ShowVaultsButton(string name, Avalonia.Media.IImage? icon)
    {
        ToolTip.SetTip(VaultsButton, name);
        VaultsButton.IsVisible = true;

        if (icon != null)
        {
            VaultsIcon.Source = icon;
            VaultsIcon.IsVisible = true;
            VaultsGlyph.IsVisible = false;
        }
    }

    public Action<Control>? VaultsOpener { get; set; }

    private void Vaults_Click(object? sender, RoutedEventArgs e) => VaultsOpener?.Invoke(VaultsButton);

    #endregion

    #region Snippets

    /// <summary>The active tab's content.</summary>
    public Control? ActiveSession =>
        _panes.Active is { } tab ? SessionPanes.ContentOf(tab) : null;

    /// <summary>
    /// The session a snippet would be typed into: the first connected console among the tabs showing.
    /// </summary>
    private RenveNex.Desktop.Connections.ITerminalSession? ActiveTerminal()
    {
        return _panes.Showing.Select(SessionPanes.ContentOf).FirstOrDefault(
                content => content is RenveNex.Desktop.Connections.ITerminalSession
                    and RenveNex.Desktop.Connections.IConnectionTab { Status.State: RenveNex.Desktop.Connections.TabState.Connected })
            as RenveNex.Desktop.Connections.ITerminalSession;
    }

    private bool ConsoleShowing => _panes.Showing.Any(tab => SessionPanes.ContentOf(tab) is RenveNex.Desktop.Connections.ITerminalSession);
    private ColumnDefinition SnippetsColumn => Body.ColumnDefinitions[2];

    /// <summary>The toolbar's button, which only shows with a console.</summary>
    private void SnippetsToggle_Click(object? sender, RoutedEventArgs e) => ToggleSnippets();
    private void ToggleSnippets()
    {
        if (!ConsoleShowing) return;

        _session.Settings.SnippetsClosed = !_session.Settings.SnippetsClosed;
        _session.Settings.Save();
        UpdateSnippets();
        if (!_session.Settings.SnippetsClosed) Snippets.FocusSearch();
    }

    /// <summary>The panel's own ×: closed until it is toggled open again.</summary>
    private void CloseSnippets()
    {
        _session.Settings.SnippetsClosed = true;
        _session.Settings.Save();
        UpdateSnippets();
    }

    /// <summary>
    /// Shows or hides the panel and reports the target to it.
    /// </summary>
    private void UpdateSnippets()
    {
        bool available = ConsoleShowing;
        bool show = available && !_session.Settings.SnippetsClosed;

        SnippetsButton.IsVisible = available;
        SnippetsGlyph.Classes.Set("accent", !_session.Settings.SnippetsClosed);
        if (_snippetsMenuItem is { } open)
        {
            open.IsEnabled = available;
            open.IsChecked = show;
        }

        if (show != Snippets.IsVisible)
        {
            Snippets.IsVisible = show;
            SnippetsColumn.Width = new GridLength(show ? 300 : 0);
            if (show) Snippets.Refresh();
        }

        Snippets.UpdateTarget();
    }

    /// <summary>The panel and the toolbar's toggle, for the tests.</summary>
    public (SnippetsPanel Panel, Button Toggle) SnippetsForTests => (Snippets, SnippetsButton);

    #endregion

    #region Web

    /// <summary>The tab's icon where its site has one, a globe where it does not.</summary>
    private Control BuildFavicon(RenveNex.Desktop.Connections.Web.BrowserTab browser)
    {
        // The globe is always there, the site's mark once the engine has one.
        Avalonia.Controls.Shapes.Path globe = new() { Width = 13, Height = 13 };
        globe.Classes.Add("icon");
        if (this.TryFindResource("IconGlobe", ActualThemeVariant, out object? resource) && resource is Avalonia.Media.Geometry geometry) globe.Data = geometry;

        // Hidden until the bitmap arrives.
        Image icon = new() { Width = 16, Height = 16, IsVisible = false };
        browser.FaviconChanged += source =>
        {
            icon.Source = source;
            icon.IsVisible = source != null;
            globe.IsVisible = source == null;
        };

        Panel host = new() { Width = 16, Height = 16 };
        host.Children.Add(globe);
        host.Children.Add(icon);
        return host;
    }

    /// <summary>
    /// What a tab's own engine reports: its title onto its tab, links to open in a new tab or a quick
    /// tab, saving it as a connection, and Home's tiles.
    /// </summary>
    private void WireBrowser(RenveNex.Desktop.Connections.Web.BrowserTab browser, TabStripItem tab)
    {
        browser.TitleChanged += () => SetTabTitle(browser, browser.Title);
        browser.OpenInNewTabRequested += url => OpenBrowserTab(browser.Connection, browser.Rules, url);
        browser.OpenInQuickTabRequested += url => OpenQuickTab(url);
        browser.SaveAsConnectionRequested += SaveQuickTabAsConnection;

        // Home's tiles: one of the connections by id (see OpenFromNewTab).
        browser.OpenConnectionRequested += id => OpenFromNewTab(browser, tab, id);
    }

    private void OpenQuickTab(string? url)
    {
        RenveNex.Desktop.Connections.Web.BrowserTab browser = RenveNex.Desktop.Connections.Web.BrowserTab.OpenQuick(_session.Settings, url);
        AddSession(browser, "Tab rápida");
        if (url == null) Dispatcher.UIThread.Post(browser.FocusAddress, DispatcherPriority.Input);
    }

    /// <summary>A different address in a profile's own identity: its id, name, host overrides and cache.</summary>
    private void OpenBrowserTab(Core.Model.Connection connection, IReadOnlyList<Core.Model.HostOverride> rules, string url)
    {
        Core.Model.Connection profile = new()
        {
            Id = connection.Id, Name = connection.Name, Protocol = Core.Model.ConnectionProtocol.Http,
            Host = url, Web = new Core.Model.WebSettings { Overrides = Core.Web.HostRules.Copy(rules), Cache = connection.Web.Cache }
        };

        AddSession(new RenveNex.Desktop.Connections.Web.BrowserTab(profile), profile.Name);
    }

    /// <summary>
    /// Home's tile: opens that web connection, and closes the quick tab it was pressed on when that
    /// tab was still on its new-tab page.
    /// </summary>
    private void OpenFromNewTab(RenveNex.Desktop.Connections.Web.BrowserTab browser, Avalonia.Controls.Primitives.TabStripItem tab, System.Guid id)
    {
        if (_panes.Contains(tab) == false || _session.IsUnlocked == false) return;
        Core.Model.Connection? target = _session.Document.Connections.FirstOrDefault(connection => connection.Id == id);

        // Web connections only.
        if (target == null
            || target.Protocol is not (Core.Model.ConnectionProtocol.Http or Core.Model.ConnectionProtocol.Https)) return;

        bool wasQuick = browser.IsQuickTab && browser.IsOnNewTabPage;
        OpenConnection(target);

        // The quick tab that was open is spent - a tile press is a connection's tab now.
        if (wasQuick) CloseTab(tab);
    }

    /// <summary>Saves the address the browser stands at as a connection, edited first, and opens it where the browser was.</summary>
    private async void SaveQuickTabAsConnection(RenveNex.Desktop.Connections.Web.BrowserTab browser)
    {
        Core.Model.Connection? draft = Core.Web.QuickTabConnection.FromAddress(browser.Address, browser.Options);
        if (draft == null) return;
        draft.Web.Overrides = Core.Web.HostRules.Copy(browser.Rules);
        draft.GroupId = SelectedGroup()?.Id;

        if (await EditAsync(draft) == false) return;
        _session.Document.Connections.Add(draft);
        _session.Save();
        RefreshTree();

        // "Add to connections" replaces the quick tab with the connection's own tab, in the same place.
        TabStripItem? quick = _panes.All.FirstOrDefault(item => SessionPanes.ContentOf(item) == browser);
        int restore = quick == null ? 0 : _panes.PaneOf(quick);
        if (quick != null) CloseTab(quick);
        OpenConnection(draft);

        TabStripItem? next = _panes.Active;
        if (next != null && _panes.PaneOf(next) != restore && _panes.CanMoveAside(next)) MoveAside(next);
    }

    private RenveNex.Desktop.Connections.Web.IExtensionPopover? CreateVaults()
    {
        RenveNex.Desktop.Connections.Web.UnpackedExtension? extension = RenveNex.Desktop.Connections.Web.UnpackedExtension.Current;

        if (extension == null || extension.PopupUrl == null) return null;

        ShowVaultsButton(extension.Name, RenveNex.Desktop.Connections.Web.ExtensionIcons.Load(extension));

        return RenveNex.Desktop.Connections.Web.SiteEngines.CreatePopover(
            VaultsButton, () => (ActiveSession as RenveNex.Desktop.Connections.Web.BrowserTab)?.PageAgent,
            url => OpenQuickTab(url), RenveNex.Desktop.Connections.Web.PopoverPlacement.Above);
    }

    /// <summary>Opens the popup, once the web runtime it needs is there.</summary>
    private async void OpenVaults()
    {
        if (_vaults == null || _session.IsUnlocked == false) return;

        string? missing = RenveNex.Desktop.Connections.Web.SiteEngines.EnsureRuntime();

        // Without the runtime: say so instead.
        if (missing != null)
        {
            await ConfirmWindow.InformAsync(this, "CYMENEX Connect", missing, "IconWarning");
            return;
        }

        _vaults.Open();
    }

    #endregion

    private static readonly DataFormat<Core.Model.Connection[]> ConnectionsFormat = DataFormat.CreateInProcessFormat<Core.Model.Connection[]>("renvenex-connections");

    private void OnActivityPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _session.NoteActivity();
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == Avalonia.Controls.Window.WindowStateProperty) OnStateChanged();
    }

    private void OnToggleSidebar(object? sender, EventArgs e)
    {
        ToggleSidebar();
    }

    private void UnhookTheme(object? sender, EventArgs e)
    {
        RenveNex.Desktop.Services.ThemeManager.Changed -= OnThemeChanged;
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        ClearDropHighlight();
    }

    private void Tabs_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_tabDragging && e.Pointer.Captured == _dragStrip) return; // handed to the other half's strip mid-drag
        EndTabDrag();
    }

    private NativeMenuItem CreateMenuItem(string header, Action action, Key? key = null, KeyModifiers extra = default)
    {
        NativeMenuItem item = new(header);
        if (key is { } value) item.Gesture = new KeyGesture(value, Services.Shortcuts.Command | extra);
        item.Click += (_, _) =>
        {
            if (_session.IsUnlocked || action == (Action)ShowAbout) action();
        };

        return item;
    }

    private void OpenBlankQuickTab()
    {
        OpenQuickTab(null);
    }

    private Control? BuildTabIcon(Control content) => content is RenveNex.Desktop.Connections.Web.BrowserTab browser
                ? BuildFavicon(browser) : null;
}
