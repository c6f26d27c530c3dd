using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections.Web;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

/// <summary>
/// Guided connection sheet: one friendly form per protocol instead of a
/// raw key=value field. Layout lives in ConnectionEditor.axaml.
/// </summary>
public partial class ConnectionEditor : Window
{
    private readonly Connection _connection;
    private readonly VaultDocument _document;
    private readonly IPasswordSource? _passwords;

    /// <summary>
    /// Seconds the fill-from-vault value may rest on the clipboard before
    /// it is cleared again.
    /// </summary>
    private readonly int _clipboardSeconds;

    private bool _loading;

    // Whether the visible password is plain text, and whether the field
    // holds a display string for a stored secret rather than the secret.
    private bool _revealed;
    private bool _showingStored;

    // True while the password field is being filled by the program rather
    // than by the user.
    private bool _filling;

    // The same state for the key passphrase.
    private bool _keyRevealed;
    private bool _keyShowingStored;
    private bool _keyFilling;

    // The same for the web login test box.
    private bool _testTyped;
    private bool _fillingTest;

    /// <summary>Parameterless constructor for the XAML loader and the design previewer.</summary>
    public ConnectionEditor()
        : this(new Connection { Name = "Nova ligação" }, new VaultDocument(), null)
    {
    }

    public ConnectionEditor(Connection connection, VaultDocument document,
                            IPasswordSource? passwords = null, int clipboardSeconds = 30)
    {
        InitializeComponent();
        _connection = connection;
        _document = document;
        _passwords = passwords;
        _clipboardSeconds = clipboardSeconds;
        TitleText.Text = IsUnnamed(connection.Name) ? "Nova ligação" : connection.Name;
        Load();
    }

    public static async Task<bool> EditAsync(Window owner, Connection connection,
        VaultDocument document, IPasswordSource? passwords = null,
        int clipboardSeconds = 30)
    {
        var dlg = new ConnectionEditor(connection, document, passwords, clipboardSeconds);
        return await dlg.ShowDialog<bool>(owner);
    }

