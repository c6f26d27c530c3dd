/*
 * Holds the bindable state of one sidebar row. Rows are created only through the Section, Folder
 * and For factories, because the constructor is private and the descriptive properties are
 * init-only. The row's kind follows from what was set: a Group makes a folder, a Connection makes
 * a connection, IsSection makes a header, and Tag gives the template key. Only IsExpanded, IsLive
 * and IsLit change afterwards; their setters ignore equal values and announce the property plus
 * any computed properties that read it. Icons and brushes are looked up in the running
 * Application's resources for its current theme variant on every read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections.Web;

namespace RenveNex.Desktop.Views;

/// <summary>
/// Uma linha da barra lateral: um título de secção, uma pasta ou uma ligação, como o modelo da
/// árvore (MainWindow.BuildTreeItem) a desenha.
/// </summary>
public sealed class SidebarNode : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _isLive;
    private bool _isLit;

    private SidebarNode(string name) => Name = name;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Quando o utilizador abre ou fecha a linha.</summary>
    public event Action<SidebarNode, bool>? Expanded;

    public string Name { get; }
    public ObservableCollection<SidebarNode> Children { get; } = [];
    public string Tag { get; private init; } = "";

    public bool IsSection { get; private init; }
    public bool IsFolder => Group is not null;
    public bool IsConnection => Connection is not null;
    public string SectionKey { get; private init; } = "";
    public ConnectionGroup? Group { get; private init; }
    public Connection? Connection { get; private init; }

    // Secção
    public string? SectionActionText { get; private init; }
    public string? SectionActionTooltip { get; private init; }
    public Action? Action { get; private init; }
    public bool HasSectionAction => Action is not null;

    // Pasta
    public int ChildCount { get; private init; }
    public bool HasChildren => ChildCount > 0;
    public string? CountTooltip { get; private init; }
    public Geometry? FolderIcon => IsFolder ? Resource("IconFolder") as Geometry : null;
    /// <summary>
    /// Picked on each read from IsLit (Accent when lit, TreeMuted otherwise), which is why the
    /// IsLit setter also raises FolderIconBrush.
    /// </summary>
    public IBrush? FolderIconBrush => Resource(IsLit ? "Accent" : "TreeMuted") as IBrush;

    // Ligação
    public Geometry? Icon { get; private init; }
    public IBrush? IconBackground => IsConnection ? Resource("AccentSoft") as IBrush : null;
    public IBrush? IconForeground => IsConnection ? Resource("Accent") as IBrush : null;
    public bool HasFolder { get; private init; }
    public string? FolderPath { get; private init; }
    public bool IsFavorite => Connection?.Favourite == true;
    public string? Protocol { get; private init; }
    public bool HasProtocol => !string.IsNullOrEmpty(Protocol);
    public string? ProtocolTooltip { get; private init; }
    public string? ToolTip { get; private init; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Writing the current value is a no-op, so a binding that echoes it back raises
            // neither PropertyChanged nor Expanded.
            if (_isExpanded == value) return;
            _isExpanded = value;
            Changed(nameof(IsExpanded));
            // Fires only on real changes after creation. The factories set the backing field
            // directly, so building an already expanded row raises nothing.
            Expanded?.Invoke(this, value);
        }
    }

    /// <summary>Há uma sessão ligada desta ligação; o modelo mostra-o como <see cref="IsConnected"/>.</summary>
    public bool IsLive
    {
        get => _isLive;
        set
        {
            if (_isLive == value) return;
            _isLive = value;
            Changed(nameof(IsLive));
            // IsConnected only mirrors IsLive, so both names are raised; otherwise anything bound
            // to IsConnected would not update.
            Changed(nameof(IsConnected));
        }
    }

    public bool IsConnected => IsLive;

    /// <summary>A pasta está no caminho da ligação seleccionada.</summary>
    public bool IsLit
    {
        get => _isLit;
        set
        {
            if (_isLit == value) return;
            _isLit = value;
            Changed(nameof(IsLit));
            Changed(nameof(FolderIconBrush));
        }
    }

    /// <summary>
    /// Upper-cases the name with Portuguese casing rules, so "Favoritos" becomes "FAVORITOS".
    /// HasSectionAction depends on action alone, whatever actionText holds.
    /// </summary>
    public static SidebarNode Section(string name, string key, bool expanded,
        string? actionText = null, string? actionTooltip = null, Action? action = null)
        => new(name.ToUpper(CultureInfo.GetCultureInfo("pt-PT")))
        {
            IsSection = true,
            SectionKey = key,
            Tag = "section",
            _isExpanded = expanded,
            SectionActionText = actionText,
            SectionActionTooltip = actionTooltip,
            Action = action,
        };

    /// <summary>
    /// count covers the folder and its subfolders as the caller counted them. Only 1 takes the
    /// singular, so 0 gives "0 ligações nesta pasta e nas subpastas" while HasChildren is false.
    /// </summary>
    public static SidebarNode Folder(ConnectionGroup group, int count, bool expanded)
        => new(group.Name)
        {
            Group = group,
            Tag = "folder",
            _isExpanded = expanded,
            ChildCount = count,
            CountTooltip = count == 1 ? "1 ligação nesta pasta e nas subpastas" : $"{count} ligações nesta pasta e nas subpastas",
        };

    /// <param name="folderPath">A pasta onde a ligação está, nas listas que não são a árvore.</param>
    /// <param name="showLastOpened">Mostra há quanto tempo foi aberta, em vez do protocolo.</param>
    public static SidebarNode For(Connection connection, string folderPath = "", bool showLastOpened = false)
    {
        var label = ProtocolLabel(connection.Protocol);
        var host = connection.Host?.Trim();
        // O anfitrião, ou o protocolo quando o nome já diz o anfitrião.
        var kind = string.IsNullOrEmpty(host) || string.Equals(host, connection.Name?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? label
            : host;
        // Null unless asked for, and also null for a connection never opened; in either case
        // Protocol falls back to the label and ProtocolTooltip stays null.
        var opened = showLastOpened ? connection.LastConnectedUtc : null;
        // A null name becomes empty. Example: name "web01", host "db01" and folderPath "Clientes"
        // give FolderPath "Clientes · db01". With host " WEB01" the trimmed host equals the name
        // ignoring case, so kind is the label and FolderPath is "Clientes · SSH" for an SSH
        // connection. An empty folderPath leaves FolderPath as kind alone and HasFolder false. The
        // tooltip shows the built URL for web connections and the untrimmed Host:Port otherwise.
        return new SidebarNode(connection.Name ?? "")
        {
            Connection = connection,
            Tag = "connection",
            Icon = Resource(IconKey(connection.Protocol)) as Geometry,
            HasFolder = folderPath.Length > 0,
            FolderPath = folderPath.Length > 0 ? folderPath + " · " + kind : kind,
            Protocol = opened is { } when ? ShortAge(when) : label,
            ProtocolTooltip = opened is { } at ? "Última ligação: " + DescribeAge(at) : null,
            ToolTip = connection.IsWeb
                ? $"{connection.Name}\n{label} · {WebAddress.BuildUrl(connection)}"
                : $"{connection.Name}\n{label} · {connection.Host}:{connection.Port}",
        };
    }

    /// <summary>
    /// Every value not listed falls through to RDP.
    /// </summary>
    public static string ProtocolLabel(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh => "SSH",
        ConnectionProtocol.Vnc => "VNC",
        ConnectionProtocol.Telnet => "Telnet",
        ConnectionProtocol.Http => "HTTP",
        ConnectionProtocol.Https => "HTTPS",
        ConnectionProtocol.Ftp => "FTP",
        _ => "RDP",
    };

    /// <summary>The resource key of the protocol's icon, in the tree and in the editor's header.</summary>
    public static string IconKey(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh or ConnectionProtocol.Telnet => "IconTerminal",
        ConnectionProtocol.Http or ConnectionProtocol.Https => "IconGlobe",
        ConnectionProtocol.Ftp => "IconTransfer",
        _ => "IconMonitor",
    };

    /// <summary>
    /// Long form for the tooltip. Each step truncates, so 90 minutes gives "há 1 h" and 36 hours
    /// gives "ontem"; from 30 days on it shows the local date with Portuguese month names. A future
    /// moment has a negative age and gives "agora mesmo".
    /// </summary>
    private static string DescribeAge(DateTimeOffset moment)
    {
        var age = DateTimeOffset.UtcNow - moment;
        if (age < TimeSpan.FromMinutes(1)) return "agora mesmo";
        if (age < TimeSpan.FromHours(1)) return $"há {(int)age.TotalMinutes} min";
        if (age < TimeSpan.FromDays(1)) return $"há {(int)age.TotalHours} h";
        if (age < TimeSpan.FromDays(2)) return "ontem";
        if (age < TimeSpan.FromDays(30)) return $"há {(int)age.TotalDays} dias";
        return moment.ToLocalTime().ToString("d MMM yyyy", CultureInfo.GetCultureInfo("pt-PT"));
    }

    /// <summary>
    /// Uses the same thresholds as DescribeAge in a shorter form for the row itself. Past 30 days
    /// the year is dropped only when the local date falls in the current year.
    /// </summary>
    private static string ShortAge(DateTimeOffset moment)
    {
        var age = DateTimeOffset.UtcNow - moment;
        if (age < TimeSpan.FromMinutes(1)) return "agora";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} h";
        if (age < TimeSpan.FromDays(2)) return "ontem";
        if (age < TimeSpan.FromDays(30)) return $"{(int)age.TotalDays} dias";
        var local = moment.ToLocalTime();
        return local.ToString(local.Year == DateTimeOffset.Now.Year ? "d MMM" : "MMM yyyy", CultureInfo.GetCultureInfo("pt-PT"));
    }

    /// <summary>
    /// Null when no Application is running or the key is not found for the current theme variant.
    /// Callers cast with as, so a resource of another type also ends up null.
    /// </summary>
    private static object? Resource(string key)
        => Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value : null;

    private void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>As partes do cabeçalho de um separador que mudam depois de criado.</summary>
internal sealed record TabParts(Avalonia.Controls.TextBlock Label, Avalonia.Controls.Shapes.Ellipse? Dot, string Title);
