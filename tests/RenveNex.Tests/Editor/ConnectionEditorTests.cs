/*
 * Drives the ConnectionEditor window under Avalonia's headless test runner. Each test opens the
 * editor on a Connection and a VaultDocument, fills its named boxes and presses buttons through
 * the statically imported Click. It then checks both the changed Connection and what the window
 * shows. The cases are a save and reopen for each protocol, the messages that block a bad save,
 * and revealing, hiding and copying a stored password.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Views;
using static RenveNex.Tests.Editor.TestVault;
using static RenveNex.Tests.Import.ImportersTests;

namespace RenveNex.Tests.Editor;

public class ConnectionEditorTests
{
    /// <summary>
    /// The window is shown, not only built, so that its IsVisible and its panels' visibility can be
    /// checked.
    /// </summary>
    private static ConnectionEditor Open(Connection connection, VaultDocument document)
    {
        var editor = new ConnectionEditor(connection, document);
        editor.Show();
        return editor;
    }

    [AvaloniaFact]
    public void New_connections_reopen_with_the_protocol_and_fields_they_were_saved_with()
    {
        var document = new VaultDocument();
        var folder = new ConnectionGroup { Name = "Rede" };
        document.Groups.Add(folder);

        // Each tuple gives the ProtocolBox position this test expects for a protocol (1 SSH, 2
        // VNC, 4 HTTP, 5 FTP), with a host and port. For HTTP the host is a full URL.
        foreach (var (index, protocol, host, port) in new[]
                 {
                     (1, ConnectionProtocol.Ssh, "127.0.0.1", 2222),
                     (2, ConnectionProtocol.Vnc, "127.0.0.1", 5921),
                     (5, ConnectionProtocol.Ftp, "127.0.0.1", 2121),
                     (4, ConnectionProtocol.Http, "http://127.0.0.1:8000", 8000),
                 })
        {
            var connection = new Connection();
            var editor = Open(connection, document);
            editor.NameBox.Text = protocol.ToString();
            editor.ProtocolBox.SelectedIndex = index;
            editor.HostBox.Text = host;
            editor.PortBox.Text = port.ToString();
            editor.UserBox.Text = "tester";
            editor.PasswordBox.Text = "segredo";
            // Index 1 is the "Rede" folder, the only group in the document. The reopen check
            // expects it at the same position.
            editor.FolderBox.SelectedIndex = 1;
            if (protocol == ConnectionProtocol.Ssh)
            {
                // Only SSH gets the key method with a key path. After reopening, the key panel is
                // checked to show for SSH alone.
                editor.AuthBox.SelectedIndex = 1;
                editor.KeyPathBox.Text = "/home/tester/.ssh/id_ed25519";
            }
            Click(editor, "Guardar");

            Assert.Equal((protocol, host, port, folder.Id), (connection.Protocol, connection.Host, connection.Port, connection.GroupId!.Value));
            Assert.Equal("segredo", Reveal(connection.Password));

            var again = Open(connection, document);
            // A second editor on the same connection must restore the protocol position, host,
            // name and folder.
            Assert.Equal((index, host, protocol.ToString(), 1), (again.ProtocolBox.SelectedIndex, again.HostBox.Text, again.NameBox.Text, again.FolderBox.SelectedIndex));
            Assert.Equal(protocol == ConnectionProtocol.Ssh, again.KeyPanel.IsVisible);
            // Other protocols come back with an empty key path.
            Assert.Equal(protocol == ConnectionProtocol.Ssh ? "/home/tester/.ssh/id_ed25519" : "", again.KeyPathBox.Text);
            if (protocol == ConnectionProtocol.Http)
            {
                // The host-rules test box follows the address for as long as nobody typed in it.
                Dispatcher.UIThread.RunJobs();
                again.HostBox.Text = "http://outro.pt";
                Dispatcher.UIThread.RunJobs();
                // The test box takes only the host part of the new URL.
                Assert.Equal("outro.pt", again.TestBox.Text);
            }
        }
    }

    [AvaloniaFact]
    public void Saving_refuses_a_missing_address_a_bad_port_and_a_web_host_that_is_not_an_address()
    {
        // "antes" is the saved host. It must still be there after every refused save.
        var connection = new Connection { Name = "x", Host = "antes" };
        var editor = Open(connection, new VaultDocument());

        editor.HostBox.Text = " ";
        Click(editor, "Guardar");
        Assert.Equal("Indique um endereço.", editor.ErrorText.Text);

        editor.HostBox.Text = "servidor";
        editor.PortBox.Text = "0";
        Click(editor, "Guardar");
        Assert.Equal("Indique uma porta válida.", editor.ErrorText.Text);

        editor.ProtocolBox.SelectedIndex = 4;
        editor.HostBox.Text = "https://";
        Click(editor, "Guardar");
        Assert.Equal("Indique um endereço web, por exemplo https://servidor.pt.", editor.ErrorText.Text);
        Assert.Equal("antes", connection.Host);
        // A refused save leaves the window open.
        Assert.True(editor.IsVisible);
    }

    [AvaloniaFact]
    public async Task The_stored_password_is_revealed_hidden_again_and_copied()
    {
        var connection = new Connection { Name = "x", Host = "h", Password = ProtectedSecret.FromChars("guardada")! };
        var editor = Open(connection, new VaultDocument());
        // With a password stored, the hint is shown.
        Assert.True(editor.PasswordHint.IsVisible);

        Click(editor, "RevealButton");
        // The first press fills the box with the stored password and reveals it. The second
        // empties it again.
        Assert.Equal(("guardada", true), (editor.PasswordBox.Text, editor.PasswordBox.RevealPassword));
        Click(editor, "RevealButton");
        Assert.Equal("", editor.PasswordBox.Text ?? "");

        Click(editor, "Copiar palavra-passe");
        // Copying puts the stored password on the clipboard even while the box is empty.
        Assert.Equal("guardada", await editor.Clipboard!.TryGetTextAsync());
    }
}