    private void Load()
    {
        _loading = true;   // programmatic fills must not count as manual edits

        NameBox.Text = _connection.Name;
        SelectProtocol(_connection.Protocol);
        PortBox.Text = _connection.Port.ToString(CultureInfo.InvariantCulture);
        // A web location is shown as its origin; one with no host yet gets
        // just the scheme to type after.
        HostBox.Text = _connection.IsWeb
            ? (_connection.Host.Trim().Length > 0 ? WebAddress.BaseUrl(_connection) : "https://")
            : _connection.Host;
        UserBox.Text = _connection.Username;
        // Only offered when a vault is there to fill from.
        VaultButton.IsVisible = _passwords is { IsAvailable: true };

        WidthBox.Text = _connection.Rdp.Width.ToString(CultureInfo.InvariantCulture);
        HeightBox.Text = _connection.Rdp.Height.ToString(CultureInfo.InvariantCulture);
        DomainBox.Text = _connection.Rdp.Domain;
        GatewayBox.Text = _connection.Rdp.Gateway;
        ClipboardCheck.IsChecked = _connection.Rdp.RedirectClipboard;
        DrivesCheck.IsChecked = _connection.Rdp.RedirectDrives;
        PrintersCheck.IsChecked = _connection.Rdp.RedirectPrinters;

        AuthBox.SelectedIndex = _connection.Ssh.AuthMethod == SshAuthMethod.PrivateKey ? 1 : 0;
        KeyPathBox.Text = _connection.Ssh.PrivateKeyPath;
        FileBrowserCheck.IsChecked = _connection.Ssh.FileBrowser;

        ViewOnlyCheck.IsChecked = _connection.Vnc.ViewOnly;
        ScaleToFitCheck.IsChecked = _connection.Vnc.ScaleToFit;
        LowColourCheck.IsChecked = _connection.Vnc.LowColour;
        SharedVncCheck.IsChecked = _connection.Vnc.Shared;

        TelnetTermBox.Text = _connection.Telnet.TerminalType;
        SendCrLfCheck.IsChecked = _connection.Telnet.SendCrLf;

        FtpSecurityBox.SelectedIndex = (int)_connection.Ftp.Security;
        FtpDataModeBox.SelectedIndex = (int)_connection.Ftp.DataMode;
        FtpTransferModeBox.SelectedIndex = (int)_connection.Ftp.TransferMode;
        FtpIgnoreCertCheck.IsChecked = _connection.Ftp.IgnoreCertificateErrors;
        FtpTlsResumeCheck.IsChecked = _connection.Ftp.TlsResumption;
        FtpRemoteDirBox.Text = _connection.Ftp.RemoteDirectory;
        FtpLocalDirBox.Text = _connection.Ftp.LocalDirectory;
        WebPathBox.Text = _connection.Web.Path;
        ExternalBrowserCheck.IsChecked = _connection.Web.ExternalBrowser;
        // The secret is never loaded here.

        RulesEditor.Load(_connection.Web.Overrides);
        RulesEditor.Changed += RefreshTest;

        DisableCacheCheck.IsChecked = _connection.Web.Cache.DisableHttpCache;
        NoCacheHeadersCheck.IsChecked = _connection.Web.Cache.NoCacheHeaders;
        BypassSwCheck.IsChecked = _connection.Web.Cache.BypassServiceWorkers;
        BlockPrefetchCheck.IsChecked = _connection.Web.Cache.BlockPrefetch;
        BusterCheck.IsChecked = _connection.Web.Cache.CacheBuster;
        ClearOnNavigateCheck.IsChecked = _connection.Web.Cache.ClearOnNavigate;
        ForgetCheck.IsChecked = _connection.Web.Cache.ForgetOnClose;

        // The test box starts out as the host name of the address.
        TestBox.Text = WebAddress.HostNameOf(HostBox.Text ?? "");

        FillFolders();
        FavouriteCheck.IsChecked = _connection.Favourite;
        NotesBox.Text = _connection.Notes;

        _loading = false;
        UpdateProtocolPanels();
        UpdateAuthPanel();
        UpdatePasswordHint();
    }

    private void Name_Changed(object? sender, TextChangedEventArgs e)
    {
        if (!_loading)
            TitleText.Text = IsUnnamed(NameBox.Text ?? "") ? "Nova ligação" : NameBox.Text.Trim();
    }

