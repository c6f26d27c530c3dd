using Avalonia.Controls;
using Avalonia.Interactivity;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Core.Web;
using RenveNex.Desktop.Connections.Web;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class ConnectionEditor : Window
{
    private async void FromVault_Click(object? sender, RoutedEventArgs e)
    {
        if (_passwords is not { IsAvailable: true }) return;
        var picked = await _passwords.PickAsync(this);
        if (picked is null) return;

        _connection.Password = picked.Password;
        _filling = true;
        PasswordBox.Text = picked.PlainPassword ?? "";
        _filling = false;
        _showingStored = false;
        UpdatePasswordHint();

        if (IsUnnamed(NameBox.Text ?? "") && !string.IsNullOrWhiteSpace(picked.RecordTitle))
        {
            NameBox.Text = picked.RecordTitle;
            TitleText.Text = picked.RecordTitle;
        }
        if (string.IsNullOrWhiteSpace(UserBox.Text) && !string.IsNullOrWhiteSpace(picked.Username))
            UserBox.Text = picked.Username;
        if (string.IsNullOrWhiteSpace(HostBox.Text) && !string.IsNullOrWhiteSpace(picked.Host))
        {
            HostBox.Text = picked.Host;
            if (picked.Port is { } port) PortBox.Text = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        VaultOriginText.Text = $"Vinda de {picked.Origin}";
        VaultOrigin.IsVisible = true;
    }

    private void Reveal_Click(object? sender, RoutedEventArgs e)
    {
        _revealed = !_revealed;
        SetIcon(RevealIcon, _revealed ? "IconEyeOff" : "IconEye");
        ToolTip.SetTip(RevealButton, _revealed ? "Ocultar palavra-passe" : "Mostrar palavra-passe");

        if (_revealed)
        {
            // What is shown is normally the typed text.  When nothing has been typed and a
            // password is already stored, show that one, so revealing it really does reveal
            // something rather than an empty box.  It is only ever put here; it is not stored again.
            if (string.IsNullOrEmpty(PasswordBox.Text) && _connection.Password is { } stored)
            {
                _filling = true;
                stored.UseChars(chars => PasswordBox.Text = new string(chars));
                _filling = false;
                _showingStored = true;
            }
            PasswordBox.RevealPassword = true;
        }
        else
        {
            PasswordBox.RevealPassword = false;
            // Never leave a stored password sitting in a textbox once it is hidden again.
            if (_showingStored) { _filling = true; PasswordBox.Text = ""; _filling = false; _showingStored = false; }
        }

        UpdatePasswordHint();
        PasswordBox.Focus();
        PasswordBox.CaretIndex = PasswordBox.Text?.Length ?? 0;
    }

    /// <summary>Text the user typed, as opposed to what was put there to show a secret back.</summary>
    private void Password_Changed(object? sender, TextChangingEventArgs e)
    {
        if (!_filling) _showingStored = false;
        if (PasswordHint is not null) UpdatePasswordHint();
    }

    /// <summary>
    /// What is in the box because the user typed it - empty while it is only a display of
    /// the stored password.  Comparing that against the stored one and re-typing it into storage
    /// regardless would rewrite the secret as a managed string on every save.
    /// </summary>
    private string TypedPassword => _showingStored ? "" : PasswordBox.Text ?? "";

    private void UpdatePasswordHint()
    {
        PasswordHint.IsVisible = _connection.Password is not null && string.IsNullOrEmpty(PasswordBox.Text);
    }

    private void KeyReveal_Click(object? sender, RoutedEventArgs e)
    {
        _keyRevealed = !_keyRevealed;
        SetIcon(KeyRevealIcon, _keyRevealed ? "IconEyeOff" : "IconEye");
        ToolTip.SetTip(KeyRevealButton, _keyRevealed ? "Ocultar frase-passe" : "Mostrar frase-passe");

        if (_keyRevealed)
        {
            if (string.IsNullOrEmpty(KeyPassphraseBox.Text) && _connection.Ssh.KeyPassphrase is { } stored)
            {
                _keyFilling = true;
                stored.UseChars(chars => KeyPassphraseBox.Text = new string(chars));
                _keyFilling = false;
                _keyShowingStored = true;
            }
            KeyPassphraseBox.RevealPassword = true;
        }
        else
        {
            KeyPassphraseBox.RevealPassword = false;
            if (_keyShowingStored) { _keyFilling = true; KeyPassphraseBox.Text = ""; _keyFilling = false; _keyShowingStored = false; }
        }

        KeyPassphraseBox.Focus();
    }

    private void KeyPassphrase_Changed(object? sender, TextChangingEventArgs e)
    {
        if (!_keyFilling) _keyShowingStored = false;
    }

    private string TypedPassphrase => _keyShowingStored ? "" : KeyPassphraseBox.Text ?? "";

    private void SetIcon(Avalonia.Controls.Shapes.Path path, string key)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var value)
            && value is Avalonia.Media.Geometry geometry)
            path.Data = geometry;
    }

    private static bool IsUnnamed(string name) => string.IsNullOrWhiteSpace(name) || name.Trim() == "Nova ligação";

    private void FillFolders()
    {
        var items = new List<ComboBoxItem> { new() { Content = "Raiz", Tag = null } };
        foreach (var group in _document.Groups.OrderBy(FolderPath, StringComparer.CurrentCultureIgnoreCase))
            items.Add(new ComboBoxItem { Content = FolderPath(group), Tag = group.Id });
        FolderBox.ItemsSource = items;
        FolderBox.SelectedItem = items.FirstOrDefault(item => item.Tag as Guid? == _connection.GroupId) ?? items[0];
    }

    private string FolderPath(ConnectionGroup group)
    {
        var parts = new List<string> { group.Name };
        var parent = group.ParentId;
        for (var depth = 0; parent is { } id && depth < 16; depth++)
        {
            var found = _document.Groups.FirstOrDefault(candidate => candidate.Id == id);
            if (found is null) break;
            parts.Insert(0, found.Name);
            parent = found.ParentId;
        }
        return string.Join(" / ", parts);
    }

    private async void CopyPassword_Click(object? sender, RoutedEventArgs e)
    {
        var typed = TypedPassword;
        if (typed.Length > 0)
        {
            await ClipboardHelper.CopyTransientAsync(this, typed, _clipboardSeconds);
            return;
        }

        string? plain = null;
        _connection.Password?.UseChars(chars => plain = new string(chars));
        if (plain is not null)
        {
            // The clipboard keeps what it is given and hands it out when pasted (X11): its own copy, not the one wiped here.
            await ClipboardHelper.CopyTransientAsync(this, new string(plain.AsSpan()), _clipboardSeconds);
            TransientString.Wipe(plain);
        }
    }

    private void Test_Changed(object? sender, TextChangingEventArgs e)
    {
        if (!_loading && !_fillingTest) _testTyped = true;
        RefreshTest();
    }

    private void RefreshTest()
    {
        if (TestResult is null) return;
        var host = (TestBox.Text ?? "").Trim();
        if (host.Length == 0) { TestResult.Text = ""; return; }

        // Resolves the rules as they stand now, before this document has been saved, so the line
        // can be checked while a rule is being written.  Both levels, because a shared connection
        // (port 0) answers each of them on its own port.
        var set = new HostOverrideSet(RulesEditor.Read().Item1);
        var secure = set.Resolve(host, 443);
        var plain = set.Resolve(host, 80);

        if (secure is null && plain is null)
        {
            TestResult.Text = $"{host} → sem regra: resolve por DNS como sempre";
            return;
        }

        var parts = new List<string>();
        if (secure is { } s) parts.Add($"{host}:443 → {s.Target}:{s.Port}");
        if (plain is { } p) parts.Add($"{host}:80 → {p.Target}:{p.Port}");
        TestResult.Text = string.Join("   ", parts);
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ErrorText.Text = "Indique um nome."; return; }
        if (string.IsNullOrWhiteSpace(HostBox.Text)) { ErrorText.Text = "Indique um endereço."; return; }

        var web = Chosen() is ConnectionProtocol.Http or ConnectionProtocol.Https;
        var host = HostBox.Text.Trim();
        int port;
        if (web)
        {
            host = WebAddress.Normalise(host);
            if (!WebAddress.TryParse(host, out var address))
            {
                ErrorText.Text = "Indique um endereço web, por exemplo https://servidor.pt.";
                return;
            }
            port = address.Port;
        }
        else
        {
            if (!int.TryParse(PortBox.Text, out port) || port is < 1 or > 65535) { ErrorText.Text = "Indique uma porta válida."; return; }
        }

        // Read before anything is written, so a rule that will not be kept cannot end up
        // half applied to the connection alongside the rest of it.
        var (overrides, rulesError, firstRule) = RulesEditor.Read();
        if (web && rulesError is not null)
        {
            ErrorText.Text = rulesError;
            firstRule?.Focus();
            return;
        }

        _connection.Name = NameBox.Text.Trim();
        _connection.Protocol = Chosen();
        _connection.Port = port;
        _connection.Host = host;
        _connection.Username = (UserBox.Text ?? "").Trim();

        var typed = TypedPassword;
        if (typed.Length > 0)
            _connection.Password = ProtectedSecret.FromChars(typed);
        _connection.GroupId = (FolderBox.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        _connection.Favourite = FavouriteCheck.IsChecked == true;
        _connection.Notes = NotesBox.Text ?? "";
        _connection.Rdp.Width = ParseInt(WidthBox.Text, 1280);
        _connection.Rdp.Height = ParseInt(HeightBox.Text, 800);
        _connection.Rdp.Domain = (DomainBox.Text ?? "").Trim();
        _connection.Rdp.Gateway = (GatewayBox.Text ?? "").Trim();
        _connection.Rdp.RedirectClipboard = ClipboardCheck.IsChecked == true;
        _connection.Rdp.RedirectDrives = DrivesCheck.IsChecked == true;
        _connection.Rdp.RedirectPrinters = PrintersCheck.IsChecked == true;
        _connection.Ssh.AuthMethod = AuthBox.SelectedIndex == 1 ? SshAuthMethod.PrivateKey : SshAuthMethod.Password;
        _connection.Ssh.PrivateKeyPath = (KeyPathBox.Text ?? "").Trim();
        _connection.Ssh.FileBrowser = FileBrowserCheck.IsChecked == true;
        _connection.Vnc.ViewOnly = ViewOnlyCheck.IsChecked == true;
        _connection.Vnc.ScaleToFit = ScaleToFitCheck.IsChecked == true;
        _connection.Vnc.LowColour = LowColourCheck.IsChecked == true;
        _connection.Vnc.Shared = SharedVncCheck.IsChecked == true;
        _connection.Telnet.TerminalType = (TelnetTermBox.Text ?? "").Trim();
        _connection.Telnet.SendCrLf = SendCrLfCheck.IsChecked == true;
        _connection.Ftp.Security = (FtpSecurity)Math.Max(FtpSecurityBox.SelectedIndex, 0);
        _connection.Ftp.DataMode = (FtpDataMode)Math.Max(FtpDataModeBox.SelectedIndex, 0);
        _connection.Ftp.TransferMode = (FtpTransferMode)Math.Max(FtpTransferModeBox.SelectedIndex, 0);
        _connection.Ftp.IgnoreCertificateErrors = FtpIgnoreCertCheck.IsChecked == true;
        _connection.Ftp.TlsResumption = FtpTlsResumeCheck.IsChecked == true;
        _connection.Ftp.RemoteDirectory = (FtpRemoteDirBox.Text ?? "").Trim();
        _connection.Ftp.LocalDirectory = (FtpLocalDirBox.Text ?? "").Trim();
        _connection.Web.Path = (WebPathBox.Text ?? "").Trim();
        _connection.Web.ExternalBrowser = ExternalBrowserCheck.IsChecked == true;
        // Replaced as a whole, and only when they parsed - toggling web off must not strand
        // rules for a protocol that no longer uses them, and nor should a typo erase them.
        if (rulesError is null)
            _connection.Web.Overrides = overrides;
        _connection.Web.Cache = new CacheOptions
        {
            DisableHttpCache = DisableCacheCheck.IsChecked == true,
            NoCacheHeaders = NoCacheHeadersCheck.IsChecked == true,
            BypassServiceWorkers = BypassSwCheck.IsChecked == true,
            BlockPrefetch = BlockPrefetchCheck.IsChecked == true,
            CacheBuster = BusterCheck.IsChecked == true,
            ClearOnNavigate = ClearOnNavigateCheck.IsChecked == true,
            ForgetOnClose = ForgetCheck.IsChecked == true,
        };
        var typedPassphrase = TypedPassphrase;
        if (typedPassphrase.Length > 0)
            _connection.Ssh.KeyPassphrase = ProtectedSecret.FromChars(typedPassphrase);

        _filling = true;
        PasswordBox.Text = "";             // do not keep a plain copy around once the connection is saved
        KeyPassphraseBox.Text = "";        // or the key's own passphrase, now it is stored protected
        _filling = false;
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    private static int ParseInt(string value, int fallback)
        => int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
}
