/*
 * Handles the main window's actions on connections, folders and session tabs. Sidebar commands
 * edit the session's document: duplicate, delete, rename, import and move by drag and drop. Most
 * of these end with _session.Save() followed by a tree refresh. The pointer handlers share
 * _dragNode, _dragOrigin, _dragStart and _pendingCollapse to tell a click from a drag. Tab
 * bookkeeping is spread across _panes, _tabParts, _tabConnections and _autoClose. AddSession and
 * BuildTabHeader fill them, and CloseTab or CloseAllTabs empty them together.
 */
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class MainWindow : Window
{
    private void DuplicateConnection(Connection connection)
    {
        // The copy needs a name that no existing connection uses, ignoring case. CopyName receives
        // the set's Contains to test each candidate name.
        var copy = ConnectionCloning.Duplicate(connection);
        var taken = _session.Document.Connections.Select(existing => existing.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        copy.Name = ConnectionCloning.CopyName(connection.Name, taken.Contains);
        _session.Document.Connections.Add(copy);
        _session.Save();
        RefreshTree();
    }

    private async void DeleteConnections(IReadOnlyList<Connection> connections)
    {
        // With one connection the title is singular. Removal then matches by Id, so every chosen
        // connection goes in one pass.
        var title = connections.Count == 1 ? "Eliminar ligação" : "Eliminar ligações";
        if (!await ConfirmWindow.AskDeleteAsync(this, title,
                SidebarSelection.DeleteMessage(connections), "Eliminar")) return;
        var ids = connections.Select(connection => connection.Id).ToHashSet();
        _session.Document.Connections.RemoveAll(c => ids.Contains(c.Id));
        _session.Save();
        RefreshTree();
    }

    private async void RenameFolder(ConnectionGroup group)
    {
        var name = await PromptWindow.AskAsync(this, "Mudar o nome da pasta", "Nome da pasta", group.Name);
        // A cancelled prompt or a blank answer keeps the old name. Any other answer is trimmed
        // before it is stored.
        if (string.IsNullOrWhiteSpace(name)) return;
        group.Name = name.Trim();
        _session.Save();
        RefreshTree();
    }

    private async void DeleteFolder(ConnectionGroup group)
    {
        // Only direct children are moved, so deeper contents follow their own folder upward. For a
        // top-level folder ParentId is null, so its children become top-level.
        var connections = _session.Document.Connections.Where(c => c.GroupId == group.Id).ToList();
        var children = _session.Document.Groups.Where(g => g.ParentId == group.Id).ToList();
        var message = connections.Count + children.Count == 0
            ? $"Eliminar a pasta \"{group.Name}\"?"
            : $"Eliminar a pasta \"{group.Name}\"? O que está lá dentro passa para o nível acima; nada é apagado.";
        if (!await ConfirmWindow.AskDeleteAsync(this, "Eliminar pasta", message, "Eliminar pasta"))
            return;
        // Children move up a level; the folder itself is what gets deleted.
        foreach (var connection in connections) connection.GroupId = group.ParentId;
        foreach (var child in children) child.ParentId = group.ParentId;
        _session.Document.Groups.RemoveAll(g => g.Id == group.Id);
        _session.Save();
        RefreshTree();
    }

    private async void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await OpenSettingsAsync();

    private async void OpenSettings() => await OpenSettingsAsync();

    /// <summary>
    /// Does nothing while the vault is locked. The tree is rebuilt once the settings dialog closes.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        if (!_session.IsUnlocked) return;
        await new SettingsWindow(_session).ShowDialog(this);
        RefreshTree();
    }

    private void Lock_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => LockVault();

    private void LockVault()
    {
        // Locking is skipped when the vault is already locked.
        if (_session.IsUnlocked) _session.Lock();
    }

    private async void ImportTerminals()
    {
        if (!_session.IsUnlocked) return;
        var import = new ImportWindow(_session);
        await import.ShowDialog(this);
        // The tree is rebuilt only when the dialog reports at least one imported connection.
        if (import.Imported > 0) RefreshTree();
    }

    private async void ImportFileZilla()
    {
        if (!_session.IsUnlocked) return;
        // The default site-manager file is tried first. If it is missing, a picker asks for one,
        // and the import ends on a cancelled pick or a file with no local path.
        var file = Core.Import.FileZillaImport.DefaultPath;
        if (!File.Exists(file))
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Escolher o sitemanager.xml do FileZilla",
                FileTypeFilter =
                [
                    new("Gestor de sites do FileZilla (sitemanager.xml)") { Patterns = ["sitemanager.xml"] },
                    new("XML (*.xml)") { Patterns = ["*.xml"] },
                ],
            });
            if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return;
            file = path;
        }

        IReadOnlyList<Core.Import.FileZillaSite> sites;
        // Any error while reading is reported with the file path and its message, and the document
        // is left unchanged.
        try
        {
            sites = Core.Import.FileZillaImport.Read(file);
        }
        catch (Exception ex)
        {
            await ConfirmWindow.InformAsync(this, "Importar do FileZilla", $"Não foi possível ler {file}: {ex.Message}", "IconInfo");
            return;
        }

        // Imported sites go under a top-level FTP folder, which is reused if it already exists. A
        // site Folder of "a/b" lands in FTP, then a, then b.
        var root = EnsureGroup("FTP", null);
        int imported = 0, unsupported = 0, unreadable = 0;
        foreach (var site in sites)
        {
            if (!site.CanImport) { unsupported++; continue; }
            var group = site.Folder.Length == 0 ? root : EnsureFolders(site.Folder, root);
            // A site is skipped without being counted when its target folder already holds a
            // connection with the same name and host, compared case-sensitively. Repeating the
            // import therefore adds only new sites.
            if (_session.Document.Connections.Any(c => c.GroupId == group.Id && c.Name == site.Name && c.Host == site.Host))
                continue;
            _session.Document.Connections.Add(Core.Import.FileZillaImport.ToConnection(site, group.Id));
            imported++;
            // A site whose password can't be read is still imported, so it counts in both imported
            // and unreadable.
            if (site.PasswordUnreadable) unreadable++;
        }

        _session.Save();
        RefreshTree();

        // Duplicates get no count of their own. For example, with 10 sites, 2 unsupported and 3
        // already present, imported is 5 and the text reads "5 de 10", then adds the unsupported
        // note.
        var text = imported == 0
            ? "Não havia nada de novo para importar."
            : $"{imported} de {sites.Count} sites importados para a pasta \"FTP\".";
        if (unsupported > 0)
            text += $" {unsupported} usam protocolos que ainda não falamos (S3, WebDAV e afins) e ficaram de fora.";
        if (unreadable > 0)
            text += $" {unreadable} têm a palavra-passe protegida pela palavra-passe mestra do FileZilla e vieram sem ela.";
        await ConfirmWindow.InformAsync(this, "Importar do FileZilla", text, "IconInfo");
    }

    private async void Export()
    {
        if (!_session.IsUnlocked) return;
        // An empty vault gets a notice instead of the export dialog.
        if (_session.Document.Connections.Count == 0)
        {
            await ConfirmWindow.InformAsync(this, "Exportar",
                "O cofre ainda não tem ligações para exportar.", "IconInfo");
            return;
        }
        var export = new ExportWindow(_session);
        // The summary appears only when the dialog returns true and reports a path. Exactly one
        // connection uses the singular wording.
        if (!await export.ShowDialog<bool>(this) || export.ExportedTo is not { } path) return;
        var count = export.Exported == 1 ? "1 ligação exportada" : $"{export.Exported} ligações exportadas";
        await ConfirmWindow.InformAsync(this, "Exportação concluída",
            $"{count} para {Path.GetFileName(path)}, em {Path.GetDirectoryName(path)}.\n\n" +
            "Para a trazer de volta noutro computador: Importar, CYMENEX Connect…, com a palavra-passe que escolheu.",
            "IconInfo");
    }

    private async void ImportPrilaFen()
    {
        if (!_session.IsUnlocked) return;
        var import = new ImportWindow(_session, ImportSource.PrilaFen);
        // A false dialog result skips both refreshes. Otherwise the tree and the snippet list are
        // each refreshed only when their own count is above zero.
        if (!await import.ShowDialog<bool>(this)) return;
        if (import.Imported > 0) RefreshTree();
        if (import.ImportedSnippets > 0) Snippets.Refresh();
    }

    /// <summary>
    /// Finds a folder by exact, case-sensitive name under the given parent, or adds one. The new
    /// folder is not saved here, so the caller must save.
    /// </summary>
    private ConnectionGroup EnsureGroup(string name, Guid? parentId)
    {
        var existing = _session.Document.Groups.FirstOrDefault(g => g.Name == name && g.ParentId == parentId);
        if (existing is not null) return existing;
        var group = new ConnectionGroup { Name = name, ParentId = parentId };
        _session.Document.Groups.Add(group);
        return group;
    }

    private ConnectionGroup EnsureFolders(string path, ConnectionGroup root)
    {
        var parent = root;
        // Empty segments from leading, trailing or doubled slashes are dropped, and each segment
        // is trimmed. For example, "/a//b/" yields root, then a, then b.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts) parent = EnsureGroup(part.Trim(), parent.Id);
        return parent;
    }

    private void Tree_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _pendingCollapse = null;
        var point = e.GetCurrentPoint(Tree);
        // Only a left-button press on a connection row arms a drag. Presses on folders or sections
        // never do.
        _dragNode = NodeUnder(e.Source)?.IsConnection == true && point.Properties.IsLeftButtonPressed
            ? NodeUnder(e.Source)
            : null;
        _dragOrigin = e.GetPosition(Tree);
        _dragStart = e;

        // A plain (unmodified) press on a row that is already part of a multi-selection
        // must not reduce the selection yet: the user may be about to drag the whole group.
        // Collapse it on release instead, and let this gesture start a drag of the group.
        if (_dragNode is null || e.KeyModifiers != KeyModifiers.None) return;
        // A plain press on a row inside a selection of two or more defers the selection change.
        // Marking the event handled keeps the tree from reselecting on the press.
        var selected = SelectedNodes.ToList();
        if (selected.Count <= 1 || !selected.Contains(_dragNode)) return;
        _pendingCollapse = _dragNode;
        e.Handled = true;
    }

    private void Tree_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Finish a deferred plain click: collapse the multi-selection to the pressed
        // row - unless the press turned into a drag, in which case the whole selection stays.
        var pending = _pendingCollapse;
        // PointerMoved clears _pendingCollapse once a drag starts, so a value here means the press
        // ended as a click.
        if (pending is not null)
        {
            Tree.SelectedItems?.Clear();
            Tree.SelectedItem = pending;
            _pendingCollapse = null;
        }
        _dragNode = null;
    }

    private async void Tree_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragNode is null || _dragStart is null) return;
        if (!e.GetCurrentPoint(Tree).Properties.IsLeftButtonPressed) return;
        var delta = e.GetPosition(Tree) - _dragOrigin;
        // Movement under 6 pixels on both axes still counts as a click. For example, (4, 5) is
        // ignored while (7, 1) starts the drag.
        if (Math.Abs(delta.X) < 6 && Math.Abs(delta.Y) < 6) return;

        // Drag everything selected. Pressing on a row outside the selection drags just
        // that row, the usual "I meant to pick this one" rule.
        var selected = SelectedNodes.ToList();
        // Selected folders and section rows carry no Connection and are dropped. DistinctBy keeps
        // a connection selected through more than one row from being dragged twice.
        var dragged = selected.Contains(_dragNode) ? selected
                .Select(node => node.Connection).OfType<Connection>().DistinctBy(c => c.Id).ToArray()
            : [_dragNode.Connection];
        // The drag state is cleared before the await, so move events arriving during the drag
        // can't start a second one.
        var start = _dragStart;
        _dragNode = null;
        _dragStart = null;
        _pendingCollapse = null;
        if (dragged.Length == 0) return;

        var data = DataTransferItem.Create(ConnectionsFormat, dragged);
        data.SetText(string.Join(", ", dragged.Select(connection => connection.Name)));
        var transfer = new DataTransfer();
        transfer.Add(data);
        await DragDrop.DoDragDropAsync(start, transfer, DragDropEffects.Move);
        // The library ends the gesture without a PointerReleased on the tree, so the
        // folder we were hovering would keep its drop highlight otherwise.
        ClearDropHighlight();
    }

    /// A folder is always a drop target. The section of connections without a folder,
    /// and the empty area below the tree, mean "to the root". Anywhere else forbids.
    private static bool IsDropTarget(SidebarNode? node, out ConnectionGroup? group)
    {
        group = null;
        if (node is null) return true; // empty area below the tree - to the root
        if (node.Group is { } folder)
        {
            group = folder;
            return true;
        }
        // The "loose" section returns true with a null group, which means the same as the root.
        return node.SectionKey == "loose";
    }

    private SidebarNode? DropNode(DragEventArgs e)
    {
        var node = NodeUnder(e.Source);
        // A drop on a connection row targets that row's parent folder or section, so a connection
        // can be dropped beside its siblings.
        return node is { IsConnection: true } ? ParentOf(node) : node;
    }

    private void Tree_DragOver(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // Data without the connections format gets no drop effect and no highlight.
        if (!e.DataTransfer.Contains(ConnectionsFormat))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        var node = DropNode(e);
        var valid = IsDropTarget(node, out _);
        e.DragEffects = valid ? DragDropEffects.Move : DragDropEffects.None;
        // Passing null clears any previous highlight.
        SetDropHighlight(valid ? node : null);
    }

    private void Tree_Drop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        ClearDropHighlight();
        // Missing or empty data ends the drop. An invalid target also changes nothing.
        if (e.DataTransfer.TryGetValue(ConnectionsFormat) is not { Length: > 0 } dragged) return;
        if (!IsDropTarget(DropNode(e), out var group)) return;
        // Only the ones that actually move.
        var moving = dragged.Where(c => c.GroupId != group?.Id).ToList();
        // Dropping connections into the folder they already occupy saves nothing.
        if (moving.Count == 0) return;
        foreach (var connection in moving) connection.GroupId = group?.Id;
        // Keep the destination folder expanded - a drop into a collapsed folder
        // would otherwise make the connection look like it vanished.
        if (group is not null) _expandedGroups.Add(group.Id);
        _session.Save();
        // The refresh is posted, so the tree is rebuilt after the drop event has finished.
        Dispatcher.UIThread.Post(RefreshTree);
    }

    private void SetDropHighlight(SidebarNode? node)
    {
        // Looks up the realised row whose DataContext is the node, and a node with no visible row
        // gets no highlight.
        var container = node is null
            ? null
            : Tree.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(i => i.DataContext == node);
        // Repeated DragOver events over the same row return here instead of removing and re-adding
        // the class.
        if (ReferenceEquals(_dropHighlight, container)) return;
        ClearDropHighlight();
        if (container is null) return;
        _dropHighlight = container;
        _dropHighlight.Classes.Add("drop");
    }

    private void ClearDropHighlight()
    {
        _dropHighlight?.Classes.Remove("drop");
        _dropHighlight = null;
    }

    private static IConnectionTab? SessionOf(TabStripItem tab) => SessionPanes.ContentOf(tab) as IConnectionTab;

    private void OpenConnection(Connection connection)
    {
        if (!_session.IsUnlocked) return;
        // The connect time is stamped and saved before the tab opens.
        connection.LastConnectedUtc = DateTimeOffset.UtcNow;
        _session.Save();
        RefreshTree();

        var view = ConnectionTabs.Create(connection, new TabServices { Owner = this, Session = _session, KnownHosts = _knownHosts });
        var tab = AddSession(view, connection.Name);
        // Remembering each tab's connection lets CloseTab drop the entry and refresh the live
        // markers.
        _tabConnections[tab] = connection;
        UpdateLiveDots();
    }

    public TabStripItem AddSession(Control content, string title)
    {
        var tab = new TabStripItem();
        tab.Content = BuildTabHeader(title, content, tab);
        tab.ContextMenu = BuildTabMenu(tab);

        // Every session event is posted to the UI dispatcher before it touches the tab, so the
        // handlers run on the UI thread whatever thread raises them.
        if (content is IConnectionTab session)
        {
            session.Ended += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnSessionEnded(tab));
            session.CloseRequested += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => CloseTab(tab));
            session.StatusChanged += status => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnStatusChanged(tab, status));
        }

        _panes.Add(tab, content);
        UpdateEmptyState();
        UpdateSessionLabel();
        // SessionAdded fires only after the tab is registered in _panes and the labels are
        // updated.
        SessionAdded?.Invoke(tab, content);
        return tab;
    }

    public event Action<TabStripItem, Control>? SessionAdded;

    private void OnSessionEnded(TabStripItem tab)
    {
        // An ended session only dims its label, and the tab stays until it is closed.
        if (_tabParts.TryGetValue(tab, out var parts))
            parts.Label.Opacity = 0.6;
        UpdateLiveDots();
    }

    private void OnStatusChanged(TabStripItem tab, TabStatus status)
    {
        // Tabs with a shell-provided icon have no dot, so only the tooltip-free path runs for
        // them.
        if (_tabParts.TryGetValue(tab, out var parts) && parts.Dot is { } dot)
        {
            SetBrush(dot, StatusBrush(status.State));
            ToolTip.SetTip(dot, status.Message);
        }
        if (ReferenceEquals(_panes.Active, tab)) UpdateSessionLabel();
        Snippets.UpdateTarget();
        UpdateLiveDots();

        // One attempt ended. A failed or stopped session closes its tab after a short
        // countdown; sessions that ask to stay keep the tab until it is closed.
        var failed = status.State is TabState.Failed or TabState.Closed;
        // Failed or Closed starts the countdown unless the shell says to keep the tab. Any other
        // state, or a kept tab, cancels a countdown that is running.
        if (failed && !KeepsFailedTab(tab)) ScheduleAutoClose(tab);
        else CancelAutoClose(tab);
    }

    /// Set by the shell: whether a session's tab stays open when an attempt ends.
    public Func<Control, bool>? KeepsFailedTabs { get; set; }

    /// <summary>
    /// With no KeepsFailedTabs set, every failed or closed session has its tab scheduled to close.
    /// </summary>
    private bool KeepsFailedTab(TabStripItem tab) =>
        SessionPanes.ContentOf(tab) is { } content && (KeepsFailedTabs?.Invoke(content) ?? false);

    private Control BuildTabHeader(string title, Control content, TabStripItem tab)
    {
        var header = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        Avalonia.Controls.Shapes.Ellipse? dot = null;
        // A shell-provided icon replaces the status dot, so dot stays null and TabParts records no
        // dot.
        if (TabIcon?.Invoke(content) is { } icon)
        {
            icon.Margin = new Thickness(0, 0, 7, 0);
            header.Children.Add(icon);
        }
        else
        {
            dot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            // Content that isn't an IConnectionTab starts with the Connecting colour.
            SetBrush(dot, StatusBrush(content is IConnectionTab ct ? ct.Status.State : TabState.Connecting));
            header.Children.Add(dot);
        }

        var label = new TextBlock
        {
            Text = title,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            MaxWidth = 200,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        header.Children.Add(label);
        ToolTip.SetTip(tab, title); // the label may be trimmed; the tooltip shows the whole title

        // Close button: outline X from the theme's icon resources.
        var closeIcon = new Avalonia.Controls.Shapes.Path { Width = 10, Height = 10 };
        closeIcon.Classes.Add("icon");
        if (this.TryFindResource("IconClose", ActualThemeVariant, out var resource) &&
            resource is Avalonia.Media.Geometry geometry)
            closeIcon.Data = geometry;
        var close = new Button
        {
            Content = closeIcon,
            Padding = new Thickness(5, 3),
            Margin = new Thickness(8, 0, -4, 0),
        };
        close.Classes.Add("ghost");
        ToolTip.SetTip(close, "Fechar sessão");
        close.Click += (_, e) =>
        {
            e.Handled = true; // don't select the tab as a side effect of closing it
            CloseTab(tab);
        };
        header.Children.Add(close);

        // TabParts keeps the untrimmed title so that the countdown text can later be replaced by
        // it.
        _tabParts[tab] = new TabParts(label, dot, title);
        return header;
    }

    /// Set by the shell: the tab's coloured badge, for the connections that have one;
    /// null keeps the status dot.
    public Func<Control, Control?>? TabIcon { get; set; }

    public void SetTabTitle(Control content, string title)
    {
        var tab = _panes.All.FirstOrDefault(item => SessionPanes.ContentOf(item) == content);
        if (tab is null || !_tabParts.TryGetValue(tab, out var parts)) return;
        parts.Label.Text = title;
        // The stored title is updated too; otherwise ending a countdown would restore the old
        // title.
        _tabParts[tab] = parts with { Title = title };
        ToolTip.SetTip(tab, title);
        if (ReferenceEquals(_panes.Active, tab)) UpdateSessionLabel();
    }

    private void ScheduleAutoClose(TabStripItem tab)
    {
        // A tab that is already counting down isn't restarted. A tab with no header parts has
        // nowhere to show the count, so it isn't scheduled.
        if (_autoClose.ContainsKey(tab) || !_tabParts.TryGetValue(tab, out var parts)) return;

        // If AutoCloseSeconds were 5, the label would show (5) at once and then (4) to (1) on the
        // next ticks. The fifth tick restores the title and closes the tab.
        var remaining = AutoCloseSeconds;
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            remaining--;
            if (remaining > 0)
            {
                parts.Label.Text = $"{parts.Title}  ({remaining})";
                return;
            }
            timer.Stop();
            _autoClose.Remove(tab);
            parts.Label.Text = parts.Title;
            CloseTab(tab);
        };
        _autoClose[tab] = timer;
        parts.Label.Text = $"{parts.Title}  ({remaining})";
        timer.Start();
    }

    private void CancelAutoClose(TabStripItem tab)
    {
        // With no countdown running, Remove returns false and nothing else happens.
        if (!_autoClose.Remove(tab, out var timer)) return;
        timer.Stop();
        if (_tabParts.TryGetValue(tab, out var parts)) parts.Label.Text = parts.Title;
    }

    public void CloseTab(TabStripItem tab)
    {
        // Cancelling first stops a countdown timer that would otherwise keep ticking on the
        // removed tab.
        CancelAutoClose(tab);
        if (!_panes.Contains(tab)) return;
        _panes.Remove(tab);
        _tabParts.Remove(tab);
        if (_tabConnections.Remove(tab)) UpdateLiveDots();

        UpdateEmptyState();
        UpdateSessionLabel();
        // The session is closed only after the tab and its bookkeeping are gone. Exceptions from
        // Close are discarded, so the tab removal still completes.
        try { SessionOf(tab)?.Close(); }
        catch (Exception) { }
    }

    public void CloseSession(Control content)
    {
        var tab = _panes.All.FirstOrDefault(item => SessionPanes.ContentOf(item) == content);
        if (tab is not null) CloseTab(tab);
    }

    private void CloseActiveTab()
    {
        if (_panes.Active is { } tab) CloseTab(tab);
    }

    private void CloseAllTabs()
    {
        // The timers are stopped first, so no countdown calls CloseTab during the bulk removal.
        foreach (var timer in _autoClose.Values) timer.Stop();
        _autoClose.Clear();
        // All bookkeeping is cleared before the sessions are closed. Status events posted by Close
        // then find no header parts and schedule no countdown.
        var tabs = _panes.RemoveAll();
        _tabConnections.Clear();
        _tabParts.Clear();
        UpdateLiveDots();
        UpdateSessionLabel();
        foreach (var tab in tabs)
        {
            try { SessionOf(tab)?.Close(); }
            catch (Exception) { }
        }
        UpdateEmptyState();
    }

    private void UpdateEmptyState() => EmptyState.IsVisible = _panes.Count == 0;

    private void Tabs_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only a change that adds an item switches panes. The strip that raised the event becomes
        // active and its selected pane is shown.
        if (sender is TabStrip strip && e.AddedItems.Count > 0)
        {
            _panes.Activate(strip);
            _panes.ShowSelected();
            UpdateSessionLabel();
        }
    }
}
