using System.Text;
using RenveNex.Core.Model;
using RenveNex.Core.Snippets;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenveNex.Desktop.Views;

/// <summary>
/// The snippets tab of the side panel: saved commands, grouped, one click away.
///
/// It writes through <see cref="VaultSession"/>, so every change lands in the same
/// single save.
///
/// A card's command goes to <see cref="ITerminalSession.Type"/>. The cards do not know
/// what is on the other end — they ask <see cref="Target"/>, and the panel says out
/// loud where the text will land.
/// </summary>
public partial class SnippetsPanel : UserControl
{
    private VaultSession? _session;
    /// <summary>
    /// Returns null until Attach is called, so Target and UpdateTarget work before a session
    /// exists.
    /// </summary>
    private Func<ITerminalSession?> _target = static () => null;

    /// <summary>
    /// Group names the user shut. Case is ignored, and the set outlives every Refresh because the
    /// rows are rebuilt from it.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Position for position with Bare: both hold 55 characters, so 'Ã' at index 3 becomes 'A' at
    /// index 3. Any letter added here needs its bare form at the same index there.
    /// </summary>
    private const string Accented = "ÀÁÂÃÄÅàáâãäåÇçÈÉÊËèéêëÌÍÎÏìíîïÑñÒÓÔÕÖØòóôõöøÙÚÛÜùúûüÝýÿ";

    private const string Bare = "AAAAAAaaaaaaCcEEEEeeeeIIIIiiiiNnOOOOOOooooooUUUUuuuuYyy";

    private readonly List<Button> _sendButtons = [];

    public SnippetsPanel()
    {
        InitializeComponent();
        ToolTip.SetTip(CloseButton, "Fechar snippets (" + Shortcuts.Label("S") + ")");

        // Escape along the way back out: a search that was typed is cleared before
        // anything else gets to see the key.
        AddHandler(KeyDownEvent, ClearSearchOnEscape, RoutingStrategies.Tunnel);
    }

    public event Action? CloseRequested;

    public void Attach(VaultSession session, Func<ITerminalSession?> activeTerminal)
    {
        _session = session;
        _target = activeTerminal;
        Refresh();
    }

    public void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private string Query => SearchBox.Text ?? "";

    private ITerminalSession? Target
    {
        get
        {
            var target = _target();

            // A tab that is not connected has nowhere to type a command into.
            return target is IConnectionTab { Status.State: not TabState.Connected } ? null : target;
        }
    }
    public void Refresh()
    {
        List.Children.Clear();
        // The old buttons are cleared along with the old cards, or UpdateTarget would keep
        // toggling controls that are no longer shown.
        _sendButtons.Clear();

        if (_session is not { IsUnlocked: true })
        {
            CountText.Text = "";
            EmptyState.IsVisible = false;
            return;
        }

        var all = _session.Document.Snippets;
        var groups = Arrange(all, Query);

        CountText.Text = all.Count == 0 ? "" : all.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        foreach (var group in groups)
        {
            // While there is something typed the groups open on their own: a search has
            // nowhere to look if the groups it is looking in are shut.
            var open = !_collapsed.Contains(group.Name) || Query.Length > 0;

            List.Children.Add(BuildGroupHeader(group, open));
            if (!open)
                continue;

            foreach (var snippet in group.Snippets)
                List.Children.Add(BuildCard(snippet));
        }

        if (all.Count == 0)
            ShowEmpty("Ainda não há snippets", "Guarde os comandos que escreve muitas vezes e execute-os numa consola com um clique.");
        else if (groups.Count == 0)
            ShowEmpty("Nada encontrado", "Nenhum snippet tem «" + Query.Trim() + "» no nome, no grupo ou no comando.");
        else
            EmptyState.IsVisible = false;

        UpdateTarget();
    }

    /// <summary>
    /// Says which console the cards will write into, and greys them out while there is
    /// nowhere to write: a send with no target does nothing, and a button that does
    /// nothing must not look like one waiting to work.
    /// </summary>
    public void UpdateTarget()
    {
        var target = Target;
        foreach (var button in _sendButtons)
            button.IsEnabled = target != null;

        // Only a connection tab has a title to name. Any other target still enables the buttons.
        TargetText.Text = target is IConnectionTab tab
            ? "Vai para: " + tab.Title
            : "Abra uma consola, ou uma sessão SSH ou Telnet, para executar os snippets.";
    }

