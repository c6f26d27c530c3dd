/*
 * Runs the main window's sidebar: showing or hiding its column, the status line for the active
 * pane, a connection tree built from the vault document, search, selection, context menus, and
 * creating or editing connections and folders. RefreshTree rebuilds every node from the document
 * on each change and records each connection's rows in _connectionRows and each node's parent in
 * _parents, which the live dots and folder highlighting then read. Expansion choices are kept in
 * _collapsedSections and _expandedGroups so they survive rebuilds. Actions change
 * _session.Document, call _session.Save and then RefreshTree, and most of them return early while
 * the session is locked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------- chrome

    private void ToggleSidebar()
    {
        // Hiding saves the current column width before zeroing it, so a width the user dragged
        // comes back when the sidebar is shown again; zeroing the column as well as hiding the
        // panel leaves no empty gap.
        if (Sidebar.IsVisible)
        {
            _sidebarWidth = SidebarColumn.Width;
            SidebarColumn.Width = new GridLength(0);
            Sidebar.IsVisible = false;
        }
        else
        {
            SidebarColumn.Width = _sidebarWidth;
            Sidebar.IsVisible = true;
        }
    }

    private void FocusSearch()
    {
        // A search box inside a hidden sidebar cannot take focus, so the sidebar is shown first;
        // SelectAll lets new typing replace the previous query.
        if (!Sidebar.IsVisible) ToggleSidebar();
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void UpdateSessionLabel()
    {
        // Snippets are updated before the early return, so they refresh even when no session is
        // active.
        UpdateSnippets();
        var current = _panes.Active;
        // A missing pane and a pane without a session both lead to the "no sessions" label and the
        // muted dot.
        var active = current is null ? null : SessionOf(current);
        if (active is null)
        {
            SessionText.Text = "Sem sessões abertas";
            SessionText.Classes.Set("muted", true);
            SetBrush(SessionDot, "Muted");
            return;
        }

        // The protocol segment appears only for tabs recorded in _tabConnections, giving "Title ·
        // Protocol · Status" for those and "Title · Status" otherwise.
        var protocol = _tabConnections.TryGetValue(current!, out var connection)
            ? SidebarNode.ProtocolLabel(connection.Protocol) : null;
        SessionText.Text = protocol is null
            ? $"{active.Title} · {active.Status.Message}"
            : $"{active.Title} · {protocol} · {active.Status.Message}";
        // Tooltip reveals the full "Nome · PROTOCOLO · estado" when truncated.
        ToolTip.SetTip(SessionText, SessionText.Text);
        SessionText.Classes.Set("muted", false);
        SetBrush(SessionDot, StatusBrush(active.Status.State));
    }

    /// <summary>
    /// Every state other than Connected, Failed and Closed maps to the warning colour.
    /// </summary>
    private static string StatusBrush(TabState state) => state switch
    {
        TabState.Connected => "Success",
        TabState.Failed => "Danger",
        TabState.Closed => "Muted",
        _ => "Warning",
    };

    /// <summary>Pinta a forma com o recurso do tema atual.</summary>
    private void SetBrush(Shape shape, string key)
    {
        // If the key is missing or is not a brush, the fill is left as it was; the lookup uses the
        // theme variant active at the time of the call.
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush)
            shape.Fill = brush;
    }

    // --------------------------------------------------------------- tree

    private IEnumerable<SidebarNode> Roots => Tree.ItemsSource?.OfType<SidebarNode>() ?? [];

    private void RefreshTree()
    {
        // The rows are rebuilt from scratch, so the row and parent registries are emptied first;
        // stale entries would otherwise point at nodes that are no longer in the tree.
        RefreshNewTab?.Invoke();
        _connectionRows.Clear();
        _parents.Clear();
        _pendingCollapse = null;
        // A locked session renders as an empty document, so no sections are built and the empty
        // placeholder shows.
        VaultDocument document = _session.IsUnlocked ? _session.Document : new VaultDocument();
        var sections = new List<SidebarNode>();
        string filter = SearchBox.Text;
        // While filtering, the tree is a flat list of matching rows with their folder path and no
        // sections or parents, so folder highlighting has nothing to light.
        if (!string.IsNullOrWhiteSpace(filter))
        {
            var matches = ConnectionTree.Search(document, filter);
            sections.AddRange(matches.Select(connection => Row(connection, GroupPath(connection.GroupId))));
            Tree.ItemsSource = sections;
            // The placeholder depends on the total number of connections, not on the matches, so a
            // search with no hits shows a blank tree rather than the empty-vault message.
            TreeEmpty.IsVisible = document.Connections.Count == 0;
            UpdateLiveDots();
            return;
        }

        // Sections are added in a fixed order: Recent (at most five), Favourites, Folders, then
        // connections without a folder. One connection can appear in several of them.
        var recent = ConnectionTree.Recent(document, 5);
        if (recent.Count > 0)
        {
            // Sections start expanded unless their key is in _collapsedSections. Only the recent
            // section carries an action, which clears the list.
            var section = SidebarNode.Section("Recentes", "recent", !_collapsedSections.Contains("recent"),
                "Limpar", "Limpar a lista de recentes", ClearRecent);
            // Recent rows pass true so they show when they were last opened.
            foreach (var connection in recent) Add(section, Row(connection, GroupPath(connection.GroupId), true));
            sections.Add(Track(section));
        }
        var favourites = ConnectionTree.Favourites(document);
        if (favourites.Count > 0)
        {
            var section = SidebarNode.Section("Favoritos", "favourites", !_collapsedSections.Contains("favourites"));
            foreach (var connection in favourites) Add(section, Row(connection, GroupPath(connection.GroupId)));
            sections.Add(Track(section));
        }

        var tree = ConnectionTree.Build(document);
        if (tree.Count > 0)
        {
            var folders = SidebarNode.Section("Pastas", "folders", !_collapsedSections.Contains("folders"));
            foreach (var branch in tree) Add(folders, Folder(branch));
            sections.Add(Track(folders));
        }

        // Connections without a group are sorted by name, ignoring case.
        var loose = document.Connections.Where(c => c.GroupId is null)
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (loose.Count > 0)
        {
            var section = SidebarNode.Section("Sem pasta", "loose", !_collapsedSections.Contains("loose"));
            foreach (var connection in loose) Add(section, Row(connection));
            sections.Add(Track(section));
        }

        Tree.ItemsSource = sections;
        TreeEmpty.IsVisible = document.Connections.Count == 0;
        UpdateLiveDots();
    }

    /// <summary>
    /// Called on every tree rebuild, so the new-tab menu follows the user's list.
    /// </summary>
    public Action? RefreshNewTab { get; set; }

    /// <summary>Remember each section's expansion as the user sets it.</summary>
    private SidebarNode Track(SidebarNode section)
    {
        // The handler keeps _collapsedSections in step with the user's toggling, keyed by the
        // section key, so the next rebuild restores the same state.
        section.Expanded += (node, open) =>
        {
            if (open) _collapsedSections.Remove(node.SectionKey);
            else _collapsedSections.Add(node.SectionKey);
        };
        return section;
    }

    /// <summary>Attach the child and remember its parent.</summary>
    private void Add(SidebarNode parent, SidebarNode child)
    {
        parent.Children.Add(child);
        // _parents maps each node to its container; ParentOf walks it upward to light the folder
        // chain.
        _parents[child] = parent;
    }

    private SidebarNode Folder(TreeNode branch)
    {
        var group = branch.Group;
        // Unlike sections, folders start collapsed unless their id is in _expandedGroups.
        var node = SidebarNode.Folder(group, CountConnections(branch), _expandedGroups.Contains(group.Id));
        // Carry the user's choice over the rebuild.
        node.Expanded += (_, open) =>
        {
            if (open) _expandedGroups.Add(group.Id);
            else _expandedGroups.Remove(group.Id);
        };
        // Subfolders are added recursively before the folder's own connections, so subfolders are
        // listed first.
        foreach (var child in branch.Children) Add(node, Folder(child));
        foreach (var connection in branch.Connections) Add(node, Row(connection));
        return node;
    }

    /// <summary>
    /// Counts every connection below the folder: two direct connections plus a subfolder holding
    /// three gives 5.
    /// </summary>
    private static int CountConnections(TreeNode node) =>
        node.Connections.Count + node.Children.Sum(CountConnections);

    /// <summary>Registered so a save can refresh one row instead of the tree.</summary>
    private SidebarNode Row(Connection connection, string folderPath = "", bool showLastOpened = false)
    {
        // A connection shown in Recent, Favourites and its folder gets three rows, so rows are
        // collected in a list per connection Id. UpdateLiveDots then marks every copy.
        var row = SidebarNode.For(connection, folderPath, showLastOpened);
        if (!_connectionRows.TryGetValue(connection.Id, out var rows))
            _connectionRows[connection.Id] = rows = [];
        rows.Add(row);
        return row;
    }

    private string GroupPath(Guid? groupId)
    {
        // Group names come from the unlocked document; a locked session gives an empty path.
        if (!_session.IsUnlocked) return "";
        var names = new List<string>();
        var seen = new HashSet<Guid>();
        // The walk climbs from the group through ParentId, inserting each name at the front so the
        // root comes first: a connection in B, inside A, gives "A › B". The seen set stops a
        // ParentId cycle, and a missing group ends the walk with the names found so far.
        for (var current = groupId; current is Guid id && seen.Add(id);)
        {
            if (_session.Document.Groups.FirstOrDefault(g => g.Id == id) is not { } group)
                break;
            names.Insert(0, group.Name);
            current = group.ParentId;
        }
        return string.Join(" › ", names);
    }

    private void ClearRecent()
    {
        // When there was nothing to clear, both the save and the rebuild are skipped.
        if (!ConnectionTree.ClearRecent(_session.Document)) return;
        _session.Save();
        RefreshTree();
    }

    /// <summary>
    /// The section header's own button runs the section's action; the tap
    /// stops there instead of reaching the TreeView.
    /// </summary>
    private void SectionAction_Click(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled first keeps the tap from also toggling or selecting the
        // header; a section without an action does nothing.
        e.Handled = true;
        (((sender as Control)?.DataContext as SidebarNode))?.Action?.Invoke();
    }

    /// <summary>
    /// Which rows have a live tab, so a rebuild keeps the connected dots.
    /// </summary>
    private void UpdateLiveDots()
    {
        // A connection counts as live when any of its tabs has a Connected session; every row is
        // then set, so rows of disconnected connections go back to false.
        var live = _tabConnections
            .Where(pair => SessionOf(pair.Key)?.Status?.State == TabState.Connected)
            .Select(pair => pair.Value.Id)
            .ToHashSet();
        foreach (var (id, rows) in _connectionRows)
            foreach (var row in rows) row.IsLive = live.Contains(id);
    }

    // --------------------------------------------------------------- search

    private void Search_Changed(object? sender, TextChangedEventArgs e)
    {
        // The shortcut hint and the clear button swap places depending on whether there is a
        // query. The tree is rebuilt only while the vault is unlocked.
        bool empty = string.IsNullOrEmpty(SearchBox.Text);
        SearchShortcut.IsVisible = empty;
        ClearSearchButton.IsVisible = !empty;
        if (_session.IsUnlocked) RefreshTree();
    }

    private void ClearSearch_Click(object? sender, RoutedEventArgs e)
    {
        // Emptying the text raises Search_Changed, which rebuilds the unfiltered tree.
        SearchBox.Text = "";
        SearchBox.Focus();
    }

    private IEnumerable<SidebarNode> SelectedNodes =>
        Tree.SelectedItems?.OfType<SidebarNode>() ?? [];

    /// <summary>
    /// Only a single selected node yields a connection; multiple nodes or a folder give null.
    /// </summary>
    private Connection? SelectedConnection => SelectedNodes.Count() == 1 ? SelectedNodes.First().Connection : null;

    /// <summary>
    /// New items go into the group of the last selected node; when that node has no group, callers
    /// create at the top level.
    /// </summary>
    private ConnectionGroup? SelectedGroup() => SelectedNodes.LastOrDefault()?.Group;

    private void Tree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Removing sections from SelectedItems raises this event again; the flag keeps that nested
        // call from running the body a second time.
        if (_fixingSelection) return;
        // Section headers never stay selected; only their rows do.
        var sections = e.AddedItems.OfType<SidebarNode>().Where(node => node.IsSection).ToList();
        if (sections.Count > 0 && Tree.SelectedItems is { } sectionSelected)
        {
            _fixingSelection = true;
            foreach (var section in sections) sectionSelected.Remove(section);
            _fixingSelection = false;
        }

        // Every node that is some child's parent is unlit first (Distinct, since siblings share a
        // parent). When exactly one connection is selected, each folder above it is lit, stopping
        // at the first ancestor that is not a folder, which is the section.
        foreach (var folder in _parents.Values.Distinct()) folder.IsLit = false;
        if (SelectedNodes.ToList() is [var selected] && selected.IsConnection)
            for (var parent = ParentOf(selected); parent is { IsFolder: true }; parent = ParentOf(parent))
                parent.IsLit = true;
    }

    private SidebarNode? ParentOf(SidebarNode node) => _parents.TryGetValue(node, out var parent) ? parent : null;

    private void Tree_Tapped(object? sender, TappedEventArgs e)
    {
        // A tap on a section header toggles it, except on its expander toggle or its action
        // button, which handle their own taps; without that check, a single tap would toggle twice
        // or toggle and run the action.
        var node = NodeUnder(e.Source);
        if (node is { IsSection: true } && e.Source is Visual s
            && s.FindAncestorOfType<ToggleButton>(true) is null
            && s.FindAncestorOfType<Button>(true) is null)
            node.IsExpanded = !node.IsExpanded;
    }

    private void Tree_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only connection rows open on a double tap; folders and sections are ignored.
        if (NodeUnder(e.Source)?.Connection is { } connection) OpenConnection(connection);
    }

    /// <summary>
    /// Walks up from the tapped visual, including the visual itself, to its TreeViewItem and takes
    /// that item's bound node.
    /// </summary>
    private static SidebarNode? NodeUnder(object? source) =>
        (source as Visual)?.FindAncestorOfType<TreeViewItem>(true)?.DataContext as SidebarNode;

    private void Tree_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // A menu is built only for tree items while unlocked. A section header matches neither
        // branch, so no menu opens, though the event is still marked handled.
        if ((e.Source as Visual)?.FindAncestorOfType<TreeViewItem>(true) is not { } item) return;
        if (item.DataContext is not SidebarNode node || !_session.IsUnlocked) return;
        e.Handled = true;
        ContextMenu? menu = null;
        if (node.Connection is { } connection)
        {
            menu = new ContextMenu();
            FillConnectionMenu(menu, ConnectionMenuTargets(node, connection));
        }
        else if (node.Group is { } folder)
        {
            menu = BuildFolderMenu(folder);
        }

        menu?.Open(item);
    }

    /// <summary>
    /// Ligações a aplicar os gestos à direita. Um botão direito dentro da
    /// seleção preserva-a inteira; fora dela usa-se aquela linha e a
    /// seleção passa a ser só ela, como na pasta - senão a linha marcada
    /// teria favorito ou eliminação diferentes do que a janela diz.
    /// </summary>
    private IReadOnlyList<Connection> ConnectionMenuTargets(SidebarNode row, Connection connection)
    {
        var selection = SelectedNodes.ToList();
        // The selection is reduced to the single row only when there is one target and the current
        // selection is not already exactly that row.
        var targets = SidebarSelection.Targets(connection, selection.Contains(row),
            selection.Select(node => node.Connection).OfType<Connection>());
        if (targets.Count == 1 && (selection.Count != 1 || selection[0] != row))
        {
            Tree.SelectedItems?.Clear();
            Tree.SelectedItem = row;
        }

        return targets;
    }

    private void FillConnectionMenu(ContextMenu menu, IReadOnlyList<Connection>? targets)
    {
        menu.Items.Clear();
        // One target gets the full menu; several targets get only the actions that make sense
        // applied to each in turn.
        if (targets is [var connection])
        {
            menu.Items.Add(MenuItem("Ligar", "IconPlay", () => OpenConnection(connection)));
            menu.Items.Add(MenuItem("Editar…", "IconPencil", () => EditConnection(connection)));
            menu.Items.Add(MenuItem("Duplicar", "IconCopy", () => DuplicateConnection(connection)));
            menu.Items.Add(new Separator());
            menu.Items.Add(FavouriteMenuItem(targets));
            var copyPassword = MenuItem("Copiar palavra-passe", "IconCopy",
                () => CopyPassword(connection));
            // Copying is disabled when the connection stores no password.
            copyPassword.IsEnabled = connection.Password is not null;
            menu.Items.Add(copyPassword);
        }
        else
        {
            // Várias ligações: só as ações que fazem sentido em série.
            menu.Items.Add(MenuItem("Ligar a todas", "IconPlay",
                () => { foreach (var connection in targets!) OpenConnection(connection); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(FavouriteMenuItem(targets!));
        }

        menu.Items.Add(new Separator());
        // The label carries the count, so three targets read "Eliminar 3 ligações".
        var delete = targets!.Count == 1 ? "Eliminar" : $"Eliminar {targets.Count} ligações";
        menu.Items.Add(MenuItem(delete, "IconTrash", () => DeleteConnections(targets), danger: true));
    }

    private async void CopyPassword(Connection connection)
    {
        string? plain = null;
        // The password's characters are reachable only inside the callback, so they are copied
        // into a string there. A separate copy goes to the clipboard helper, which clears the
        // clipboard after the configured number of seconds, and the local string is wiped after
        // the await.
        connection.Password?.UseChars(chars => plain = new string(chars));
        if (plain is null)
            return;
        await ClipboardHelper.CopyTransientAsync(this, new string(plain.AsSpan()), _session.Settings.ClipboardClearSeconds);
        TransientString.Wipe(plain);
    }

    /// <summary>
    /// Todas as ligações já favoritas viram "Remover"; em qualquer outro
    /// caso passam todas a favorito - um único gesto para a seleção.
    /// </summary>
    private MenuItem FavouriteMenuItem(IReadOnlyList<Connection> targets)
    {
        // With two of three targets already favourites, remove is false, so the item reads
        // "Adicionar" and marks all three.
        bool remove = targets.All(connection => connection.Favourite);
        return MenuItem(remove ? "Remover dos favoritos" : "Adicionar aos favoritos", "IconStar", () =>
        {
            // remove is captured when the menu is built, so the click applies the choice shown on
            // the label.
            foreach (var connection in targets) connection.Favourite = !remove;
            _session.Save();
            RefreshTree();
        });
    }

    private ContextMenu BuildFolderMenu(ConnectionGroup group)
    {
        var menu = new ContextMenu();
        // Every action is bound to this folder: creating inside it, adding a subfolder, renaming
        // or deleting it.
        menu.Items.Add(MenuItem("Nova ligação aqui", "IconPlus", () => CreateConnection(group)));
        menu.Items.Add(MenuItem("Nova subpasta", "IconFolderPlus", () => CreateFolder(group)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Mudar o nome…", "IconPencil", () => RenameFolder(group)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Eliminar pasta", "IconTrash", () => DeleteFolder(group), danger: true));
        return menu;
    }

    private MenuItem MenuItem(string header, string iconKey, Action action, string? gesture = null,
        bool danger = false)
    {
        // The icon geometry is a theme resource; a missing key leaves an empty icon.
        var icon = new Avalonia.Controls.Shapes.Path { Width = 15, Height = 15, Classes = { "icon" } };
        if (this.TryFindResource(iconKey, ActualThemeVariant, out var geometry) && geometry is Geometry g)
            icon.Data = g;
        var item = new MenuItem { Header = header, Icon = icon };
        // With a gesture, the built-in gesture and tooltip are cleared and the header becomes a
        // DockPanel with the gesture text docked to the right.
        if (gesture != null)
        {
            // O atalho vai numa coluna à direita do título, e não na coluna de
            // gestos do menu.
            item.InputGesture = null;
            item.SetValue(Avalonia.Controls.MenuItem.InputGestureProperty, null);
            ToolTip.SetTip(item, null);
            item.Header = new DockPanel
            {
                LastChildFill = false,
                Children = { new TextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center }, GestureText(gesture) },
            };
        }
        // Destructive items take the theme's Danger brush on both their text and the icon stroke.
        if (danger && this.TryFindResource("Danger", ActualThemeVariant, out var brush) && brush is IBrush b)
        {
            item.Foreground = b;
            icon.Stroke = b;
        }

        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// O gesto de teclado num item de menu, apagado e na borda do item.
    /// </summary>
    private static TextBlock GestureText(string gesture) => new()
    {
        Text = gesture,
        Margin = new Thickness(24, 0, 0, 0),
        FontSize = 11,
        VerticalAlignment = VerticalAlignment.Center,
        Classes = { "muted" },
        [DockPanel.DockProperty] = Dock.Right,
    };

    /// <summary>
    /// Callers treat a false result as a cancel and skip saving.
    /// </summary>
    private Task<bool> EditAsync(Connection connection) =>
        ConnectionEditor.EditAsync(this, connection, _session.Document, PasswordSource,
            _session.Settings.ClipboardClearSeconds);

    /// <summary>
    /// The new connection goes into the group of the last selected node, if it has one.
    /// </summary>
    private void NewConnection_Click(object? sender, RoutedEventArgs e) => CreateConnection(SelectedGroup());

    private void NewFolder_Click(object? sender, RoutedEventArgs e) => CreateFolder(SelectedGroup());

    // -------------------------------------------------------------- actions
    private async void CreateConnection(ConnectionGroup? group)
    {
        // The connection is added to the document only after the editor returns true, so a cancel
        // leaves the document unchanged.
        if (!_session.IsUnlocked) return;
        var connection = new Connection { Name = "Nova ligação", GroupId = group?.Id };
        if (!await EditAsync(connection)) return;
        _session.Document.Connections.Add(connection);
        _session.Save();
        RefreshTree();
    }

    private async void CreateFolder(ConnectionGroup? parent)
    {
        if (!_session.IsUnlocked) return;
        // A cancelled or blank name aborts; the parent is marked expanded so the new subfolder is
        // visible after the rebuild.
        var name = await PromptWindow.AskAsync(this, "Nova pasta", "Nome da pasta");
        if (string.IsNullOrWhiteSpace(name)) return;
        _session.Document.Groups.Add(new ConnectionGroup { Name = name.Trim(), ParentId = parent?.Id });
        if (parent is not null) _expandedGroups.Add(parent.Id);
        _session.Save();
        RefreshTree();
    }

    private async void EditConnection(Connection connection)
    {
        // Only a confirmed edit is saved and followed by a tree rebuild.
        if (!await EditAsync(connection)) return;
        _session.Save();
        RefreshTree();
    }
}
