/*
 * Walks the connection editor's flow for picking a password from the vault, end to end. A
 * signed-in session feeds Gestao360PasswordSource, and the editor's vault button opens a picker
 * window that the editor owns. The test then searches, picks a record and types a PIN digit by
 * digit. The chosen record fills the editor's fields and the connection's password. The local
 * helpers wait on picker.PendingWork after each search or PIN, so the assertions see finished
 * results.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RenveNex.Core.Gestao360;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Gestao360;

/// <summary>"Do cofre" in the connection editor: Gestao360PasswordSource.PickAsync opens the picker over it.</summary>
public class VaultPickerTests
{
    [AvaloniaFact]
    public async Task Search_choose_and_pin_fill_the_editor_from_the_record()
    {
        // The session file lives in a fresh temp folder and is sealed with the portable protector.
        var session = new Gestao360Session(new PortableMachineProtector(),
            Path.Combine(Directory.CreateTempSubdirectory("renvenex-g360-").FullName, Gestao360Session.FileName),
            new Gestao360Client(TestServers.Gestao360));
        await session.SignInAsync(TestServers.Gestao360User, TestServers.Gestao360Password, TestServers.Gestao360Pin);
        var source = new Gestao360PasswordSource(session);
        Assert.True(source.IsAvailable);
        var connection = new Connection { Name = "Nova ligação" };
        var editor = new ConnectionEditor(connection, new VaultDocument(), source);
        editor.Show();

        Ui.Click(editor, editor.VaultButton);
        // The editor must own exactly one window, and that window must be the picker.
        var picker = Assert.IsType<VaultPickerWindow>(Assert.Single(editor.OwnedWindows));
        var list = Ui.Find<ListBox>(picker, "List");
        var next = Ui.Find<Button>(picker, "NextButton");
        void Search(string text)
        {
            Ui.Find<TextBox>(picker, "SearchBox").Clear();
            Ui.Type(picker, Ui.Find<TextBox>(picker, "SearchBox"), text);
            Ui.WaitUntil(() => picker.PendingWork!.IsCompleted);
        }
        // Rows are matched through the VaultRecord stored in each item's Tag, by its Titulo.
        ListBoxItem Row(string title) => list.Items.Cast<ListBoxItem>().Single(i => ((VaultRecord)i.Tag!).Titulo == title);
        void EnterPin(string pin)
        {
            foreach (var digit in pin)
            {
                picker.KeyTextInput(digit.ToString());   // each cell hands the focus to the next
                // RunJobs lets the focus move to the next cell before the next digit is typed.
                Dispatcher.UIThread.RunJobs();
            }
            Ui.WaitUntil(() => picker.PendingWork!.IsCompleted);
        }

        Search("servidor");
        Assert.Equal(2, list.ItemCount);                 // the other group's record is not the user's
        // The one-letter query lists nothing and shows the empty state with the prompt to type.
        Search("s");
        Assert.Equal(0, list.ItemCount);
        Assert.Equal("Escreva para procurar nos seus cofres.", Ui.Find<TextBlock>(picker, "EmptyText").Text);
        Assert.True(Ui.Find<StackPanel>(picker, "EmptyState").IsVisible);

        // A record without a password is listed but cannot be chosen.
        Search("servidor");
        Ui.Click(picker, Row("Servidor de ficheiros"));
        // Clicking the record without a password leaves nothing selected, so "Next" stays
        // disabled.
        Assert.Null(list.SelectedItem);
        Assert.False(next.IsEnabled);

        Ui.Click(picker, Row("Servidor web"));
        Assert.True(next.IsEnabled);
        Ui.Click(picker, next);
        Assert.True(Ui.Find<Border>(picker, "PinPanel").IsVisible);
        // The PIN panel has one box per digit, six in all.
        Assert.Equal(6, picker.PinBoxes.Count);

        EnterPin("000000");
        // A wrong PIN shows the server's message and empties every box for a new try.
        Assert.Equal("PIN incorrecto.", Ui.Find<TextBlock>(picker, "PinError").Text);
        Assert.True(picker.PinBoxes.All(b => string.IsNullOrEmpty(b.Text)));

        EnterPin(TestServers.Gestao360Pin);
        // Success closes the picker and shows where the values came from, so the test waits for
        // that label.
        Ui.WaitUntil(() => editor.VaultOrigin.IsVisible);
        Assert.False(picker.IsVisible);
        Assert.Equal("segredo-teste1", editor.PasswordBox.Text);
        // UseChars hands the stored password's characters to the callback, so the check reads the
        // sealed value itself.
        connection.Password!.UseChars(chars => Assert.Equal("segredo-teste1", new string(chars)));
        // Name, user, host and port come from the record "Servidor web", and the origin line adds
        // its trail.
        Assert.Equal(("Servidor web", "root", "127.0.0.1", "2222", "Vinda de Clientes / Alfa · Servidor web"),
            (editor.NameBox.Text, editor.UserBox.Text, editor.HostBox.Text, editor.PortBox.Text, editor.VaultOriginText.Text));
        editor.Close();
    }
}
