/*
 * Stands in as a connection tab for protocols that cannot open here, showing a centred muted
 * message that names the protocol and reporting a fixed Failed status.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using RenveNex.Core.Model;

namespace RenveNex.Desktop.Connections;

public sealed class PendingTab : UserControl, IConnectionTab
{
    public PendingTab(Connection connection)
    {
        Title = connection.Name;
        // Status is set once at construction, so the tab reports Failed from the start and never
        // changes.
        Status = new TabStatus(TabState.Failed, "Ainda não disponível no macOS");
        var text = new TextBlock
        {
            Text = $"As ligações {Label(connection.Protocol)} ainda não abrem nesta versão para macOS.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Classes.Add("muted");
        Content = text;
    }

    public string Title { get; }
    public TabStatus Status { get; }
    /// <summary>
    /// Empty accessors discard every handler, so neither event ever fires, and Close has nothing to
    /// release.
    /// </summary>
    public event Action<TabStatus>? StatusChanged { add { } remove { } }
    public event Action? Ended { add { } remove { } }
    public void Close() { }

    /// <summary>
    /// Any protocol not matched above, RDP included, gets the RDP label.
    /// </summary>
    private static string Label(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Http or ConnectionProtocol.Https => "web",
        ConnectionProtocol.Ftp => "FTP",
        ConnectionProtocol.Vnc => "VNC",
        ConnectionProtocol.Telnet => "Telnet",
        ConnectionProtocol.Ssh => "SSH",
        _ => "RDP"
    };
}