    private void Protocol_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || PortBox == null)
            return;
        // Follow the well-known port only while the user has not typed a
        // custom one in.
        if (int.TryParse(PortBox.Text, out var port) && ProtocolDefaults.IsWellKnown(port))
            PortBox.Text = ProtocolDefaults.Port(Chosen()).ToString(CultureInfo.InvariantCulture);

        var web = Chosen() == ConnectionProtocol.Http;
        var host = (HostBox.Text ?? "").Trim();
        // An empty web host gets its scheme seeded; switching to a non-web
        // protocol drops a bare seed again.
        if (web && host.Length == 0)
        {
            HostBox.Text = "https://";
            HostBox.CaretIndex = HostBox.Text.Length;
        }
        else if ((!web) && (host == "https://" || host == "http://"))
        {
            HostBox.Text = "";
        }
        UpdateProtocolPanels();
    }

    private ConnectionProtocol Chosen()
    {
        var i = ProtocolBox.SelectedIndex;
        return i >= 0 && i < Protocols.Length ? Protocols[i] : ConnectionProtocol.Rdp;
    }

    private void SelectProtocol(ConnectionProtocol protocol)
    {
        var index = Array.IndexOf(Protocols,
            protocol == ConnectionProtocol.Https ? ConnectionProtocol.Http : protocol);
        ProtocolBox.SelectedIndex = Math.Max(index, 0);
    }

    private void UpdateProtocolPanels()
    {
        var p = Chosen();
        var web = p is ConnectionProtocol.Http or ConnectionProtocol.Https;
        RdpPanel.IsVisible = p == ConnectionProtocol.Rdp;
        SshPanel.IsVisible = p == ConnectionProtocol.Ssh;
        VncPanel.IsVisible = p == ConnectionProtocol.Vnc;
        TelnetPanel.IsVisible = p == ConnectionProtocol.Telnet;
        // A web connection has no username or port of its own, so those
        // boxes disappear rather than sit there greyed out.
        WebPanel.IsVisible = web;
        WebRulesPanel.IsVisible = web;
        WebCachePanel.IsVisible = web;
        FtpPanel.IsVisible = p == ConnectionProtocol.Ftp;
        UpdateFtpWarning();
        PortPanel.IsVisible = !web;
        ProtocolRow.ColumnDefinitions[1].Width = web ? new GridLength(0) : new GridLength(110);
        ProtocolPanel.Margin = web ? new Avalonia.Thickness(0) : new Avalonia.Thickness(0, 0, 10, 0);
        // RDP / SSH / telnet take a username; a VNC password is a bare
        // secret. Ignored for a web connection, which never sends one.
        UserBox.IsEnabled = p != ConnectionProtocol.Vnc && !web;
        var icon = SidebarNode.IconKey(p);
        if (this.TryFindResource(icon, ActualThemeVariant, out var icRes)
            && icRes is Geometry icGeo)
            HeaderIcon.Data = icGeo;
    }

    private void Port_Changed(object? sender, TextChangedEventArgs e)
    {
        if (!_loading && FtpSecurityWarning != null)
            UpdateFtpWarning();
    }

    private void Host_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_loading || TestBox == null) return;
        // Keep the test box following the host for as long as it has not been
        // typed in.
        if (Chosen() == ConnectionProtocol.Http && !_testTyped)
        {
            _fillingTest = true;
            TestBox.Text = WebAddress.HostNameOf(HostBox.Text ?? "");
            _fillingTest = false;
        }
    }

    private void FtpSecurity_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || PortBox == null) return;
        var security = (FtpSecurity)Math.Max(FtpSecurityBox.SelectedIndex, 0);
        // Follow the default port only while it is one of FTP's two standard ones.
        if (int.TryParse(PortBox.Text, out var port)
            && (port == 21 || port == 990))
            PortBox.Text = ProtocolDefaults.FtpPort(security).ToString(CultureInfo.InvariantCulture);
        UpdateFtpWarning();
    }

    // Two different situations, deliberately said differently.
    private void UpdateFtpWarning()
    {
        var security = (FtpSecurity)Math.Max(FtpSecurityBox.SelectedIndex, 0);
        int.TryParse(PortBox.Text, out var port);

        if (security == FtpSecurity.None)
        {
            FtpSecurityWarning.Text =
                "Sem TLS, o utilizador e a palavra-passe atravessam a rede legíveis por quem estiver pelo caminho.";
            FtpSecurityWarning.IsVisible = true;
        }
        else if (security == FtpSecurity.Auto
                 && port == ProtocolDefaults.FtpPort(FtpSecurity.Implicit))
        {
            FtpSecurityWarning.Text =
                $"O porto {port} é o do FTPS implícito, mas a protecção está em " +
                "automático. Nesse modo o cliente experimenta as combinações uma a uma, e as que não servem " +
                "só desistem ao fim do tempo limite — a ligação parece pendurada em vez de mal configurada. " +
                "Escolha \"FTPS implícito\".";
            FtpSecurityWarning.IsVisible = true;
        }
        else
        {
            FtpSecurityWarning.IsVisible = false;
        }
    }

    private void Auth_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (KeyPanel != null) UpdateAuthPanel();
    }

    private void UpdateAuthPanel()
    {
        KeyPanel.IsVisible = AuthBox.SelectedIndex == 1;
    }
}
