/*
 * Drives the FTP tab end to end in a headless Avalonia window against local test FTP servers. Each
 * test opens a tab through the FtpHost helpers, waits for Connected, and then works the status
 * line, the log views, the local and remote panes, dialogs and the transfer lists through
 * simulated clicks, keys, context menus and drag-and-drop. Every test creates an FtpScratch whose
 * local and remote folders are read straight from disk, so results are checked both on screen and
 * in the file system. Each test closes the tabs it opened before it returns.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Connections.Ftp;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Views;
using static RenveNex.Tests.Ftp.FtpHost;

namespace RenveNex.Tests.Ftp;

public class FtpTabTests
{
    [AvaloniaFact]
    public async Task Plain_connect_logs_in_portuguese_lists_home_and_religar_retries_a_refused_login()
    {
        // The scratch is created before connecting, so its entry, scratch.Name, is already present
        // when the home folder is first listed.
        using var scratch = new FtpScratch();
        var (window, tab) = Open(Vsftpd(TestServers.Ftp, FtpSecurity.None));
        await Connected(tab);
        // The status line carries the server's address and port: 2121 for this plain server and
        // 2122 for the explicit TLS server in the next test.
        Assert.Equal("Ligado a 127.0.0.1:2121", tab.Status.Message);
        Assert.Equal("/home/tester", tab.RemoteSide.CurrentDirectory);
        Assert.Contains(scratch.Name, Remote(tab));

        // The session log keeps the raw 230 reply to the login. tab.Log.Shown is what the log list
        // displays, and the USER entry may reach it later, so the test waits for it.
        Assert.Contains(tab.SessionLog.Lines, l => l.Kind == LogKind.Response && l.Text.StartsWith("230 "));
        await Until(() => tab.Log.Shown.Any(l => l.Text.StartsWith("USER ")));
        var user = tab.Log.Shown.First(l => l.Text.StartsWith("USER "));
        // ContainerFromItem stays null until the row is realised, so the entry is scrolled into
        // view and the test waits for its container.
        tab.Log.Lines.ScrollIntoView(user);
        await Until(() => tab.Log.Lines.ContainerFromItem(user) is not null);
        // The row's TextBlocks are read in visual order: a time stamp, a kind label, then the
        // command text.
        var row = tab.Log.Lines.ContainerFromItem(user)!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
        Assert.Matches(@"^\d\d:\d\d:\d\d$", row[0]);
        // The login name is masked as well, so the row reads "USER ***" and not the real user.
        Assert.Equal(["Comando:", "USER ***"], row[1..]);

        // A wrong password ("errada") must end in a refusal shown on the status line rather than
        // an exception. The window of this second tab is not needed.
        var (_, refused) = Open(Vsftpd(TestServers.Ftp, FtpSecurity.None, "errada"));
        await Connected(refused);
        Assert.Equal("Falha na ligação: O servidor recusou as credenciais.", refused.Status.Message);
        // "Religar" in the tab's context menu reconnects. Two "A ligar:" lines and two failure
        // lines in the session log prove that the whole connect ran again.
        Menu(refused.ContextMenu!, "Religar");
        await Until(() => refused.SessionLog.Lines.Count(l => l.Text.StartsWith("Falha na ligação")) == 2);
        Assert.Equal(2, refused.SessionLog.Lines.Count(l => l.Text.StartsWith("A ligar: ")));
        tab.Close();
        refused.Close();
    }

    [AvaloniaFact]
    public async Task Explicit_ftps_asks_about_an_unknown_certificate_and_trusting_it_remembers_and_lists()
    {
        // Removing the known-certificates file makes the server's certificate unknown, so the
        // trust dialog has to appear.
        File.Delete(AppPaths.KnownCertificatesFile);
        using var scratch = new FtpScratch();
        var (window, tab) = Open(Vsftpd(TestServers.Ftps, FtpSecurity.Explicit));
        // The confirm dialog opens before the tab reports connected. Closing it with true accepts
        // the certificate, and only then does the connection finish.
        var ask = await DialogAsync<ConfirmWindow>(window);
        Assert.Equal("Certificado por confirmar", ask.TitleText.Text);
        // The message must hold a non-blank reason on its own line after "Motivo:".
        Assert.Matches(@"\nMotivo: \S", ask.MessageText.Text);
        ask.Close(true);
        await Connected(tab);
        Assert.Equal("Ligado a 127.0.0.1:2122", tab.Status.Message);
        Assert.Contains(scratch.Name, Remote(tab));
        // Certificates are remembered by SHA-256 fingerprint. GetCertHashString gives uppercase
        // hex, and that exact text must appear in the known-certificates file after trusting.
        var snakeoil = X509Certificate2.CreateFromPem(File.ReadAllText("/etc/ssl/certs/ssl-cert-snakeoil.pem"));
        Assert.Contains(snakeoil.GetCertHashString(HashAlgorithmName.SHA256), File.ReadAllText(AppPaths.KnownCertificatesFile));
        tab.Close();
    }

    [AvaloniaFact]
    public async Task Local_pane_places_navigate_new_folder_rename_copy_path_and_delete_to_the_trash()
    {
        using var scratch = new FtpScratch();
        File.WriteAllText(Path.Combine(scratch.Local, "a.txt"), "a");
        var (window, tab) = Open(Vsftpd(TestServers.Ftp, FtpSecurity.None, local: scratch.Local));
        var local = tab.LocalSide;
        await Connected(tab);
        // Pressing upload with nothing selected only sets a status message and queues nothing.
        Click(local.UploadButton);
        Assert.Equal("Escolha primeiro o que quer enviar.", local.StatusMessage);

        // Typing the pseudo-location "Este computador" leads to a places view. Its
        // CurrentDirectory is the empty string, and its entries include the file system root with
        // FullPath "/".
        local.PathBox.Text = "Este computador";
        Press(local.PathBox, Key.Enter);
        Assert.Equal("", local.CurrentDirectory);
        Assert.Contains(local.Entries, e => e.Name == "Sistema de ficheiros (/)" && e.FullPath == "/");
        local.PathBox.Text = scratch.Local;
        Press(local.PathBox, Key.Enter);
        Assert.Equal(scratch.Local, local.CurrentDirectory);

        Menu(local.EntryMenu, "Nova pasta");
        var prompt = await DialogAsync<PromptWindow>(window);
        prompt.InputBox.Text = "nova";
        prompt.Close(true);
        // The folder is created after the prompt closes, so the test waits for the entry instead
        // of checking it at once.
        await Until(() => local.Entries.Any(e => e.Name == "nova"));
        local.Select("nova");
        Menu(local.EntryMenu, "Mudar o nome");
        prompt = await DialogAsync<PromptWindow>(window);
        // The rename prompt opens pre-filled with the selected entry's current name.
        Assert.Equal("nova", prompt.InputBox.Text);
        prompt.InputBox.Text = "pasta";
        prompt.Close(true);
        await Until(() => Directory.Exists(Path.Combine(scratch.Local, "pasta")));
        local.Select("pasta");
        // Enter on a selected folder opens it, and Back returns to the parent folder.
        Press(local.EntryList, Key.Enter);
        Assert.Equal(Path.Combine(scratch.Local, "pasta"), local.CurrentDirectory);
        Press(local.EntryList, Key.Back);
        Assert.Equal(scratch.Local, local.CurrentDirectory);

        local.Select("a.txt");
        Menu(local.EntryMenu, "Copiar caminho");
        // Clipboard reads are asynchronous. Blocking on .Result inside Until polls until the
        // copied full path arrives.
        await Until(() => window.Clipboard!.TryGetTextAsync().Result == Path.Combine(scratch.Local, "a.txt"));
        // The Delete key asks before sending to the trash, and the question names the full path.
        Press(local.EntryList, Key.Delete);
        var ask = await DialogAsync<ConfirmWindow>(window);
        Assert.Equal($"Enviar {Path.Combine(scratch.Local, "a.txt")} para o lixo?", ask.MessageText.Text);
        ask.Close(true);
        await Until(() => !local.Entries.Any(e => e.Name == "a.txt"));
        // The file must be gone from disk, not only from the list.
        Assert.False(File.Exists(Path.Combine(scratch.Local, "a.txt")));

        // Of two dropped, the folder holding a broken link fails and the file is copied: the failure stays shown.
        var dropped = Directory.CreateTempSubdirectory("ftp-drop-").FullName;
        File.CreateSymbolicLink(Directory.CreateDirectory(Path.Combine(dropped, "partida")).FullName + "/ligação", "/nada");
        File.WriteAllText(Path.Combine(dropped, "b.txt"), "b");
        // The assertions follow with no wait, so the copy is expected to be finished when CopyIn
        // returns.
        local.CopyIn([Path.Combine(dropped, "partida"), Path.Combine(dropped, "b.txt")]);
        Assert.Contains(local.Entries, e => e.Name == "b.txt");
        // A non-null status message means the first item's failure is still shown even though the
        // second item was copied.
        Assert.NotNull(local.StatusMessage);
        Directory.Delete(dropped, true);
        tab.Close();
    }

    [AvaloniaFact]
    public async Task In_active_mode_upload_by_button_download_by_drag_counts_requeues_a_failure_exports_and_clears()
    {
        using var scratch = new FtpScratch();
        File.WriteAllText(Path.Combine(scratch.Local, "sobe.txt"), "para cima");
        File.WriteAllText(Path.Combine(scratch.Remote, "desce.txt"), "para baixo");
        // This folder becomes the remote start directory and the upload target. With its default
        // mode the first upload is expected to fail.
        var locked = Directory.CreateDirectory(Path.Combine(scratch.Remote, "fechada")).FullName;
        var active = Vsftpd(TestServers.Ftp, FtpSecurity.None, remote: locked, local: scratch.Local);
        // Active data mode is checked later through a PORT or EPRT command in the session log.
        active.Ftp.DataMode = FtpDataMode.Active;
        var (window, tab) = Open(active);
        await Connected(tab);
        var transfers = tab.Transfers;

        tab.LocalSide.Select("sobe.txt");
        Click(tab.LocalSide.UploadButton);
        // The transfer list tabs show their counts in the header text, so the count is read from
        // Content.
        await Until(() => Equals(transfers.FailedTab.Content, "Falhadas (1)"));
        // 0x1FF sets every read, write and execute bit, so the requeued upload can now be written.
        File.SetUnixFileMode(locked, (UnixFileMode)0x1FF);
        // SelectedList chooses the list that the rows show: 1 for the failed list here, and 2 for
        // the completed list further down.
        transfers.SelectedList = 1;
        // Raising ContextRequested on the rows opens RowsMenu. It is closed explicitly after the
        // item is clicked.
        transfers.Rows.RaiseEvent(new ContextRequestedEventArgs());
        Menu(transfers.RowsMenu, "Pôr de novo na fila");
        transfers.RowsMenu.Close();
        await Until(() => File.Exists(Path.Combine(locked, "sobe.txt")));
        await Until(() => Equals(transfers.FailedTab.Content, "Falhadas (0)") && Equals(transfers.CompletedTab.Content, "Concluídas (1)"));

        // The drag payload is a single item that holds the remote file's path in
        // SftpPanel.RemoteClipboardFormat. Dropping it on the local pane starts a download.
        var dragged = new DataTransferItem();
        dragged.Set(SftpPanel.RemoteClipboardFormat, scratch.Remote + "/desce.txt");
        var data = new DataTransfer();
        data.Add(dragged);
        // Point (100, 200) inside the local pane is converted to window coordinates. DragEnter
        // followed by Drop plays out a full drop at that spot.
        var at = tab.LocalSide.TranslatePoint(new Point(100, 200), window)!.Value;
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        await Until(() => File.Exists(Path.Combine(scratch.Local, "desce.txt")) && Equals(transfers.CompletedTab.Content, "Concluídas (2)"));
        Assert.Equal("para baixo", File.ReadAllText(Path.Combine(scratch.Local, "desce.txt")));
        // Either PORT or EPRT in the log shows that the data connections ran in active mode.
        Assert.Contains(tab.SessionLog.Lines, l => l.Kind == LogKind.Command && (l.Text.StartsWith("PORT ") || l.Text.StartsWith("EPRT ")));
        Assert.Equal("Em fila (0)", transfers.QueuedTab.Content);

        // TransferCsv lines are separated by CRLF and fields by ';'. The upload row reads
        // direction "Envio", the local path, the remote path and the size 9, which is the byte
        // length of "para cima".
        var csv = TransferCsv.Format(tab.History.Completed).Split("\r\n");
        Assert.Equal(TransferCsv.Header, csv[0]);
        Assert.Contains(csv, line => line.Contains(";Envio;" + Path.Combine(scratch.Local, "sobe.txt") + ";" + locked + "/sobe.txt;9;"));
        transfers.SelectedList = 2;
        transfers.Rows.RaiseEvent(new ContextRequestedEventArgs());
        // "Limpar lista" clears only the selected completed list, and the test waits for its count
        // to reach zero.
        Menu(transfers.RowsMenu, "Limpar lista");
        transfers.RowsMenu.Close();
        await Until(() => Equals(transfers.CompletedTab.Content, "Concluídas (0)"));
        tab.Close();
    }

    [AvaloniaFact]
    public async Task Deleting_a_remote_folder_tree_finishes()
    {
        using var scratch = new FtpScratch();
        var tree = Path.Combine(scratch.Remote, "arvore");
        // Every folder in the tree gets every permission bit, so the remote delete is allowed
        // inside each of them.
        foreach (var folder in new[] { tree, tree + "/vazia", tree + "/cheia" })
            File.SetUnixFileMode(Directory.CreateDirectory(folder).FullName, (UnixFileMode)0x1FF);
        // One subfolder stays empty and the other holds a file, so the delete has to go down
        // through both kinds.
        File.WriteAllText(tree + "/cheia/f.txt", "f");
        var (window, tab) = Open(Vsftpd(TestServers.Ftp, FtpSecurity.None, remote: scratch.Remote));
        await Connected(tab);

        tab.RemoteSide.Select("arvore");
        Press(tab.RemoteSide.EntryList, Key.Delete);
        (await DialogAsync<ConfirmWindow>(window)).Close(true);
        // The tree must vanish from disk, and the remote listing must then refresh to drop it.
        await Until(() => !Directory.Exists(tree));
        await Until(() => !Remote(tab).Contains("arvore"));
        tab.Close();
    }
}
