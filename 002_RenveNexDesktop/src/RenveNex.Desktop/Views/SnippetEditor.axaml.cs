using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RenveNex.Core.Model;
using RenveNex.Core.Snippets;
using RenveNex.Desktop.Controls;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

/// Editor de um snippet: nome, grupo (escolher ou criar) e o comando, que aceita várias linhas.
public partial class SnippetEditor : Window
{
    /// Tamanho máximo do nome derivado do comando.
    private const int MaximumNameLength = 60;

    public SnippetEditor() : this(new Snippet(), [], isNew: true) { }

    public SnippetEditor(Snippet draft, IReadOnlyList<string> groups, bool isNew)
    {
        InitializeComponent();
        TitleText.Text = isNew ? "Novo snippet" : "Editar snippet";
        NameBox.Text = draft.Name;
        GroupBox.Text = draft.Group;
        CommandBox.Text = draft.Command;
        foreach (var group in groups)
        {
            var chip = new Button { Content = group, Padding = new Avalonia.Thickness(9, 3), Margin = new Avalonia.Thickness(0, 0, 6, 6), FontSize = 11.5, Classes = { "ghost", "chip" } };
            chip.Click += (_, _) => { GroupBox.Text = group; CommandBox.Focus(); };
            GroupChips.Children.Add(chip);
        }
        GroupChips.IsVisible = groups.Count > 0;
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        Opened += (_, _) => (isNew && draft.Command.Length == 0 ? NameBox : CommandBox).Focus();
        Result = draft;
    }

    internal Snippet Result { get; }

    public static async Task<Snippet?> EditAsync(Window owner, Snippet snippet, IEnumerable<Snippet> all, bool creating = false)
    {
        // Edita uma cópia: o Cancelar não pode sujar o original.
        var draft = new Snippet
        {
            Id = snippet.Id,
            Name = snippet.Name,
            Group = snippet.Group,
            Command = snippet.Command
        };
        var editor = new SnippetEditor(draft, SnippetCatalog.GroupNames(all), creating);
        if (!await editor.ShowDialog<bool>(owner))
        {
            return null;
        }
        snippet.Name = draft.Name;
        snippet.Group = draft.Group;
        snippet.Command = draft.Command;
        return snippet;
    }

    /// Aqui Return é a quebra de linha do comando; Ctrl+Return guarda.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (Shortcuts.Is(e, Key.Return, KeyModifiers.Control))
        {
            e.Handled = true;
            Save();
        }
        else if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None
                 && !CommandBox.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            // Do nome passa ao grupo; do grupo, ao comando.
            (NameBox.IsKeyboardFocusWithin ? GroupBox : CommandBox).Focus();
        }
    }

    private void Save_Click(object? sender, RoutedEventArgs e) => Save();

    private void Save()
    {
        var command = (CommandBox.Text ?? "").TrimEnd();
        if (command.Trim().Length == 0)
        {
            ErrorText.Text = "Escreva o comando.";
            ErrorText.IsVisible = true;
            CommandBox.Focus();
            return;
        }

        // Nome em branco salva o snippet com o nome resumido do comando, para nunca ficar
        // na lista sem etiqueta.
        var name = (NameBox.Text ?? "").Trim();
        if (name.Length == 0)
        {
            var preview = SnippetCatalog.Preview(command);
            name = preview.Length > MaximumNameLength
                ? preview[..MaximumNameLength].TrimEnd() + "…"
                : preview;
        }

        Result.Name = name;
        Result.Group = (GroupBox.Text ?? "").Trim();
        Result.Command = command;
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
