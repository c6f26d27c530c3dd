/*
 * Runs TelnetTab against the loopback telnet server. Open builds a connection with the chosen
 * terminal type and passes the tab to Show, which returns once the tab is no longer connecting.
 * One test logs in, checks TERM and stty size before and after the window is narrowed, and exits.
 * The other connects to the next port up and checks the refusal banner.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Telnet;
using RenveNex.Tests.Terminal;

namespace RenveNex.Tests.Telnet;

public class TelnetTabTests : TerminalTesting
{
    static (Window, TelnetTab) Open(int port, string terminalType = "xterm-256color")
    {
        // Reset before the terminal is created, since each headless test has its own font manager.
        FreshFont();
        var connection = new Connection { Name = "telnet", Protocol = ConnectionProtocol.Telnet, Host = TestServers.Host, Port = port };
        connection.Telnet.TerminalType = terminalType;
        var tab = new TelnetTab(connection);
        return (Show(tab), tab);
    }

    [AvaloniaFact]
    public void Logs_in_reports_the_terminal_type_and_size_follows_a_resize_and_ends_on_logout()
    {
        var (window, tab) = Open(TestServers.Telnet, "vt220");
        Assert.Equal(TabState.Connected, tab.Status.State);
        // The tab's own connected line must appear, and the server's login prompt must be the last
        // text on screen. The wait allows 30 seconds.
        WaitFor(() => tab.ReadTerminalText().Contains($"Ligado a {TestServers.Host}:{TestServers.Telnet}.") && tab.ReadTerminalText().TrimEnd().EndsWith("login:"), "login", 30);
        tab.Type(TestServers.User + "\r");
        WaitFor(() => tab.ReadTerminalText().TrimEnd().EndsWith("Password:"), "senha");
        tab.Type(TestServers.Password + "\r");
        WaitFor(() => tab.ReadTerminalText().TrimEnd().EndsWith('$'), "prompt", 30);

        var (columns, rows) = tab.Terminal.CharacterGrid();
        tab.Type("echo $TERM; stty size\r");
        // echo and stty answer on separate lines: the type sent during negotiation, then rows and
        // columns.
        WaitFor(() => tab.ReadTerminalText().Contains($"vt220\n{rows} {columns}\n"), "tipo e tamanho");
        window.Width = 500;
        WaitFor(() => tab.Terminal.CharacterGrid().Columns < columns, "novo tamanho");
        tab.Type("stty size\r");
        // The row count is unchanged and the column count comes from the new grid, so the resize
        // must have reached the server.
        WaitFor(() => tab.ReadTerminalText().Contains($"\n{rows} {tab.Terminal.CharacterGrid().Columns}\n"), "novo tamanho no servidor");

        Exit(tab);
    }

    [AvaloniaFact]
    public void A_port_with_nothing_listening_says_the_server_refused()
    {
        // Relies on nothing listening on the port just above the telnet server's.
        var (_, tab) = Open(TestServers.Telnet + 1);
        Assert.Equal(TabState.Failed, tab.Status.State);
        Assert.True(tab.Banner.IsVisible);
        Assert.Equal("Falha na ligação: o servidor recusou a ligação — o serviço Telnet pode estar desligado.", tab.BannerText.Text);
    }
}
