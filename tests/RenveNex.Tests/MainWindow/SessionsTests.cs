/*
 * Runs the real main window over a temporary vault against the test servers. Show lays out a
 * 1280×800 shell, and Add puts TestServers connections into the document. The pointer helpers
 * force a render before they click or drag at a control's centre, so hit tests see the current
 * layout. One test opens a session for each protocol, watches a failing one count down and close,
 * closes tabs in several ways, and splits, rejoins and re-splits the panes. The other test drives
 * the local console and the snippets panel. Tabs live in two strips, Tabs and TabsAside, and each
 * tab's Tag is its IConnectionTab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Local;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Connections.Telnet;
using RenveNex.Desktop.Views;
using RenveNex.Tests.Editor;
using RenveNex.Tests.Foundations;
using RenveNex.Tests.Terminal;
using Shell = RenveNex.Desktop.Views.MainWindow;

namespace RenveNex.Tests.MainWindow;

/// <summary>The real main window over a vault in a temporary folder: sessions opened, split and closed; the console and snippets.</summary>
public sealed class SessionsTests : TerminalTesting, IDisposable
{
    private readonly TestVault _vault = new();
    /// <summary>
    /// The unique name lets the SFTP listing recognise this test's own file. Dispose deletes it.
    /// </summary>
    private readonly string _marker = Path.Combine("/home/tester", $"sessions-{Guid.NewGuid():N}.txt");    // a fresh home holds only hidden files

    public void Dispose()
    {
        _vault.Dispose();
        File.Delete(_marker);
    }

    private Shell Show()
    {
        FreshFont();
        // The fixed size keeps the pane widths and drag offsets in the split checks predictable.
        var window = new Shell(_vault.Session) { Width = 1280, Height = 800 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return window;
    }

    private Connection Add(string name, ConnectionProtocol protocol, int port, string? password = TestServers.Password)
    {
        var connection = new Connection
        {
            Name = name, Protocol = protocol, Host = TestServers.Host, Port = port, Username = TestServers.User,
            Password = ProtectedSecret.FromChars(password)!,
        };
        _vault.Session.Document.Connections.Add(connection);
        return connection;
    }

    private static TreeViewItem Row(Shell window, Connection connection) => window.GetVisualDescendants().OfType<TreeViewItem>()
        .First(item => (item.DataContext as SidebarNode)?.Connection == connection && item.IsEffectivelyVisible);

    private static Point Centre(Shell window, Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;

    /// <summary>
    /// Both strips are read, left first and then the aside strip, so the order matches the panes.
    /// </summary>
    private static IEnumerable<TabStripItem> Tabs(Shell window) => new[] { "Tabs", "TabsAside" }
        .SelectMany(name => window.FindControl<TabStrip>(name)!.Items.OfType<TabStripItem>());

    private static IEnumerable<IConnectionTab> Open(Shell window) => Tabs(window).Select(tab => (IConnectionTab)tab.Tag!);

    private static TabStripItem Tab(Shell window, Connection connection) => Tabs(window).First(tab => ((IConnectionTab)tab.Tag!).Title == connection.Name);

    /// <summary>The control's centre once laid out and drawn: hit tests look at what was last drawn.</summary>
    private static Point Drawn(Shell window, Control control)
    {
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The headless renderer draws only on a render tick, so one is forced here.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        return Centre(window, control);
    }

    private static void Click(Shell window, Control control, MouseButton button = MouseButton.Left)
    {
        var point = Drawn(window, control);
        window.MouseDown(point, button);
        window.MouseUp(point, button);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses on the control, moves through the offsets from there, and lets go at the last.</summary>
    private static void Drag(Shell window, Control control, params Point[] path)
    {
        var from = Drawn(window, control);
        window.MouseDown(from, MouseButton.Left);
        // An 8 px move comes first so the drag has begun before the given offsets. Each offset is
        // measured from the press point, not from the previous move.
        foreach (var by in path.Prepend(new Point(8, 0)))
        {
            window.MouseMove(from + by, RawInputModifiers.LeftMouseButton);
            Drawn(window, control);                                  // laid out between moves, as on screen
        }
        // The release happens at the last offset in the path.
        window.MouseUp(from + path[^1], MouseButton.Left);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The tab's context menu, opened, and its item with <paramref name="header"/>.</summary>
    private static MenuItem Menu(Shell window, TabStripItem tab, string header)
    {
        Click(window, tab, MouseButton.Right);
        // Single fails if the header is missing or appears twice.
        return tab.ContextMenu!.Items.OfType<MenuItem>().Single(item => item.Header as string == header);
    }

    private static Task Until(Func<bool> done, string what, int seconds = 20) => Ui.Until(done, seconds, what);

    [AvaloniaFact]
    public async Task Each_protocol_opens_from_the_tree_fails_count_down_tabs_close_and_split()
    {
        // The BROWSER variable points at a script that does nothing, so the http connection hands
        // over its URL without opening anything.
        var folder = Directory.CreateTempSubdirectory("renvenex-browser-").FullName;    // the system browser: a script that does nothing
        File.WriteAllText(Path.Combine(folder, "b.sh"), "#!/bin/sh\n");
        File.SetUnixFileMode(Path.Combine(folder, "b.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(folder, "b.sh"));

        // The file is made in the server user's home so the SSH file browser has something known
        // to list.
        File.WriteAllText(_marker, "");
        var ssh = Add("ssh", ConnectionProtocol.Ssh, TestServers.Ssh);
        ssh.Ssh.FileBrowser = true;
        var telnet = Add("telnet", ConnectionProtocol.Telnet, TestServers.Telnet);
        var vnc = Add("vnc", ConnectionProtocol.Vnc, TestServers.Vnc, TestServers.VncPassword);
        var ftp = Add("ftp", ConnectionProtocol.Ftp, TestServers.Ftp);
        var web = Add("web", ConnectionProtocol.Http, TestServers.Http);
        // Telnet to port 1 is expected to fail, which drives the countdown checked below.
        var dead = Add("morto", ConnectionProtocol.Telnet, 1);
        var window = Show();

        Click(window, Row(window, ssh));                              // a double click on the row
        Click(window, Row(window, ssh));
        await Until(() => window.OpenSessionCount == 1, "ssh aberto");
        var sshTab = Assert.IsType<SshTab>(window.ActiveSession);
        // An unknown server key brings up a confirmation owned by the window. Either that happens
        // or the session connects, and any question found is accepted.
        await Until(() => window.OwnedWindows.Any() || sshTab.Status.State == TabState.Connected, "chave do servidor");
        foreach (var question in window.OwnedWindows.OfType<ConfirmWindow>().ToList()) TestVault.Click(question, "ConfirmButton");    // unless known already

        Row(window, telnet).RaiseEvent(new ContextRequestedEventArgs());    // right click, "Ligar"
        window.GetVisualDescendants().OfType<MenuItem>().First(m => m.Header is "Ligar").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // These open directly, without going through the tree.
        foreach (var connection in new[] { vnc, ftp, web }) window.OpenForTests(connection);
        await Until(() => Open(window).All(tab => tab.Status.State == TabState.Connected), "todos ligados");
        Assert.Equal(["ssh", "telnet", "vnc", "ftp", "web"], Open(window).Select(tab => tab.Title));
        Assert.Equal("http://127.0.0.1:8000", Open(window).Last().Status.Message);    // given to the system browser
        // The SSH tab's file panel must list the marker by its full path, showing that SFTP works.
        await Until(() => sshTab.FilesPanel!.EntryList.Items.OfType<RemoteEntry>().Any(e => e.FullPath == _marker), "ficheiros por SFTP");

        window.OpenForTests(dead);
        var deadLabel = Tab(window, dead).GetLogicalDescendants().OfType<TextBlock>().First();
        await Until(() => deadLabel.Text != "morto", "a falha");
        // After the failure the label becomes the name, two spaces and a one-digit count in
        // parentheses.
        Assert.Matches(@"^morto  \(\d\)$", deadLabel.Text);              // counts down, then closes
        // When the countdown ends, only the failed tab closes, leaving five sessions.
        await Until(() => window.OpenSessionCount == 5, "fecho do que falhou", 12);

        // ftp is closed by its × button and vnc by a middle click. web then becomes active, and
        // Ctrl+W closes it.
        Click(window, Tab(window, ftp).GetVisualDescendants().OfType<Button>().Single());    // its ×
        Click(window, Tab(window, vnc), MouseButton.Middle);
        Assert.Equal(web.Name, ((IConnectionTab)window.ActiveSession!).Title);
        window.KeyPress(Key.W, RawInputModifiers.Control, PhysicalKey.W, null);
        Assert.Equal(["ssh", "telnet"], Open(window).Select(tab => tab.Title));

        // "Ver ao lado" moves telnet into the aside strip and shows the splitter.
        Menu(window, Tab(window, telnet), "Ver ao lado").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var host = window.FindControl<Grid>("SessionHost")!;
        var splitter = window.FindControl<GridSplitter>("PaneSplitter")!;
        Assert.True(splitter.IsVisible);
        Assert.Equal("telnet", Assert.IsType<TelnetTab>(SessionPanes.ContentOf((TabStripItem)window.FindControl<TabStrip>("TabsAside")!.SelectedItem!)).Title);
        Drag(window, splitter, new Point(-200, 0));                  // the splitter dragged 200 px left is kept
        var left = _vault.Session.Settings.SessionSplitLeft;
        // The saved fraction is the left column's width over the host width less 6 px, to two
        // decimals. For example, a 1000 px host with a 297 px column gives 297 / 994 ≈ 0.30.
        Assert.Equal(host.ColumnDefinitions[0].ActualWidth / (host.Bounds.Width - 6), left, 0.01);
        // Dragging 200 px left from the middle must leave the fraction in this range.
        Assert.InRange(left, 0.15, 0.4);

        Menu(window, Tab(window, telnet), "Juntar ao painel da esquerda").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.False(splitter.IsVisible);
        // One drag passes over the right half and comes back to the left before release, so it
        // must not split.
        Drag(window, Tab(window, telnet), new Point(400, 300), new Point(-150, 300));    // over the right half and back: one gesture
        Assert.False(splitter.IsVisible);
        // Dropping on the right half splits again and restores the stored fraction as the column's
        // star width.
        Drag(window, Tab(window, telnet), new Point(400, 300));      // dragged onto the right half it splits again, as it was
        Assert.True(splitter.IsVisible);
        Assert.Equal(left, host.ColumnDefinitions[0].Width.Value);
        Assert.Equal(1, window.FindControl<TabStrip>("TabsAside")!.ItemCount);

        // "Fechar todas as sessões" closes every tab in both strips, and the empty state returns.
        Menu(window, Tab(window, ssh), "Fechar todas as sessões").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(0, window.OpenSessionCount);
        Assert.True(window.FindControl<StackPanel>("EmptyState")!.IsVisible);
    }

    [AvaloniaFact]
    public void Console_shortcut_opens_the_shell_and_the_snippets_panel_runs_pastes_and_says_when_there_is_no_console()
    {
        // The shell's own arithmetic turns this command into snippet-42 when it runs, so output
        // can be told apart from pasted text.
        _vault.Session.Document.Snippets.Add(new Snippet { Name = "Eco", Group = "Testes", Command = "echo snippet-$((6*7))" });
        var window = Show();
        var (panel, toggle) = window.SnippetsForTests;
        // The snippets toggle is hidden while no console is open.
        Assert.False(toggle.IsVisible);

        // Ctrl+Shift+T opens a local console.
        window.KeyPress(Key.T, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.T, null);
        var shell = Assert.IsType<LocalShellTab>(window.ActiveSession);
        WaitFor(() => shell.Status.State == TabState.Connected, "consola");
        Assert.True(toggle.IsVisible && panel.IsVisible);           // the panel opens with the first console
        Assert.Equal("Vai para: " + shell.Title, panel.TargetText.Text);

        TestVault.Click(panel, "Executar");
        // Executar sends the command to be run, so its output appears at the start of a new line.
        WaitFor(() => shell.ReadTerminalText().Contains("\nsnippet-42"), "snippet executado");
        TestVault.Click(panel, "Colar");
        // Colar only pastes, so the unexecuted command is left at the end of the terminal text.
        WaitFor(() => shell.ReadTerminalText().TrimEnd().EndsWith("echo snippet-$((6*7))"), "snippet colado");

        window.FindControl<TextBox>("SearchBox")!.Focus();          // outside the session area the shortcut toggles it
        window.KeyPress(Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, null);
        // Ctrl+Shift+S hides the panel, and a second press shows it again.
        Assert.False(panel.IsVisible);
        window.KeyPress(Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, null);
        Assert.True(panel.IsVisible);

        shell.Type("\u0015exit\r");
        WaitFor(() => shell.Status.State != TabState.Connected, "fim da consola");
        Assert.Equal("Abra uma consola, ou uma sessão SSH ou Telnet, para executar os snippets.", panel.TargetText.Text);
        // With no console, every button with the send class is disabled.
        Assert.All(panel.GetLogicalDescendants().OfType<Button>().Where(b => b.Classes.Contains("send")), b => Assert.False(b.IsEnabled));

        TestVault.Click(window, "ConsoleButton");                  // the sidebar's console button opens another
        var second = Assert.IsType<LocalShellTab>(window.ActiveSession);
        WaitFor(() => panel.TargetText.Text == "Vai para: " + second.Title && second.Status.State == TabState.Connected, "nova consola");
        // Once both consoles are closed, the panel and its toggle are hidden.
        window.CloseSession(second);
        window.CloseSession(shell);
        Assert.False(panel.IsVisible || toggle.IsVisible);
    }
}
