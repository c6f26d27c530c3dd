/*
 * Shows the unlocked vault's snippets as a sidebar list, grouped and filtered by the search text
 * through SnippetCatalog.Arrange, and rebuilds every header and card from scratch on each Refresh.
 * Attach has to come first; until a session is attached and unlocked, Refresh leaves the list
 * empty. The destination console is never stored: it is read again from the target delegate on
 * each hover, click, menu opening and UpdateTarget call. Creating, editing, duplicating and
 * deleting all change the vault document's snippet list and then go through Save, which persists
 * the vault and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RenveNex.App.Connections;
using RenveNex.Core.Model;
using RenveNex.Core.Snippets;
using RenveNex.App.Services;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using ToolTip = System.Windows.Controls.ToolTip;
using Binding = System.Windows.Data.Binding;
using Point = System.Windows.Point;

namespace RenveNex.App.Views;

/// <summary>
/// Painel de snippets, na barra lateral.
///
/// Trata de ter à mão os comandos que se escrevem numa consola: busca, agrupamento e,
/// quando a consola activa é uma sessão SSH ou Telnet, executar com um clique.
/// </summary>
public partial class SnippetsPanel : UserControl
{
    /// <summary>
    /// Names of collapsed groups, compared case-insensitively in the current culture. Refresh never
    /// clears this set, so a group stays collapsed across rebuilds and searches.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// These two lists hold the controls of the cards currently shown, so UpdateTarget can switch
    /// them on or off without rebuilding. Refresh empties them because the old cards are discarded.
    /// </summary>
    private readonly List<Button> _sendButtons = [];
    private readonly List<Border> _pasteAreas = [];

    private VaultSession? _session;
    /// <summary>
    /// Before Attach this returns null, so every send is disabled and Send does nothing.
    /// </summary>
    private Func<ITerminalSession?> _target = () => null;

    public SnippetsPanel()
    {
        InitializeComponent();
    }

    /// <summary>Pede para fechar o painel.</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Liga o painel a um cofre e diz de onde vem a consola destino.
    /// </summary>
    public void Attach(VaultSession session, Func<ITerminalSession?> target)
    {
        _session = session;
        _target = target;
        // The list is rebuilt right away so the newly attached vault and target show up.
        Refresh();
    }

    /// <summary>Coloca o foco na busca, para filtrar e premir Enter.</summary>
    public void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>Reconstrói a lista a partir dos snippets. Leve: são comandos de texto.</summary>
    public void Refresh()
    {
        // Clearing happens before the session check, so a detached or locked vault leaves an empty
        // list. The count text and empty-state panel keep whatever the last successful rebuild put
        // there.
        List.Children.Clear();
        _sendButtons.Clear();
        _pasteAreas.Clear();

        var session = _session;
        if (session is null || !session.IsUnlocked) return;

        var all = session.Document.Snippets;
        // Arrange gets the raw search text, untrimmed.
        var groups = SnippetCatalog.Arrange(all, SearchBox.Text);

        // With no snippets the badge is blank instead of showing "0".
        CountText.Text = all.Count == 0 ? "" : all.Count.ToString();

        foreach (var group in groups)
        {
            List.Children.Add(BuildGroupHeader(group));
            // Any non-empty search text, even only spaces, shows every group's snippets whatever
            // its collapsed state, so matches are never hidden. BuildGroupHeader uses the same
            // test so the chevron agrees.
            if (!_collapsed.Contains(group.Name) || SearchBox.Text.Length > 0)
            {
                foreach (var snippet in group.Snippets) List.Children.Add(BuildCard(snippet));
            }
        }

        // The first check tells an empty vault apart from a filter that matched nothing. The
        // message quotes the trimmed search text.
        if (all.Count == 0) ShowEmpty("Ainda não há snippets", "Guarde os comandos que escreve muitas vezes e execute-os numa consola com um clique.");
        else if (groups.Count == 0) ShowEmpty("Nada encontrado", "Nenhum snippet tem «" + SearchBox.Text.Trim() + "» no nome, no grupo ou no comando.");
        else EmptyState.Visibility = Visibility.Collapsed;

        // This runs last so the buttons and paste areas just created get the current enabled state
        // and cursor.
        UpdateTarget();
    }

    /// <summary>Diz para onde vai um snippet que se carregue agora.</summary>
    public void UpdateTarget()
    {
        // The delegate is read once, so the buttons, cursors and label all reflect the same
        // moment.
        var target = _target();
        var ready = target is not null;

        foreach (var button in _sendButtons) button.IsEnabled = ready;
        foreach (var area in _pasteAreas) area.Cursor = ready ? System.Windows.Input.Cursors.Hand : null;

        // The destination title is shown only when the target also implements IConnectionTab.
        // Otherwise the prompt text appears, even though the buttons stay enabled for a non-null
        // target.
        TargetText.Text = target is IConnectionTab tab
            ? "Vai para: " + tab.Title
            : "Abra uma consola, ou uma sessão SSH ou Telnet, para executar os snippets.";
    }

    private void ShowEmpty(string title, string text)
    {
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        EmptyState.Visibility = Visibility.Visible;
    }

    private FrameworkElement BuildGroupHeader(SnippetGroup group)
    {
        var expanded = !_collapsed.Contains(group.Name) || SearchBox.Text.Length > 0;
        // When the group is expanded, the right-pointing chevron is rotated 90 degrees about its
        // centre so it points down.
        var chevron = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IconChevronRight"),
            Width = 11,
            Height = 11,
            Margin = new Thickness(0, 0, 6, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(expanded ? 90 : 0),
        };
        chevron.SetResourceReference(StyleProperty, "Icon");
        chevron.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Muted");

        var name = new TextBlock
        {
            Text = group.Name.ToUpperInvariant(),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Muted");

        var count = new TextBlock
        {
            Text = group.Snippets.Count.ToString(),
            FontSize = 10.5,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.7,
        };
        count.SetResourceReference(TextBlock.ForegroundProperty, "Muted");

        var row = new Border
        {
            Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { chevron, name, count } },
            Background = Brushes.Transparent,
            Padding = new Thickness(2, 7, 4, 5),
            Margin = new Thickness(0, 4, 0, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = expanded ? "Recolher o grupo" : "Mostrar o grupo",
        };
        row.MouseLeftButtonUp += (_, _) =>
        {
            // Remove returns false when the name was absent, so this one line toggles the state.
            // While a search is active the toggle still changes the set, but the group keeps
            // showing until the search is cleared.
            if (!_collapsed.Remove(group.Name)) _collapsed.Add(group.Name);
            Refresh();
        };
        return row;
    }

    private FrameworkElement BuildCard(Snippet snippet)
    {
        var name = new TextBlock
        {
            Text = snippet.Name,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Text");

        var preview = new TextBlock
        {
            Text = SnippetCatalog.Preview(snippet.Command),
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 11.5,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        preview.SetResourceReference(TextBlock.ForegroundProperty, "Muted");

        var text = new StackPanel { Children = { name, preview } };

        var pasteHint = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IconClipboard"),
            Width = 14,
            Height = 14,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        pasteHint.SetResourceReference(StyleProperty, "Icon");
        pasteHint.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Text");
        Grid.SetColumn(pasteHint, 1);

        // The left column of the card pastes on click. Only its left corners are rounded because
        // the run button sits in the right column.
        var pasteArea = new Border
        {
            CornerRadius = new CornerRadius(8, 0, 0, 8),
            Padding = new Thickness(10, 8, 8, 9),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
                Children = { text, pasteHint },
            },
        };

        // O realce só aparece se houver uma consola destino — o mesmo critério que
        // decide se o botão de executar está activo.
        pasteArea.MouseEnter += (_, _) =>
        {
            // The delegate is checked on every hover, so the highlight follows the current target
            // even between UpdateTarget calls.
            if (_target() is not null)
            {
                pasteArea.SetResourceReference(Border.BackgroundProperty, "Hover");
                pasteHint.Visibility = Visibility.Visible;
            }
        };
        pasteArea.MouseLeave += (_, _) =>
        {
            // This sets a local transparent brush, replacing the Hover resource reference set on
            // entry.
            pasteArea.Background = Brushes.Transparent;
            pasteHint.Visibility = Visibility.Collapsed;
        };
        // Each card has its own flag, so a release whose press began elsewhere does not paste.
        // IsMouseOver cancels a press released after the pointer left the area.
        var pressed = false;
        pasteArea.MouseLeftButtonDown += (_, _) => pressed = true;
        pasteArea.MouseLeftButtonUp += (_, _) =>
        {
            if (pressed && pasteArea.IsMouseOver)
            {
                Send(snippet, run: false);
            }
            pressed = false;
        };
        // Recorded so UpdateTarget can give the area a hand cursor only when there is a target.
        _pasteAreas.Add(pasteArea);

        var run = RunButton(snippet);
        Grid.SetColumn(run, 1);

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
            Children = { pasteArea, run },
        };

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 4),
            Child = grid,
            ToolTip = BuildTip(snippet),
            ContextMenu = BuildMenu(snippet),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        // A 700 ms delay keeps the full-command tooltip from popping up during ordinary clicks.
        ToolTipService.SetInitialShowDelay(card, 700);
        ToolTipService.SetPlacement(card, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        return card;
    }

    /// <summary>
    /// Executar é a acção de maior risco e, por isso, o botão tem o seu próprio peso
    /// visual: uma vez que um comando carrega em Enter, não há desfazer.
    /// </summary>
    private Button RunButton(Snippet snippet)
    {
        var icon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IconRun"),
            Width = 16,
            Height = 16,
        };
        icon.SetResourceReference(StyleProperty, "Icon");

        var button = new Button
        {
            Content = icon,
            ToolTip = "Executar: escreve o comando e carrega em Enter",
        };
        button.SetResourceReference(StyleProperty, "SnippetRunButton");
        // O estilo decide o traço a partir do primeiro plano do botão — assim o botão
        // continua a ler-se mesmo desactivado, sem repetir as regras do estilo aqui.
        icon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("Foreground") { Source = button });
        // Unlike the paste area, the button needs no target check here because Send does its own.
        button.Click += (_, _) => Send(snippet, run: true);

        _sendButtons.Add(button);
        return button;
    }

    /// <summary>O comando completo, para conferir nomes truncados e ver o que vai correr.</summary>
    private static ToolTip BuildTip(Snippet snippet)
    {
        // The command wraps at 520 pixels so long multi-line commands stay readable in full,
        // unlike the truncated preview on the card.
        var command = new TextBlock
        {
            Text = snippet.Command,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 11.5,
            MaxWidth = 520,
            TextWrapping = TextWrapping.Wrap,
        };
        command.SetResourceReference(StyleProperty, "TipText");

        var tip = new TextBlock { Text = snippet.Name };
        tip.SetResourceReference(StyleProperty, "TipTitle");

        return new ToolTip { Content = new StackPanel { Children = { tip, command } } };
    }

    private ContextMenu BuildMenu(Snippet snippet)
    {
        var menu = new ContextMenu();

        var run = Item("Executar", () => Send(snippet, run: true));
        var paste = Item("Colar", () => Send(snippet, run: false));
        // The menu is built once per card, so Run and Paste are enabled again on each opening from
        // the target available at that moment.
        menu.Opened += (_, _) => run.IsEnabled = paste.IsEnabled = _target() is not null;

        menu.Items.Add(run);
        menu.Items.Add(paste);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Editar…", () => EditSnippet(snippet)));
        menu.Items.Add(Item("Duplicar", () => Duplicate(snippet)));
        menu.Items.Add(new Separator());

        var delete = Item("Eliminar…", () => Delete(snippet));
        delete.SetResourceReference(StyleProperty, "DangerMenuItem");
        menu.Items.Add(delete);
        return menu;

        // Local helper that wires a header to an action through Click.
        MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }
    }

    /// <summary>Envia o snippet à consola activa. Sem consola de texto, não faz nada.</summary>
    private void Send(Snippet snippet, bool run)
    {
        var target = _target();
        if (target is null)
        {
            // The target disappeared since the last update, so the stale enabled state is
            // refreshed instead of sending anything.
            UpdateTarget();
            return;
        }

        // The paste path sends the command through SnippetInput.ForPaste and the run path through
        // SnippetInput.ForRun.
        target.Type(run ? SnippetInput.ForRun(snippet.Command) : SnippetInput.ForPaste(snippet.Command));
    }

    // ---- criar / editar / eliminar ----

    private void New_Click(object sender, RoutedEventArgs e) => NewSnippet();

    /// <summary>
    /// Cria um snippet novo.
    /// </summary>
    public void NewSnippet()
    {
        var session = _session;
        if (session is null || !session.IsUnlocked) return;
        // The editor needs an owner window, so a panel not yet placed in a window creates nothing.
        if (Window.GetWindow(this) is not { } owner) return;

        var all = session.Document.Snippets;

        // Pré-preenche o grupo com o que está escrito na busca, se esse grupo já existir —
        // estar a filtrar por ele é o cenário em que um snippet novo lhe pertence.
        var search = SearchBox.Text.Trim();
        // Only a whole-name match counts. For example, the search "docker" with an existing group
        // "Docker" gives "Docker", while "dock" gives an empty group.
        var group = SnippetCatalog.GroupNames(all)
            .FirstOrDefault(name => string.Equals(name, search, StringComparison.CurrentCultureIgnoreCase)) ?? "";

        var snippet = SnippetEditor.Edit(owner, new Snippet { Group = group }, all, creating: true);
        // A null result means the editor was cancelled, so nothing is added or saved.
        if (snippet is null) return;

        // New snippets are appended at the end; Save then persists and rebuilds the list.
        all.Add(snippet);
        Save();
    }

    private void EditSnippet(Snippet snippet)
    {
        if (_session is not { IsUnlocked: true } || Window.GetWindow(this) is not { } owner) return;

        // The vault is saved and the list rebuilt only when the editor returns a snippet; a null
        // result leaves things as they are.
        if (SnippetEditor.Edit(owner, snippet, _session.Document.Snippets, creating: false) is not null) Save();
    }

    private void Duplicate(Snippet snippet)
    {
        if (_session is not { IsUnlocked: true }) return;

        var all = _session.Document.Snippets;
        // The copy goes right after the original; if the snippet is no longer in the list, IndexOf
        // gives -1 and the copy goes first. Only the name, group and command are carried over.
        all.Insert(all.IndexOf(snippet) + 1, new Snippet
        {
            Name = snippet.Name + " (cópia)",
            Group = snippet.Group,
            Command = snippet.Command,
        });
        Save();
    }

    private void Delete(Snippet snippet)
    {
        if (_session is not { IsUnlocked: true } || Window.GetWindow(this) is not { } owner) return;
        // Removal and saving happen only when the user confirms.
        if (ConfirmWindow.AskDelete(owner, "Eliminar snippet",
                "Eliminar «" + snippet.Name + "»? Não há forma de o recuperar.", "Eliminar"))
        {
            _session.Document.Snippets.Remove(snippet);
            Save();
        }
    }

    private void Save()
    {
        // With no session nothing is persisted, but the list is still rebuilt.
        _session?.Save();
        Refresh();
    }

    // ---- Pesquisa e atalhos ----

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The placeholder is shown only while the box is empty, so it never covers typed text.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The preview pass sees Enter before the search box does. Clearing raises Search_Changed,
        // which rebuilds the unfiltered list, and Enter on an empty box passes through.
        if (e.Key == Key.Enter && SearchBox.IsKeyboardFocusWithin && SearchBox.Text.Length > 0)
        {
            // Enter a partir da busca limpa-a.
            SearchBox.Clear();
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// The panel only raises the event; whoever subscribes decides how to close it.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
}