    /// <summary>
    /// The snippets to show, already grouped: <b>Query</b> empty is the ordinary listing;
    /// otherwise only the ones whose name, group or command holds it, in the same
    /// groups and the same order.
    ///
    /// The accents fold on both sides, so «nao» finds a «Não». The search runs over
    /// folded copies, and the originals of the copies it finds are the ones shown.
    /// </summary>
    internal static IReadOnlyList<SnippetGroup> Arrange(IReadOnlyList<Snippet> all, string query)
    {
        // A query of only spaces counts as no search and gives the ordinary listing.
        if (string.IsNullOrWhiteSpace(query))
            return SnippetCatalog.Arrange(all);

        // Each folded copy is a new object and maps back to the snippet it was made from.
        var originals = new Dictionary<Snippet, Snippet>();
        foreach (var snippet in all)
            originals[new Snippet
            {
                Id = snippet.Id,
                Name = Fold(snippet.Name),
                Group = Fold(snippet.Group),
                Command = Fold(snippet.Command),
            }] = snippet;

        // SnippetCatalog.Arrange must hand back the very copies it was given, or the dictionary
        // lookup on the next line throws.
        var folded = SnippetCatalog.Arrange(originals.Keys, Fold(query));
        var shown = folded.SelectMany(group => group.Snippets).Select(copy => originals[copy]).ToHashSet();
        // The originals are arranged a second time so that group names and order come from the
        // real text; the folded group names would show «Nao» where the vault says «Não».
        return SnippetCatalog.Arrange(all.Where(shown.Contains));
    }

    /// <summary>
    /// Accent-insensitive: accented letters become their bare form and combining marks
    /// are dropped; everything else stays as it is.
    /// </summary>
    internal static string Fold(string text)
    {
        var folded = new StringBuilder(text.Length);

        foreach (var ch in text)
        {
            var accent = Accented.IndexOf(ch);
            if (accent >= 0)
            {
                folded.Append(Bare[accent]);
                continue;
            }

            // A decomposed «a» plus combining tilde loses the mark and folds to «a», like the
            // precomposed 'ã' does through the table. The result is never longer than the input.
            if (char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                folded.Append(ch);
        }

        return folded.ToString();
    }

    private void ShowEmpty(string title, string text)
    {
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        EmptyState.IsVisible = true;
    }

    /// <summary>
    /// The group's name with its chevron: clicking the row opens or shuts the group.
    /// </summary>
    private Border BuildGroupHeader(SnippetGroup group, bool open)
    {
        var chevron = new Avalonia.Controls.Shapes.Path { Classes = { "icon", "chevron" } };
        chevron.Classes.Set("open", open);

        var name = new TextBlock
        {
            Text = group.Name.ToUpperInvariant(),
            Classes = { "group" },
        };

        var count = new TextBlock
        {
            Text = group.Snippets.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Classes = { "group", "count" },
        };

        var row = new Border
        {
            Classes = { "group" },
            Tag = group.Name,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    chevron,
                    name,
                    count,
                },
            },
        };
        ToolTip.SetTip(row, open ? "Recolher o grupo" : "Mostrar o grupo");

        // Only the group's own row is the trigger: the cards under it are clicks of their
        // own, and swallowing this here leaves the click where it started.
        row.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;

