/*
 * Tests the import window over a TestVault. Open sets the source location and raises LostFocus on
 * the folder box so the window acts on it. Read also types the password, clicks "Ler" and awaits
 * the pending read. The export test writes an export with ImportersTests.Fast, imports it once,
 * then reads the same file again to see duplicates, a wrong password and a file that is not an
 * export. The second test imports from a generated Favorites.xml data folder.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Desktop.Views;
using RenveNex.Tests.Editor;
using static RenveNex.Tests.Editor.TestVault;

namespace RenveNex.Tests.Import;

public class ImportWindowTests
{
    private static ImportWindow Open(TestVault vault, ImportSource source, string location)
    {
        var window = new ImportWindow(vault.Session, source);
        window.Show();
        window.FolderBox.Text = location;
        // The window acts on the location when the folder box loses focus, so the event is raised
        // by hand after the text is set.
        window.FolderBox.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        return window;
    }

    private static async Task<ImportWindow> Read(TestVault vault, string file, string password)
    {
        var window = Open(vault, ImportSource.PrilaFen, file);
        window.PasswordBox.Text = password;
        Click(window, "Ler");
        // Reading runs in the background, and PendingRead is awaited so that the assertions see
        // its result.
        await window.PendingRead!;
        return window;
    }

    [AvaloniaFact]
    public async Task An_export_imports_once_and_its_rows_say_they_are_already_there_the_second_time()
    {
        using var vault = new TestVault();
        var source = new VaultDocument();
        source.Connections.Add(new Connection { Name = "a", Protocol = ConnectionProtocol.Ssh, Host = "127.0.0.1", Port = 2222 });
        source.Connections.Add(new Connection { Name = "b", Protocol = ConnectionProtocol.Vnc, Host = "127.0.0.1", Port = 5921 });
        source.Snippets.Add(new Snippet { Name = "df", Command = "df -h" });
        var file = Path.Combine(vault.Folder, "export.xml");
        PrilaFenExport.WriteFile(source, "exportar", file, ImportersTests.Fast);

        var first = await Read(vault, file, "exportar");
        Assert.Equal("Importar da CYMENEX Connect", first.HeadingText.Text);
        // The button counts the two connections. The snippet is imported alongside them and
        // counted separately in ImportedSnippets.
        Assert.Equal("Importar 2", first.ImportButton.Content);
        Click(first, "ImportButton");
        Assert.Equal((2, 1), (first.Imported, first.ImportedSnippets));
        // Reopened reads the vault back from disk, so the import must have been saved.
        Assert.Equal(["a", "b"], vault.Reopened().Connections.Select(c => c.Name).Order());

        var second = await Read(vault, file, "exportar");
        // On the second read both rows are recognised as already present, so none of them is
        // preselected.
        Assert.Equal("0 de 2 selecionadas · 2 já existem", second.CountText.Text);

        var wrong = await Read(vault, file, "outra");
        Assert.Equal("Palavra-passe incorreta.", wrong.EmptyText.Text);

        var other = Path.Combine(vault.Folder, "outro.xml");
        File.WriteAllText(other, "<?xml version=\"1.0\"?><coisa/>");
        var notAnExport = Open(vault, ImportSource.PrilaFen, other);
        Assert.Equal("Esse ficheiro não é uma exportação da CYMENEX Connect.", notAnExport.HintText.Text);
        // A file that is not an export gets a hint, and "Ler" stays disabled.
        Assert.False(notAnExport.ReadButton.IsEnabled);
    }

    [AvaloniaFact]
    public void A_Terminals_folder_imports_the_favourites_it_can()
    {
        using var vault = new TestVault();
        var empty = Directory.CreateDirectory(Path.Combine(vault.Folder, "vazia")).FullName;
        // StartsWith is used because the hint may go on after its first sentence.
        Assert.StartsWith("Não encontrei o Favorites.xml nessa pasta.", Open(vault, ImportSource.Terminals, empty).HintText.Text);

        // The second favourite's protocol cannot be imported, which gives the count of one ignored
        // row below.
        var folder = ImportersTests.WriteTerminalsFolder(Directory.CreateDirectory(Path.Combine(vault.Folder, "Data")).FullName, "mestra",
            ("srv", "SSH", 2222, "127.0.0.1", "tester", "", "segredo-teste1"),
            ("ctx", "ICA Citrix", 1494, "ctx.local", "", "", ""));
        var window = Open(vault, ImportSource.Terminals, folder);
        window.PasswordBox.Text = "mestra";
        Click(window, "Ler");
        Assert.Equal("1 de 1 selecionadas · 1 ignoradas", window.CountText.Text);
        Click(window, "ImportButton");

        // Only the SSH favourite is imported, with its port and its decrypted user name.
        var imported = Assert.Single(vault.Reopened().Connections);
        Assert.Equal((ConnectionProtocol.Ssh, 2222, "tester"), (imported.Protocol, imported.Port, imported.Username));
    }
}
