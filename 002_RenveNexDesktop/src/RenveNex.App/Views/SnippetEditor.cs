/*
 * Edits a snippet's name, group and command in a modal dialog that works on a copy. Edit builds a
 * draft with the same Id, and the dialog writes into that draft through Result only when Guardar
 * passes validation. Only a true dialog result copies name, group and command back onto the
 * caller's snippet; cancelling returns null and leaves it untouched. Existing group names become
 * buttons that fill the group field, and Ctrl+Enter saves from any field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenveNex.Core.Model;
using RenveNex.Core.Snippets;

namespace RenveNex.App.Views;

/// <summary>
/// A dialog that is safe to cancel, so its edits stay off the snippet until Guardar.
/// </summary>
public partial class SnippetEditor : ChromeWindow
{
    private const int MaximumNameLength = 60;

    private SnippetEditor(Snippet draft, IReadOnlyList<string> groups, bool isNew)
    {
        InitializeComponent();
        TitleText.Text = isNew ? "Novo snippet" : "Editar snippet";
        NameBox.Text = draft.Name;
        GroupBox.Text = draft.Group;
        CommandBox.Text = draft.Command;
        foreach (var group in groups)
        {
            var chip = new Button { Content = group, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 6), FontSize = 11.5 };
            chip.SetResourceReference(StyleProperty, "Ghost");
            chip.SetResourceReference(BackgroundProperty, "Surface");
            // Each chip captures its own group name; clicking fills the group field and moves
            // focus to the command.
            chip.Click += (_, _) => { GroupBox.Text = group; CommandBox.Focus(); };
            GroupChips.Children.Add(chip);
        }
        // The chip row is hidden when the snippets have no group names to offer.
        GroupChips.Visibility = groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                // Ctrl+Enter goes through the same validation as the button, so an empty command
                // still blocks saving.
                Save_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && !CommandBox.IsKeyboardFocusWithin)
            {
                // Outside the command box, which keeps Enter for new lines, Enter
                // moves on to the next field.
                e.Handled = true;
                (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        };
        // A new snippet with no command starts on the name; otherwise focus goes to the command.
        Loaded += (_, _) => (isNew && draft.Command.Length == 0 ? NameBox : CommandBox).Focus();
        // Result is the draft itself, so Save_Click's writes land on the object Edit copies back
        // from.
        Result = draft;
    }

    public Snippet Result { get; }

    public static Snippet? Edit(Window owner, Snippet snippet, IEnumerable<Snippet> all, bool isNew)
    {
        var draft = new Snippet { Id = snippet.Id, Name = snippet.Name, Group = snippet.Group, Command = snippet.Command };
        var dialog = new SnippetEditor(draft, SnippetCatalog.GroupNames(all), isNew) { Owner = owner };
        // Anything other than true, including closing the window, discards the draft.
        if (dialog.ShowDialog() != true) return null;
        snippet.Name = draft.Name;
        snippet.Group = draft.Group;
        snippet.Command = draft.Command;
        return snippet;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Trailing whitespace and newlines are dropped but leading indentation is kept; a command
        // made only of whitespace is rejected.
        var command = CommandBox.Text.TrimEnd();
        if (command.Trim().Length == 0)
        {
            ErrorText.Text = "Escreva o comando.";
            ErrorText.Visibility = Visibility.Visible;
            CommandBox.Focus();
            return;
        }
        // An empty name is made up the way a terminal tab title is, from the
        // command's preview, cut to fit. A name that was filled in wins.
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            var preview = SnippetCatalog.Preview(command);
            // For example, a 75-character preview becomes its first 60 characters with trailing
            // spaces trimmed, plus an ellipsis; a 60-character preview is kept as it is.
            name = preview.Length > MaximumNameLength ? preview[..MaximumNameLength].TrimEnd() + "…" : preview;
        }
        Result.Name = name;
        Result.Group = GroupBox.Text.Trim();
        Result.Command = command;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
