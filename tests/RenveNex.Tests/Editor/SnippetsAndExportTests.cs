/*
 * Headless UI tests for the snippets panel and the export window, driven through the real
 * controls. Each snippet test builds an unlocked vault with TestVault and shows the panel in a
 * host window via Panel. It reaches the editor and confirmation windows through Dialog, which runs
 * queued dispatcher jobs first so the owned window exists. Results are checked on screen through
 * the cards Cards reads and on disk through vault.Reopened, so a change only counts once it has
 * been saved. The export test writes a file and reads it back with the importer.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Desktop.Views;
using static RenveNex.Tests.Editor.TestVault;

namespace RenveNex.Tests.Editor;

public class SnippetsAndExportTests
{
    private static (Window Host, SnippetsPanel Panel) Panel(TestVault vault)
    {
        var panel = new SnippetsPanel();
        var host = new Window { Content = panel };
        host.Show();
        // Attach binds the panel to the vault session; the lambda passed as the second argument
        // always yields null.
        panel.Attach(vault.Session, () => null);
        return (host, panel);
    }

    private static T Dialog<T>(Window owner) where T : Window
    {
        // Dialogs open through dispatched work, so jobs are run before looking; Single fails the
        // test if zero or more than one window of type T is owned.
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>
    /// Each snippet card is a Border whose Tag holds its Snippet; borders with other tags are
    /// skipped, and the order is that of the panel's list.
    /// </summary>
    private static IEnumerable<Snippet> Cards(SnippetsPanel panel) =>
        panel.List.Children.OfType<Border>().Select(b => b.Tag).OfType<Snippet>();

    private static void Menu(SnippetsPanel panel, Snippet snippet, string header)
    {
        var card = panel.List.Children.OfType<Border>().Single(b => b.Tag == snippet);
        // Raising ClickEvent on the menu item runs its handler without opening the context menu;
        // the header must match exactly, including the ellipsis.
        card.ContextMenu!.Items.OfType<MenuItem>().Single(m => Equals(m.Header, header))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void A_new_snippet_is_saved_in_the_vault_with_its_group()
    {
        using var vault = new TestVault();
        vault.Session.Document.Snippets.Add(new Snippet { Name = "rotas", Group = "Rede", Command = "ip r" });
        var (host, panel) = Panel(vault);

        panel.NewSnippet();
        var editor = Dialog<SnippetEditor>(host);
        Assert.Equal("Novo snippet", editor.TitleText.Text);
        // Saving with an empty command is refused with a message, and nothing is written.
        Click(editor, "Guardar");
        Assert.Equal("Escreva o comando.", editor.ErrorText.Text);

        // Click matches the button by content, name or tooltip; the group of the saved snippet is
        // checked further down.
        Click(editor, "Rede");
        editor.CommandBox.Text = "ip -br a";
        editor.CommandBox.Focus();
        // Ctrl+Enter in the command box saves, as the Guardar button does; running the jobs
        // afterwards lets the save finish before the vault is reopened.
        editor.KeyPress(Key.Return, RawInputModifiers.Control, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();

        var saved = vault.Reopened().Snippets.Single(s => s.Command == "ip -br a");
        // No name was typed, so the saved name is the command itself.
        Assert.Equal(("ip -br a", "Rede"), (saved.Name, saved.Group));
        // Two cards: the snippet added at the start and the new one.
        Assert.Equal(2, Cards(panel).Count());
    }

    [AvaloniaFact]
    public void Snippets_are_edited_and_deleted_only_after_asking_and_found_without_accents()
    {
        using var vault = new TestVault();
        var snippet = new Snippet { Name = "Não mexer", Command = "uptime" };
        vault.Session.Document.Snippets.Add(snippet);
        var (host, panel) = Panel(vault);

        // Upper case without the tilde still finds "Não mexer", so the filter ignores both case
        // and accents.
        panel.SearchBox.Text = "NAO";
        Assert.Equal([snippet], Cards(panel));
        panel.SearchBox.Text = "";

        Menu(panel, snippet, "Editar…");
        var editor = Dialog<SnippetEditor>(host);
        Assert.Equal("Editar snippet", editor.TitleText.Text);
        editor.NameBox.Text = "Tempo ligado";
        Click(editor, "Guardar");
        // The edit is on disk as soon as Guardar is clicked.
        Assert.Equal("Tempo ligado", vault.Reopened().Snippets.Single().Name);

        Menu(panel, snippet, "Eliminar…");
        // Cancelling the confirmation leaves the snippet in the saved vault.
        Click(Dialog<ConfirmWindow>(host), "CancelButton");
        Assert.Single(vault.Reopened().Snippets);

        Menu(panel, snippet, "Eliminar…");
        Click(Dialog<ConfirmWindow>(host), "ConfirmButton");
        Assert.Empty(vault.Reopened().Snippets);
        Assert.Empty(Cards(panel));
    }

    [AvaloniaFact]
    public async Task Export_with_the_password_typed_twice_writes_a_file_that_imports()
    {
        using var vault = new TestVault();
        var document = new VaultDocument();
        document.Connections.Add(new Connection { Name = "srv", Protocol = ConnectionProtocol.Ssh, Host = "127.0.0.1", Port = 2222 });
        var file = Path.Combine(vault.Folder, "export.xml");
        // ChooseFile replaces the save dialog with a fixed path, so no file picker is needed.
        var export = new ExportWindow(document) { ChooseFile = () => Task.FromResult<string?>(file) };
        export.Show();
        Assert.StartsWith("1 ligação,", export.SubtitleText.Text);

        export.PasswordBox.Text = "Uma frase-passe longa 42";
        export.ConfirmBox.Text = "Uma frase-passe longa 43";
        Click(export, "Exportar…");
        Assert.Equal("As duas palavras-passe não coincidem.", export.ErrorText.Text);
        // A mismatch is reported and no file is written.
        Assert.False(File.Exists(file));

        export.ConfirmBox.Text = "Uma frase-passe longa 42";
        Click(export, "Exportar…");
        // Pending is the export task started by the click; awaiting it makes sure the file is
        // complete before ExportedTo and the import are checked.
        await export.Pending!;
        Assert.Equal(file, export.ExportedTo);
        // Reading the file back with the same passphrase and finding the single connection shows
        // that the importer accepts what the export wrote.
        Assert.Equal("srv", Assert.Single(PrilaFenExport.Read(file, "Uma frase-passe longa 42").Connections).Name);
    }
}