            e.Handled = true;
            // Remove returns false when the group was open, and then it is added, so each click
            // flips the state.
            if (!_collapsed.Remove(group.Name))
                _collapsed.Add(group.Name);
            // Rebuilds the whole list, this row included, so the chevron and tooltip pick up the
            // new state.
            Refresh();
        };

        return row;
    }

    private Border BuildCard(Snippet snippet)
    {
        var name = new TextBlock { Text = snippet.Name, Classes = { "name" } };
        var preview = new TextBlock
        {
            Text = SnippetCatalog.Preview(snippet.Command),
            Classes = { "preview" },
        };

        var text = new StackPanel
        {
            Children = { name, preview },
        };

        var run = SendButton("Executar", "Escreve o comando e carrega em Enter", snippet, run: true);
        var paste = SendButton("Colar", "Escreve o comando sem carregar em Enter", snippet, run: false);

        var actions = new Border
        {
            Classes = { "actions" },
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { run, paste } },
        };

        var card = new Border
        {
            Classes = { "snippet" },
            Tag = snippet,
            Child = new Grid { Children = { text, actions } },
        };
        card.ContextMenu = BuildMenu(snippet);
        ToolTip.SetTip(card, BuildTip(snippet));
        ToolTip.SetShowDelay(card, 700);
        ToolTip.SetPlacement(card, PlacementMode.Left);

        return card;
    }

    private Button SendButton(string label, string tip, Snippet snippet, bool run)
    {
        var button = new Button { Content = label, Classes = { "send", run ? "primary" : "paste" } };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => Send(snippet, run);
        _sendButtons.Add(button);
        return button;
    }

    /// <summary>
    /// The whole command, wrapped: the card's preview holds it to one line.
    /// </summary>
    private static StackPanel BuildTip(Snippet snippet) => new()
    {
        Children =
        {
            new TextBlock { Text = snippet.Name, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) },
            new TextBlock
            {
                Text = snippet.Command,
                FontFamily = new Avalonia.Media.FontFamily("Menlo, DejaVu Sans Mono, monospace"),
                FontSize = 11.5,
                MaxWidth = 520,
                TextWrapping = TextWrapping.Wrap,
            },
        },
    };

    private ContextMenu BuildMenu(Snippet snippet)
    {
        var menu = new ContextMenu();

        var run = Item("Executar", () => Send(snippet, true));
        var paste = Item("Colar", () => Send(snippet, false));
        // The menu is built once per card, but the target can change later, so the check is made
        // each time it opens.
        menu.Opened += (_, _) => run.IsEnabled = paste.IsEnabled = Target != null;

        menu.Items.Add(run);
        menu.Items.Add(paste);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Editar…", () => EditSnippet(snippet)));
        menu.Items.Add(Item("Duplicar", () => Duplicate(snippet)));
        menu.Items.Add(new Separator());

        var delete = Item("Eliminar…", () => Delete(snippet));
        delete.Classes.Add("danger");
        menu.Items.Add(delete);

        return menu;

        MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }
    }

    private void Send(Snippet snippet, bool run)
    {
        var target = Target;
        // The target can disconnect after the buttons were enabled. Greying them now shows that
        // the click had nowhere to go.
        if (target is null)
        {
            UpdateTarget();
            return;
        }

        target.Type(run ? SnippetInput.ForRun(snippet.Command) : SnippetInput.ForPaste(snippet.Command));
    }

    private Window? OwnerWindow => TopLevel.GetTopLevel(this) as Window;

    private void New_Click(object sender, RoutedEventArgs e) => NewSnippet();

    public async void NewSnippet()
    {
        if (_session is not { IsUnlocked: true } || OwnerWindow is not { } owner)
            return;

        // The search is what one was looking for when the idea came about: when it names
        // an existing group, the new snippet starts in that group rather than in a second
        // spelling of it.
        var snippets = _session.Document.Snippets;
        var existing = SnippetCatalog.GroupNames(snippets);
        var search = Query.Trim();
        // With no group matching the search, the snippet starts with an empty group.
        var group = existing.FirstOrDefault(name => string.Equals(name, search, StringComparison.CurrentCultureIgnoreCase)) ?? "";

        var created = await SnippetEditor.EditAsync(owner, new Snippet { Group = group }, snippets, creating: true);
        // The vault may have been locked while the editor was open, and then nothing is added or
        // saved.
        if (created is null || !_session.IsUnlocked)
            return;

        _session.Document.Snippets.Add(created);
        Save();
    }

    private async void EditSnippet(Snippet snippet)
    {
        if (_session is not { IsUnlocked: true } || OwnerWindow is not { } owner)
            return;

        var saved = await SnippetEditor.EditAsync(owner, snippet, _session.Document.Snippets);
        // The editor changes the snippet it was given, so only the save is left to do here.
        if (saved is not null && _session.IsUnlocked)
            Save();
    }

    private void ClearSearchOnEscape(object? sender, KeyEventArgs e)
    {
        // Escape goes on to other handlers when the box is not focused or is already empty.
        if (e.Key != Key.Escape || !SearchBox.IsKeyboardFocusWithin || Query.Length == 0)
            return;

        // Setting Text raises Search_Changed, which refreshes the list.
        SearchBox.Text = "";
        e.Handled = true;
    }

    private void Duplicate(Snippet snippet)
    {
        if (_session is not { IsUnlocked: true })
            return;

        var list = _session.Document.Snippets;
        // IndexOf gives -1 for a snippet not in the list, so the copy then goes to the front. Id
        // is not copied.
        list.Insert(list.IndexOf(snippet) + 1, new Snippet
        {
            Name = snippet.Name + " (cópia)",
            Group = snippet.Group,
            Command = snippet.Command,
        });
        Save();
    }

    private async void Delete(Snippet snippet)
    {
        if (_session is not { IsUnlocked: true } || OwnerWindow is not { } owner)
            return;

        if (!await ConfirmWindow.AskDeleteAsync(owner, "Eliminar snippet", "Eliminar «" + snippet.Name + "»? Não há forma de o recuperar.", "Eliminar")
            || !_session.IsUnlocked)
            return;

        _session.Document.Snippets.Remove(snippet);
        Save();
    }

    private void Save()
    {
        // Refresh runs even when there is no session, so the panel always reflects the list.
        _session?.Save();
        Refresh();
    }

    private void Search_Changed(object? sender, TextChangedEventArgs e) => Refresh();

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
}
