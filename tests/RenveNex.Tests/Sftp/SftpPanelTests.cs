/*
 * Drives an SftpPanel in a headless window against the loopback sshd, whose scratch folder is also
 * on local disk. That lets each test act through the panel's buttons, keys, menus and dialogs,
 * then check the real files and the saved settings. Each test opens its own SftpScratch, and most
 * attach the panel to its session through PanelHost.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;
using static RenveNex.Tests.Sftp.PanelHost;

namespace RenveNex.Tests.Sftp;

public class SftpPanelTests
{
    /// <summary>
    /// Builds a panel that logs in by itself with the given password and trusts the host key on
    /// first use. It starts hidden, so the login only happens once a test makes it visible.
    /// </summary>
    private static SftpPanel Pane(string password, KnownHosts known) =>
        new(new Connection { Protocol = ConnectionProtocol.Ssh, Host = TestServers.Host, Port = TestServers.Ssh, Username = TestServers.User },
            ProtectedSecret.FromChars(password), new AppSettings(), SftpLogin.TrustOnFirstUse(known, TestServers.Host)) { IsVisible = false };

    [AvaloniaFact]
    public async Task Showing_the_pane_lists_home_and_remembers_the_host_key_and_a_wrong_password_offers_religar()
    {
        using var scratch = await SftpScratch.OpenAsync();
        var knownFile = Path.Combine(scratch.Local, "known_hosts.json");
        // The host key is written to a known_hosts.json file inside the scratch folder, so the
        // test can read what was remembered.
        using var panel = Pane(TestServers.Password, new KnownHosts(knownFile));
        Show(panel);
        Assert.False(panel.IsAttached);

        panel.IsVisible = true;
        await Until(() => Names(panel).Contains(RemotePath.Name(scratch.Remote)));
        Assert.Equal(scratch.Session.HomeDirectory, panel.CurrentDirectory);
        Assert.Contains(TestServers.Host, File.ReadAllText(knownFile));

        // Uses the same known-hosts file, so the host key is already known and the refusal can
        // only come from the wrong password.
        using var refused = Pane("errada", new KnownHosts(knownFile));
        Show(refused);
        refused.IsVisible = true;
        await Until(() => refused.RetryButton.IsVisible);
        Assert.StartsWith("SFTP: Autenticação recusada.", refused.StatusText.Text);
        Assert.Equal("Religar", refused.RetryButton.Content);
    }

    [AvaloniaFact]
    public async Task Browse_open_up_home_typed_path_refresh_hidden_and_columns()
    {
        using var scratch = await SftpScratch.OpenAsync();
        await scratch.Files.CreateDirectoryAsync(scratch.Remote + "/sub");
        await scratch.PutAsync("a.txt", "a");
        await scratch.PutAsync("grande.txt", new string('x', 5000));
        await scratch.PutAsync(".oculto", "");
        var settings = new AppSettings();
        var panel = await AttachedAsync(scratch, settings);
        // The hidden .oculto is left out, and the folder sorts ahead of the files.
        Assert.Equal(["sub", "a.txt", "grande.txt"], Names(panel));

        panel.Select("sub");
        Press(panel.EntryList, Key.Enter);
        await Until(() => panel.CurrentDirectory == scratch.Remote + "/sub");
        Click(panel.UpButton);
        await Until(() => panel.CurrentDirectory == scratch.Remote);
        Click(panel.HomeButton);
        await Until(() => panel.CurrentDirectory == scratch.Session.HomeDirectory);

        // A path that doesn't exist shows a message in the status strip, and the path box goes
        // back to the directory still open, which is home after the previous step.
        panel.PathBox.Text = scratch.Remote + "/falta";
        Press(panel.PathBox, Key.Enter);
        await Until(() => panel.StatusStrip.IsVisible);
        Assert.Equal("O caminho já não existe no servidor.", panel.StatusText.Text);
        Assert.Equal(scratch.Session.HomeDirectory, panel.PathBox.Text);
        panel.PathBox.Text = scratch.Remote;
        Press(panel.PathBox, Key.Enter);
        await Until(() => panel.CurrentDirectory == scratch.Remote);

        await scratch.PutAsync("novo.txt", "n");
        Click(panel.RefreshButton);
        await Until(() => Names(panel).Contains("novo.txt"));
        Click(panel.HiddenButton);
        await Until(() => Names(panel).Contains(".oculto"));
        // AppSettings.Load reads the settings again, so this checks that the hidden-files toggle
        // was saved and not only changed in memory.
        Assert.True(AppSettings.Load().ShowHiddenRemoteFiles);

        // Sorting by size keeps the folder first, followed by the 5000-byte grande.txt.
        panel.Columns.Choose(FileColumn.Size);
        Assert.Equal(["sub", "grande.txt"], Names(panel).Take(2));
        var grip = panel.Columns.GetVisualDescendants().OfType<Thumb>().First();
        // Dragging the grip 60 pixels left narrows the name column, and finishing the drag saves
        // the new width, which the next two asserts read back.
        grip.RaiseEvent(new VectorEventArgs { RoutedEvent = Thumb.DragDeltaEvent, Vector = new(-60, 0) });
        grip.RaiseEvent(new VectorEventArgs { RoutedEvent = Thumb.DragCompletedEvent });
        Assert.Equal(settings.FileNameColumnWidth, AppSettings.Load().FileNameColumnWidth);
        Assert.True(settings.FileNameColumnWidth < FileColumns.DefaultNameWidth);
    }

    [AvaloniaFact]
    public async Task New_folder_rename_permissions_and_a_confirmed_recursive_delete()
    {
        using var scratch = await SftpScratch.OpenAsync();
        await scratch.PutAsync("f.txt", "f");
        var panel = await AttachedAsync(scratch);

        await panel.CreateFolderAsync("nova");
        // Putting a file inside the new folder makes the later delete a recursive one, with one
        // file to count.
        await scratch.PutAsync("nova/dentro.txt", "d");
        panel.Select("nova");
        await panel.RenameAsync(panel.EntryList.Items.OfType<RemoteEntry>().First(e => e.Name == "nova"), "velha");
        // The remote home is on this machine, so the rename can be checked directly on disk.
        Assert.True(Directory.Exists(Path.Combine(scratch.Remote, "velha")));

        var file = panel.EntryList.Items.OfType<RemoteEntry>().First(e => e.Name == "f.txt");
        // Octal 600 leaves only owner read and write.
        await panel.ChangePermissionsAsync(file, "600");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(scratch.Remote, "f.txt")));
        // Text that isn't a valid octal mode changes nothing and is reported in the status text.
        await panel.ChangePermissionsAsync(file, "9x9");
        Assert.Equal("'9x9' não é um modo octal válido. Use algo como 644 ou 755.", panel.StatusText.Text);

        panel.Select("velha");
        // The Delete key opens a confirmation dialog that counts the files inside the folder;
        // Close(true) confirms it.
        Press(panel.EntryList, Key.Delete);
        var ask = await DialogAsync<ConfirmWindow>(panel);
        Assert.Contains("1 ficheiro", ask.MessageText.Text);
        ask.Close(true);
        await Until(() => !Names(panel).Contains("velha"));
        Assert.False(Directory.Exists(Path.Combine(scratch.Remote, "velha")));
    }

    [AvaloniaFact]
    public async Task Upload_and_download_on_the_queue_strip_with_a_collision_renamed()
    {
        using var scratch = await SftpScratch.OpenAsync();
        var local = Path.Combine(scratch.Local, "r.txt");
        File.WriteAllText(local, "daqui");
        var panel = await AttachedAsync(scratch);

        await panel.UploadAsync([local]);
        Assert.Equal("daqui", File.ReadAllText(Path.Combine(scratch.Remote, "r.txt")));
        Assert.Contains("r.txt", Names(panel));

        // The download lands in the same folder as r.txt, so the copy is saved as r (2).txt. The
        // queue then reports both transfers as finished.
        await panel.DownloadToAsync([scratch.Remote + "/r.txt"], scratch.Local);
        Assert.Equal("daqui", File.ReadAllText(Path.Combine(scratch.Local, "r (2).txt")));
        await Until(() => panel.QueueStrip.IsVisible && panel.QueueSummary.Text == "2 de 2 concluídos");
        Assert.All(panel.QueueItems.Items.OfType<QueueLine>(), line => Assert.Equal("concluído", line.Status));

        // Pasting copied rows once the connection is gone says so in the status strip.
        scratch.Session.Dispose();
        // The session was disposed just before, so the paste fails and the failure has to show in
        // the status strip.
        await panel.PasteRemoteAsync([scratch.Remote + "/r.txt"]);
        Assert.True(panel.StatusStrip.IsVisible);
    }

    [AvaloniaFact]
    public async Task Copy_path_and_edit_a_file_through_the_system_opener()
    {
        using var scratch = await SftpScratch.OpenAsync();
        var remote = await scratch.PutAsync("nota.txt", "antes\n");
        var editor = Path.Combine(scratch.Local, "editor.sh");
        // The script waits a second, then appends a line to the file it is given.
        File.WriteAllText(editor, "#!/bin/sh\nsleep 1; echo editado >> \"$1\"\n");
        File.SetUnixFileMode(editor, (UnixFileMode)0b111_101_101);
        var browser = Environment.GetEnvironmentVariable("BROWSER");
        // BROWSER names the script, and the old value is kept so it can be put back.
        Environment.SetEnvironmentVariable("BROWSER", editor);
        var panel = await AttachedAsync(scratch);
        panel.Select("nota.txt");

        Menu(panel, "Copiar caminho");
        var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(panel)!.Clipboard!;
        // Gives the clipboard write time to finish before it is read.
        await Task.Delay(200);
        Assert.Equal(remote, await clipboard.TryGetTextAsync());

        // Enter on a file goes through the opener; the dialog that follows names the edited file.
        Press(panel.EntryList, Key.Enter);
        var ask = await DialogAsync<ConfirmWindow>(panel);
        Environment.SetEnvironmentVariable("BROWSER", browser);
        Assert.Contains("nota.txt", ask.MessageText.Text);
        ask.Close(true);
        // After confirming, the appended line has to reach the remote copy, and the list of unsent
        // edits has to empty.
        await Until(() => File.ReadAllText(Path.Combine(scratch.Remote, "nota.txt")) == "antes\neditado\n");
        await Until(() => panel.UnsentEdits.Count == 0);
    }
}
