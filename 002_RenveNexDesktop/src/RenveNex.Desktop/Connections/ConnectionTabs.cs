using Avalonia.Controls;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections.Ftp;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Connections.Telnet;
using RenveNex.Desktop.Connections.Vnc;
using RenveNex.Desktop.Connections.Web;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// Picks the tab that serves a connection's protocol.
/// </summary>
public static class ConnectionTabs
{
    /// <summary>
    /// Every protocol yields a tab; one without a dedicated tab falls through to PendingTab rather
    /// than throwing.
    /// </summary>
    public static UserControl Create(Connection connection, TabServices services)
    {
        // Http and Https both go through BrowserTab.Open, which takes the whole services object
        // instead of the password.
        return connection.Protocol switch
        {
            ConnectionProtocol.Ssh => WithFiles(
                new SshTab(connection, connection.Password, services.KnownHosts, services.Session.Settings), connection, services),
            ConnectionProtocol.Rdp => new RdpTab(connection, connection.Password, services),
            ConnectionProtocol.Telnet => new TelnetTab(connection),
            ConnectionProtocol.Ftp => new FtpTab(connection, connection.Password, services.Session.Settings),
            ConnectionProtocol.Http => BrowserTab.Open(connection, services),
            ConnectionProtocol.Https => BrowserTab.Open(connection, services),
            ConnectionProtocol.Vnc => new VncTab(connection, connection.Password),
            _ => new PendingTab(connection),
        };
    }

    /// <summary>
    /// Attaches a files pane to a terminal, backed by an SFTP session to the
    /// same host.
    ///
    /// The pane stays hidden until the user asks for it, so a server without
    /// SFTP does not stand in the way of a working shell.
    /// </summary>
    private static SshTab WithFiles(SshTab tab, Connection connection, TabServices services)
    {
        // The SFTP panel is built here but not connected. It checks host keys trust-on-first-use
        // against the same KnownHosts the terminal uses.
        var files = new SftpPanel(connection, connection.Password,
            services.Session.Settings,
            SftpLogin.TrustOnFirstUse(services.KnownHosts, connection.Host))
        {
            IsVisible = false,
        };
        tab.FilesPanel = files;
        // Asking for files only reveals the panel, and the returned task is already complete.
        tab.ConnectFiles = () =>
        {
            files.IsVisible = true;
            return Task.CompletedTask;
        };
        return tab;
    }
}
