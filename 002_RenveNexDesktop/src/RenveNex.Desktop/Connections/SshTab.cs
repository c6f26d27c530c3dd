using System.IO;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RenveNex.Desktop.Connections;

/// <summary>A tab hosting an interactive SSH shell rendered by the native terminal.</summary>
public partial class SshTab : UserControl, IConnectionTab, ITerminalSession
{
    readonly Connection _connection;
    readonly ProtectedSecret? _password;
    readonly AppSettings _settings;
    readonly List<byte[]> _revealedBuffers = new();
    readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    SshClient? _client;
    ShellStream? _shell;
    CancellationTokenSource? _readCancellation;
    readonly KnownHosts _knownHosts;
    bool _filesOpen;
    ColumnDefinition FilesColumn => Layout.ColumnDefinitions[0];
    ColumnDefinition SplitterColumn => Layout.ColumnDefinitions[1];

    /// <summary>The files pane for the same host, shown in the files column.</summary>
    public SftpPanel? FilesPanel
    {
        get => Files.Content as SftpPanel;
        set => Files.Content = value;
    }

    /// <summary>Connects the files pane; called by the files toggle, and at start when <c>Ssh.FileBrowser</c> is on.</summary>
    public Func<Task>? ConnectFiles { get; set; }

    public SshTab(Connection connection, ProtectedSecret? password, KnownHosts knownHosts, AppSettings? settings = null)
    {
        InitializeComponent();
        _connection = connection;
        _password = password;
        _knownHosts = knownHosts;
        _settings = settings ?? new AppSettings();
        Terminal.DataEntered += OnDataEntered;

        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.F && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Alt))
            {
                e.Handled = true;
                ToggleFiles();
            }
        }, RoutingStrategies.Tunnel);

        Loaded += (_, _) =>
        {
            if (_started) return;
            _started = true;
            _ = ConnectAsync();
        };
    }

    // Set on the first Loaded, so a later Loaded does not connect again.
    bool _started;

    public string Title => _connection.Name;
    public string Protocol => "SSH";

    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar");
    public event Action<TabStatus>? StatusChanged;
    public event Action? CloseRequested;
    public event Action? Ended;

    void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(_connection.Username))
        {
            ShowBanner("Falta o utilizador. Edite a ligação e preencha o campo \"Utilizador\" com o utilizador SSH do servidor (por exemplo root).");
            return;
        }

        try
        {
            var info = BuildConnectionInfo(_revealedBuffers);
            _client = new SshClient(info) { KeepAliveInterval = SshKeepAlive.Interval(_connection.Ssh) };
            _client.HostKeyReceived += OnHostKeyReceived;
            await Task.Run(() => _client.Connect());

            var (cols, rows) = Terminal.CharacterGrid();
            _shell = _client.CreateShellStream(_connection.Ssh.TerminalType, (uint)cols, (uint)rows, 800, 600, 4096);
            Terminal.GridChanged += OnGridChanged;
            _shell.Closed += (_, _) => Dispatcher.UIThread.Post(OnRemoteClosed);
            _client.ErrorOccurred += (_, _) => Dispatcher.UIThread.Post(OnRemoteClosed);

            StartReading();
            Terminal.AppendOutput($"Ligado a {_connection.Host}.\r\n");
            SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{_connection.Port} como {_connection.Username}");
        }
        catch (Exception exception)
        {
            ShowBanner($"Falha na ligação: {Describe(exception)}");
            return;
        }
        finally
        {
            WipeRevealedBuffers();
        }

        if (_connection.Ssh.FileBrowser)
        {
            SetFilesOpen(true);
            if (ConnectFiles is not null) await ConnectFiles();
        }
    }

    /// <summary>
    /// The connection details: the private key when one is configured and present, the password
    /// otherwise. Revealed password buffers are added to <paramref name="revealed"/> for wiping.
    /// </summary>
    ConnectionInfo BuildConnectionInfo(List<byte[]> revealed)
    {
        var port = _connection.Port <= 0 ? 22 : _connection.Port;

        var methods = new List<AuthenticationMethod>();
        if (_connection.Ssh.AuthMethod == SshAuthMethod.PrivateKey
            && File.Exists(_connection.Ssh.PrivateKeyPath))
        {
            methods.Add(new PrivateKeyAuthenticationMethod(_connection.Username, LoadPrivateKey()));
        }
        else
        {
            var buffer = _password?.RevealUtf8() ?? Array.Empty<byte>();
            revealed.Add(buffer);
            methods.Add(new PasswordAuthenticationMethod(_connection.Username, buffer));
        }

        return new ConnectionInfo(_connection.Host, port, _connection.Username, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    static string Describe(Exception exception)
    {
        var message = exception.Message ?? "";

        if (message.Contains("encrypted but passphrase is empty", StringComparison.OrdinalIgnoreCase))
            return "A chave privada está cifrada. Preencha a frase-passe da chave na ligação.";

        if (message.Contains("random check bytes", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Invalid passphrase", StringComparison.OrdinalIgnoreCase))
            return "Não foi possível decifrar a chave privada. Confirme a frase-passe; se estiver "
                 + "correcta, a chave pode usar uma cifra que este cliente não suporta.";

        if (exception is SshAuthenticationException)
            return "Autenticação recusada. Verifique o utilizador e, conforme o método, a palavra-passe "
                 + "ou se a chave pública está autorizada no servidor.";

        return message;
    }

    /// <summary>The key file, unlocked with the saved passphrase when there is one.</summary>
    PrivateKeyFile LoadPrivateKey()
    {
        var path = _connection.Ssh.PrivateKeyPath;
        var secret = _connection.Ssh.KeyPassphrase;
        if (secret is null) return new PrivateKeyFile(path);

        // The passphrase is materialised briefly as a string only because the SSH library's API
        // needs one; the string only lives inside TransientString.Use.
        return secret.UseChars(characters =>
        {
            PrivateKeyFile? key = null;
            TransientString.Use(characters, value => key = new PrivateKeyFile(path, value));
            return key!;
        });
    }

    void WipeRevealedBuffers()
    {
        foreach (var buffer in _revealedBuffers)
            CryptographicOperations.ZeroMemory(buffer);
        _revealedBuffers.Clear();
    }

    void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        var fingerprint = e.FingerPrintSHA256 ?? Convert.ToHexStringLower(e.FingerPrint);

        var decision = _knownHosts.Evaluate(_connection.Host, fingerprint);
        e.CanTrust = decision switch
        {
            KnownHostDecision.Known => true,

            // Trust-on-first-use, as in every interactive SSH client. The prompt names the
            // fingerprint so the user can verify it out of band; the app stores nothing implicitly.
            // The wording differs between first contact (a question) and a changed key (a warning),
            // which deserves a louder presentation.
            KnownHostDecision.Unknown => Dispatcher.UIThread.InvokeAsync(() => PromptTrust(fingerprint, changed: false)).GetAwaiter().GetResult(),

            _ => Dispatcher.UIThread.InvokeAsync(() => PromptTrust(fingerprint, changed: true)).GetAwaiter().GetResult(),
        };

        if (e.CanTrust && decision != KnownHostDecision.Known)
            _knownHosts.Trust(_connection.Host, fingerprint);
    }

    /// <summary>Asks the user whether to trust the server's host key.</summary>
    async Task<bool> PromptTrust(string fingerprint, bool changed)
    {
        if (HostKeyAutoTrust.Enabled) return true;

        var message = changed
            ? $"AVISO: a chave do servidor {_connection.Host} MUDOU. Impressão digital: {fingerprint}. "
              + "Pode indicar um ataque man-in-the-middle. Confiar mesmo assim?"
            : $"Não é possível confirmar a autenticidade de {_connection.Host}. Impressão digital "
              + $"(SHA-256): {fingerprint}. Confiar neste servidor e continuar?";

        var owner = (Window)TopLevel.GetTopLevel(this)!;
        return changed
            ? await ConfirmWindow.AskDeleteAsync(owner, "Chave do servidor mudou", message, "Confiar mesmo assim")
            : await ConfirmWindow.AskAsync(owner, "Chave do servidor", message, "Confiar e continuar", "IconShield");
    }

    void StartReading()
    {
        _readCancellation = new CancellationTokenSource();
        var token = _readCancellation.Token;

        _ = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            while (!token.IsCancellationRequested && _shell is not null)
            {
                try
                {
                    var count = _shell.Read(buffer, 0, buffer.Length);
                    if (count > 0)
                    {
                        // One decoder across reads: a multi-byte character split over a boundary must
                        // not turn into replacement characters.
                        var chars = new char[_decoder.GetCharCount(buffer, 0, count)];
                        var produced = _decoder.GetChars(buffer, 0, count, chars, 0);
                        if (produced > 0) Terminal.AppendOutput(new string(chars, 0, produced));
                    }
                    else
                    {
                        // Distinguish "nothing to read yet" from "the server closed its end". The
                        // latter returns zero immediately, forever.
                        var client = _client;
                        if (client is not null && !client.IsConnected)
                        {
                            Dispatcher.UIThread.Post(OnRemoteClosed);
                            break;
                        }
                        await Task.Delay(20, token);
                    }
                }
                catch (Exception)
                {
                    break;
                }
            }
        }, token);
    }

    void OnGridChanged(int columns, int rows)
    {
        // 0×0 is how the control reports "not yet measured": applying it would make the server reflow
        // the screen to a single cell for the rest of the session.
        if (columns <= 0 || rows <= 0) return;
        try
        {
            _shell?.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
        }
        catch (Exception)
        {
            // Resizing the terminal is cosmetic; ignore failures.
        }
    }

    void OnRemoteClosed()
    {
        if (Status.State != TabState.Connected) return;
        Ended?.Invoke();
        Close();
    }

    void OnDataEntered(string data)
    {
        try
        {
            _shell?.Write(data);
            _shell?.Flush();
        }
        catch (Exception)
        {
            // Writing to a closed shell is handled by the close path.
        }
    }

    void ShowBanner(string message)
    {
        Banner.IsVisible = true;
        BannerText.Text = message;
        SetStatus(TabState.Failed, message);
    }

    /// <summary>Plain text of the visible screen.</summary>
    public string ReadTerminalText() => Terminal.SnapshotText();

    public void SendLine(string text) => OnDataEntered(text + Environment.NewLine);

    /// <summary>Sends raw characters without a newline.</summary>
    public void Type(string text) => Terminal.Type(text);

    void FilesToggle_Click(object? sender, RoutedEventArgs e) => ToggleFiles();

    void ToggleFiles()
    {
        SetFilesOpen(!_filesOpen);
        if (_filesOpen && ConnectFiles is not null) _ = ConnectFiles();
    }

    void SetFilesOpen(bool open)
    {
        _filesOpen = open;
        FilesToggleIcon.Bind(Shape.StrokeProperty, FilesToggleIcon.GetResourceObservable(open ? "Accent" : "Muted"));
        Files.IsVisible = open;
        FilesSplitter.IsVisible = open;
        // Collapsed columns must not hold a leftover width, or the terminal stays narrow next open.
        FilesColumn.Width = open ? new GridLength(Math.Max(220, _settings.SshFilePanelWidth)) : new GridLength(0);
        SplitterColumn.Width = open ? new GridLength(4) : new GridLength(0);
    }

    /// <summary>Remembers the panel width for the next time it opens.</summary>
    void FilesSplitter_DragCompleted(object? sender, VectorEventArgs e)
    {
        if (FilesColumn.ActualWidth <= 0) return;
        _settings.SshFilePanelWidth = FilesColumn.ActualWidth;
        _settings.Save();
    }

    /// <summary>Remote files an external editor changed locally but that were never uploaded/dismissed.</summary>
    public IReadOnlyCollection<RemoteEditEntry> UnsentEdits => FilesPanel?.UnsentEdits ?? [];

    public void Close()
    {
        WipeRevealedBuffers();
        _readCancellation?.Cancel();
        try
        {
            _shell?.Dispose();
            _client?.Dispose();
            FilesPanel?.Dispose();
        }
        catch (Exception)
        {
            // Closing a dropped connection can throw.
        }
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }
}

/// <summary>
/// Skips the host key prompt and trusts any key. Set by the integration tests, which issue a fresh
/// SSH server identity per run and so always present a key that is not the trusted one.
/// </summary>
public static class HostKeyAutoTrust
{
    /// <summary>Off unless a test sets it.</summary>
    public static bool Enabled { get; set; }
}
