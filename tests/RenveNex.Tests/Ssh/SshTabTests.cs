/*
 * Drives SshTab against the loopback sshd in a headless window, with a known-hosts JSON file in a
 * temporary folder that each test instance makes and Dispose deletes. Open builds the tab and
 * shows it, and showing it starts the connection. Question waits for the host-key ConfirmWindow
 * the tab opens, and Answer clicks trust or cancel on it. Saved reads back the fingerprint stored
 * for the test host, and Run captures the standard output of tools such as ssh-keygen. WaitForSize
 * checks that the remote stty size agrees with the local grid. The tests cover password and
 * key-file login, host-key trust and change, failures and the files pane.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;
using RenveNex.Tests.Foundations;
using RenveNex.Tests.Terminal;

namespace RenveNex.Tests.Ssh;

/// <summary>The SSH tab against the loopback sshd, each test with its own known-hosts file.</summary>
public class SshTabTests : TerminalTesting, IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and a known-hosts
    /// file that starts out absent.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("ssh-tab-").FullName;
    string KnownHostsFile => Path.Combine(_dir, "known_hosts.json");

    /// <summary>
    /// The shared terminal font is reset before any tab is built, because each headless test has
    /// its own font manager.
    /// </summary>
    public SshTabTests() => FreshFont();

    /// <summary>
    /// The recursive delete also removes any key pair a test generated in the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The defaults give a working password login. The key-file test passes a null password here.
    /// </summary>
    static Connection Sshd(string user = TestServers.User, string? password = TestServers.Password) => new()
    {
        Name = "sshd", Protocol = ConnectionProtocol.Ssh, Host = TestServers.Host, Port = TestServers.Ssh,
        Username = user, Password = ProtectedSecret.FromChars(password)!,
    };

    /// <summary>The tab as ConnectionTabs.Create makes it, shown in a window (which starts the connection).</summary>
    (Window Window, SshTab Tab) Open(Connection connection)
    {
        // The tab gets the connection's own password, a known-hosts store on this test's file and
        // default settings, but no files pane.
        var tab = new SshTab(connection, connection.Password, new KnownHosts(KnownHostsFile), new AppSettings());
        var window = new Window { Width = 800, Height = 400, Content = tab };
        // Showing the window starts the connection, so the host-key question can appear any time
        // after this.
        window.Show();
        return (window, tab);
    }

    static ConfirmWindow Question(Window window)
    {
        // Polls the UI until the tab has opened its dialog as an owned window. Single then also
        // checks that only one question is open.
        Ui.WaitUntil(() => window.OwnedWindows.OfType<ConfirmWindow>().Any());
        return window.OwnedWindows.OfType<ConfirmWindow>().Single();
    }

    static void Answer(Window window, bool trust)
    {
        var question = Question(window);
        Ui.Click(question, trust ? question.ConfirmButton : question.CancelButton);
    }

    /// <summary>
    /// The file is a JSON object from host to fingerprint. The indexer throws if nothing was saved
    /// for the test host.
    /// </summary>
    string Saved() => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(KnownHostsFile))![TestServers.Host];

    static string Run(string file, params string[] arguments)
    {
        // Only standard output is redirected. It is read to the end before WaitForExit, so the
        // child cannot block on a full pipe.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    static void WaitForSize(SshTab tab)
    {
        // The grid is read before typing. stty prints rows then columns, the reverse of
        // CharacterGrid's order.
        var (columns, rows) = tab.Terminal.CharacterGrid();
        tab.Type("clear; stty size\r");
        Ui.WaitUntil(() => tab.ReadTerminalText().Contains($"{rows} {columns}"));
    }

    [AvaloniaFact]
    public void Password_login_asks_for_the_host_key_once_and_runs_the_shell_until_exit()
    {
        var (window, tab) = Open(Sshd());
        // The known-hosts file is still empty, so this first connection must ask about the host
        // key.
        var question = Question(window);
        Assert.Equal("Chave do servidor", question.TitleText.Text);
        var asked = question.MessageText.Text!;
        Ui.Click(question, question.ConfirmButton);
        Ui.WaitUntil(() => tab.Status.State == TabState.Connected);
        Assert.Equal("Ligado a 127.0.0.1:2222 como tester", tab.Status.Message);
        // The message shown before trusting must carry the same SHA-256 fingerprint that was then
        // saved.
        Assert.Contains($"(SHA-256): {Saved()}.", asked);
        // Cross-checks against the server's own public keys. ssh-keygen -lf prints each
        // fingerprint as SHA256: followed by the value and a space, and one of these lines must
        // hold the saved value.
        var serverKeys = Directory.GetFiles("/etc/ssh", "ssh_host_*_key.pub").Select(key => Run("ssh-keygen", "-lf", key));
        Assert.Contains(serverKeys, line => line.Contains("SHA256:" + Saved() + " "));
        Ui.WaitUntil(() => tab.ReadTerminalText().Contains("tester@"));

        // The size is checked before and after the window is narrowed, so the new grid must reach
        // the remote terminal.
        WaitForSize(tab);
        var wide = tab.Terminal.CharacterGrid();
        window.Width = 500;
        // Waits for the layout to produce a different grid before asking the server again.
        Ui.WaitUntil(() => tab.Terminal.CharacterGrid() != wide);
        WaitForSize(tab);
        tab.Close();

        // The second tab uses the same known-hosts file. The saved key is recognised, so the
        // window owns no dialog.
        var (again, second) = Open(Sshd());
        Ui.WaitUntil(() => second.Status.State == TabState.Connected);
        Assert.Empty(again.OwnedWindows);
        // Exit gets 30 seconds here instead of the default 15.
        Exit(second, 30);
    }

    [AvaloniaFact]
    public void Missing_user_refused_password_and_a_changed_host_key_are_told()
    {
        // An empty user fails before any host-key question, and both the message and the banner
        // are shown.
        var (_, nobody) = Open(Sshd(user: ""));
        Ui.WaitUntil(() => nobody.Status.State == TabState.Failed);
        Assert.StartsWith("Falta o utilizador. ", nobody.Status.Message);
        Assert.True(nobody.Banner.IsVisible);

        // A wrong password still passes the host-key question first. The refusal is given up to 60
        // seconds to be reported.
        var (window, refused) = Open(Sshd(password: "errada"));
        Answer(window, trust: true);
        Ui.WaitUntil(() => refused.Status.State == TabState.Failed, 60);
        Assert.StartsWith("Falha na ligação: Autenticação recusada. ", refused.Status.Message);
        Assert.Equal(refused.Status.Message, refused.BannerText.Text);

        // Stores a different fingerprint for the host, so the server's real key no longer matches
        // it.
        new KnownHosts(KnownHostsFile).Trust(TestServers.Host, "outra-chave");
        var (changedWindow, changed) = Open(Sshd());
        var question = Question(changedWindow);
        Assert.Equal("Chave do servidor mudou", question.TitleText.Text);
        // Refusing the changed key fails the tab and leaves the stored fingerprint as it was.
        Ui.Click(question, question.CancelButton);
        Ui.WaitUntil(() => changed.Status.State == TabState.Failed);
        Assert.Equal("outra-chave", Saved());
    }

    [AvaloniaFact]
    public void Ctrl_Alt_F_shows_the_files_pane_of_the_same_host_and_the_toggle_hides_it()
    {
        // Assembles the tab with an SftpPanel on the same connection and known-hosts store, hidden
        // at first. ConnectFiles here only makes the panel visible.
        var connection = Sshd();
        var knownHosts = new KnownHosts(KnownHostsFile);
        var tab = new SshTab(connection, connection.Password, knownHosts, new AppSettings());
        var files = new SftpPanel(connection, connection.Password, new AppSettings(), SftpLogin.TrustOnFirstUse(knownHosts, connection.Host)) { IsVisible = false };
        tab.FilesPanel = files;
        tab.ConnectFiles = () => { files.IsVisible = true; return Task.CompletedTask; };
        var window = new Window { Width = 800, Height = 400, Content = tab };
        window.Show();
        Answer(window, trust: true);
        Ui.WaitUntil(() => tab.Status.State == TabState.Connected);

        // A uniquely named file in the test user's home on the loopback server. The panel must
        // list it to show it is browsing the same host.
        var marker = Path.Combine("/home/tester", $"ssh-tab-{Guid.NewGuid():N}.txt");
        File.WriteAllText(marker, "");
        try
        {
            tab.Terminal.Focus();
            // The shortcut is pressed with the terminal focused.
            window.KeyPress(Key.F, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.F, null);
            // Waits until the panel's list holds an entry whose full path is the marker.
            Ui.WaitUntil(() => files.EntryList.ItemsSource is IEnumerable<RemoteEntry> entries && entries.Any(e => e.FullPath == marker));
            // The pane must be visible and laid out at least 220 wide.
            Assert.True(tab.Files.IsVisible && files.Bounds.Width >= 220);

            // Clicking the toggle hides the pane again at once.
            Ui.Click(window, tab.FilesToggle);
            Assert.False(tab.Files.IsVisible);
            tab.Close();
        }
        finally
        {
            // Removed even when an assertion fails, so the shared home does not keep marker files.
            File.Delete(marker);
        }
    }

    [AvaloniaFact]
    public void Key_file_login_with_a_generated_key()
    {
        // The key pair is written in the test folder, so Dispose removes it.
        var key = Path.Combine(_dir, "id_ed25519");
        // -N with an empty string sets no passphrase, -C sets the key comment and -q suppresses
        // progress output.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "renvenex-test", "-f", key);
        var line = File.ReadAllText(key + ".pub").Trim();
        // Creates .ssh if it is missing, then appends the public key line to authorized_keys.
        var authorized = Path.Combine(Directory.CreateDirectory("/home/tester/.ssh").FullName, "authorized_keys");
        File.AppendAllText(authorized, line + "\n");
        try
        {
            // There is no password, so only the key can authenticate.
            var connection = Sshd(password: null);
            connection.Ssh.AuthMethod = SshAuthMethod.PrivateKey;
            connection.Ssh.PrivateKeyPath = key;
            var (window, tab) = Open(connection);
            Answer(window, trust: true);
            // Waits for any outcome, then asserts Connected, so a failed login shows as a wrong
            // state instead of a timeout.
            Ui.WaitUntil(() => tab.Status.State != TabState.Connecting);
            Assert.Equal(TabState.Connected, tab.Status.State);
            tab.Close();
        }
        finally
        {
            // Rewrites authorized_keys without the added line and keeps any other lines.
            File.WriteAllLines(authorized, File.ReadAllLines(authorized).Where(l => l != line));
        }
    }
}
