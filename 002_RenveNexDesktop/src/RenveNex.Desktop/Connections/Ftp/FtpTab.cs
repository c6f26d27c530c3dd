using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>
/// One FTP or FTPS connection. The same <see cref="SftpPanel"/> the SFTP tab uses is the remote side, fed by an
/// <see cref="FtpFileSystem"/>. What is here is what the two differ on: the log, the local side, and the fact that a bad
/// certificate has to be asked about from the connect thread.
/// </summary>
public partial class FtpTab : UserControl, IConnectionTab
{
    public FtpTab() : this(new Connection { Name = "FTP", Protocol = ConnectionProtocol.Ftp, Host = "ftp.example.com", Port = 21 }, null, new AppSettings())
    {
    }

    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar…");

    private readonly Connection _connection;
    private readonly ProtectedSecret? _password;
    private readonly AppSettings _settings;
    private readonly FtpSessionLog _log = new();
    private readonly TransferHistory _history = new();

    /// <summary>
    /// The control connection. FTP really is one TCP connection per tab, so there is no pool to hand out.
    /// </summary>
    private FtpFileSystem? _client;

    /// <summary>
    /// The only place a download is staged. It is created on first connect, on every platform.
    /// </summary>
    private StagingArea? _staging;
    private bool _started;
    private CancellationTokenSource? _connectLife;
    private static readonly TimeSpan ConnectCeiling = TimeSpan.FromSeconds(45);

    private const int TransferAttempts = 3;

    public FtpTab(Connection connection, ProtectedSecret? password, AppSettings settings)
    {
        InitializeComponent();
        _connection = connection;
        _password = password;
        _settings = settings;

        Layout.RowDefinitions[0].Height = new GridLength(Math.Max(60, settings.FtpLogHeight));
        Layout.RowDefinitions[4].Height = new GridLength(Math.Max(90, settings.FtpTransfersHeight));

        Log.Attach(_log);
        Transfers.Attach(_history, () => Remote.Preparing, () => _client is { IsConnected: true });
        Transfers.RequeueRequested += OnRequeueRequested;
        Transfers.RemoveQueuedRequested += ids => Remote.RemoveQueued(ids);
        Transfers.Exported += (path, count) => _log.Append(LogKind.Status, $"{count} transferências exportadas para {path}");
        _history.Recorded += LogOutcome;

        Remote.ShowsQueueStrip = false;
        Remote.DescribeError = FtpFileSystem.Describe;
        Remote.QueueAttached += ConfigureQueue;

        Local.UploadRequested += OnUploadRequested;
        Local.DownloadRequested += OnDownloadRequested;
        Local.RemoteFolder = () => Remote.IsAttached ? Remote.CurrentDirectory : null;
        Remote.LocalFolder = () => Local.CurrentDirectory;
        Remote.LocalFolderWritten += Local.Refresh;

        Remote.ProtocolName = Protocol;
        Remote.ShowHeader(connection.Name.Length > 0 ? connection.Name : connection.Host, Describe(connection), "IconTransfer");
        Remote.ReconnectRequested += () => _ = ConnectAsync();

        Local.Start(connection.Ftp.LocalDirectory, _settings);
        Loaded += (_, _) =>
        {
            if (_started) return;
            _started = true;
            _ = ConnectAsync();
        };
    }

    public string Title => _connection.Name;
    public string Protocol => _connection.Ftp.Security == FtpSecurity.None ? "FTP" : "FTPS";

    public event Action<TabStatus>? StatusChanged;
    public event Action? Ended { add { } remove { } }

    /// <summary>
    /// This tab's session log.
    /// </summary>
    public FtpSessionLog SessionLog => _log;

    /// <summary>
    /// The list of finished and failed transfers this tab fills in.
    /// </summary>
    public TransferHistory History => _history;

    /// <summary>
    /// The local half of the split.
    /// </summary>
    public LocalPanel LocalSide => Local;

    /// <summary>
    /// The remote half of the split.
    /// </summary>
    public SftpPanel RemoteSide => Remote;

    /// <summary>
    /// True once the control connection is open, unlike <see cref="TabState"/>, which stays <c>Connected</c> after the
    /// server has timed the tab out.
    /// </summary>
    public bool IsConnected => _client is { IsConnected: true };

    /// <summary>
    /// True when the connection ended up under GnuTLS.
    /// </summary>
    public bool UsesGnuTls => _client?.UsesGnuTls ?? false;

    /// <summary>
    /// The message shown when the server does not answer within <see cref="ConnectCeiling"/>, with a hint about the protection setting.
    /// </summary>
    private string SlowConnectAdvice()
    {
        int port = _connection.Port > 0 ? _connection.Port : ProtocolDefaults.FtpPort(_connection.Ftp.Security);
        string what = _connection.Ftp.Security == FtpSecurity.Auto
            ? $" A protecção está em \"automático\" e o porto é o {port}{(port == ProtocolDefaults.FtpPort(FtpSecurity.Implicit) ? ", que é o do FTPS implícito. Escolha \"FTPS implícito\" na ligação em vez de deixar em automático." : ". Escolher a protecção explicitamente na ligação evita as tentativas que só desistem ao fim do tempo limite.")}"
            : "";
        return $"O servidor não respondeu em {ConnectCeiling.TotalSeconds:0} segundos.{what}";
    }

    public static string Describe(Connection connection)
    {
        string security = connection.Ftp.Security switch
        {
            FtpSecurity.None => "FTP sem cifra",
            FtpSecurity.Implicit => "FTPS implícito",
            FtpSecurity.Explicit => "FTPS explícito",
            _ => "FTP/FTPS automático",
        };
        string who = connection.Username.Length > 0 ? connection.Username : "anonymous";
        int port = connection.Port > 0 ? connection.Port : ProtocolDefaults.FtpPort(connection.Ftp.Security);
        return $"{security} · {who}@{connection.Host}:{port}";
    }

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    private void Reconnect_Click(object? sender, RoutedEventArgs e) => _ = ConnectAsync();

    public async Task ConnectAsync()
    {
        _started = true;

        // Still connected, so re-pressing the button changes nothing.
        if (_client is { IsConnected: true }) return;

        _connectLife?.Cancel();
        RetireClient(_client);
        _client = null;

        _connectLife = new CancellationTokenSource();
        var life = _connectLife;

        byte[]? revealed = null;
        Remote.ShowConnecting();
        SetStatus(TabState.Connecting, "A ligar…");
        _log.Append(LogKind.Status, "A ligar: " + Describe(_connection) + "…");

        try
        {
            revealed = _password?.RevealUtf8() ?? [];
            string password = System.Text.Encoding.UTF8.GetString(revealed);

            var client = new FtpFileSystem(_connection, password, _log)
            {
                // Called from the connect thread, which is not UI.
                ConfirmCertificate = AskAboutCertificate,
            };
            _client = client;

            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(life.Token))
            {
                deadline.CancelAfter(ConnectCeiling);
                try
                {
                    await Task.Run(() => client.ConnectAsync(deadline.Token), deadline.Token);
                }
                catch (OperationCanceledException) when (life.IsCancellationRequested)
                {
                    return;
                }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested)
                {
                    // The server did not answer in time; say so rather than leaving the tab at "A ligar…".
                    throw new TimeoutException(SlowConnectAdvice());
                }
            }

            _staging ??= StagingArea.Create();
            await Remote.AttachAsync(client, _staging, _settings);

            if (_connection.Ftp.RemoteDirectory.Length > 0)
                await Remote.NavigateToAsync(_connection.Ftp.RemoteDirectory);

            Banner.IsVisible = false;
            SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{_connection.Port}");
            _log.Append(LogKind.Status, "Ligado. Pasta actual: " + Remote.CurrentDirectory);

            if (Remote.VisibleCount == 0)
            {
                // A server that allows the login but answers the listing with nothing has to be visible, because
                // otherwise the most likely report is that "the connection is broken". The reply itself is in the log above.
                ShowBanner("A ligação foi aceite mas a listagem veio vazia. Se a pasta não devia estar vazia, veja no registo, em cima, o que o servidor respondeu.");
                _log.Append(LogKind.Warning, "A listagem de " + Remote.CurrentDirectory + " veio vazia.");
                SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{_connection.Port} — listagem vazia");
            }
        }
        catch (Exception exception)
        {
            if (life.IsCancellationRequested) return;

            // A refused login leaves the client saying it is connected: retire it so "Religar" tries again.
            RetireClient(_client);
            _client = null;

            string reason = FtpFileSystem.Describe(exception);
            _log.Append(LogKind.Error, "Falha na ligação: " + reason);
            Remote.ShowFailure(reason);
            ShowBanner("Falha na ligação: " + reason);
        }
        finally
        {
            if (revealed is not null) CryptographicOperations.ZeroMemory(revealed);
        }
    }

    /// <summary>
    /// Disposed off the UI thread, ignoring any failure while closing.
    /// </summary>
    private static void RetireClient(FtpFileSystem? client)
    {
        if (client is null) return;
        _ = Task.Run(async () => { try { await client.DisposeAsync(); } catch (Exception) { } });
    }

    private async void OnUploadRequested(string[] paths) => await Remote.UploadAsync(paths);

    private async void OnDownloadRequested(string[] remotePaths, string localDirectory)
    {
        await Remote.DownloadToAsync(remotePaths, localDirectory);
        Local.Refresh();
    }

    /// <summary>
    /// Asks whether a certificate that did not validate should be trusted anyway. Called from the connect thread, which is not UI,
    /// so this blocks it on a dialog. Without a window to ask in, or when called on the UI thread, the certificate is refused.
    /// </summary>
    private bool AskAboutCertificate(CertificateQuestion question)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            // Cannot wait for the UI thread from it.
            return false;
        }

        return Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = FileUi.OwnerOf(this);
            if (owner is null) return false;

            string details = $"Servidor: {question.Address}\n" +
                $"Emitido para: {question.Subject}\n" +
                $"Emitido por: {question.Issuer}\n" +
                $"Válido até: {question.Expires:yyyy-MM-dd}\n" +
                $"Impressão digital (SHA-256): {question.Fingerprint}\n\n" +
                $"Motivo: {question.Problem}";

            return question.Changed
                ? await ConfirmWindow.AskDeleteAsync(owner, "O certificado do servidor MUDOU",
                    $"O certificado de {question.Address} não é o que foi aceite antes. Pode ser uma renovação normal, " +
                    $"ou alguém pelo meio.\n\n{details}", "Confiar mesmo assim")
                : await ConfirmWindow.AskAsync(owner, "Certificado por confirmar",
                    $"Não foi possível validar o certificado de {question.Address}. Confirme a impressão digital com " +
                    $"quem administra o servidor antes de aceitar.\n\n{details}", "Confiar e continuar", "IconLock");
        }).GetAwaiter().GetResult();
    }

    private void ConfigureQueue(TransferQueue queue)
    {
        queue.MaxAttempts = TransferAttempts;
        queue.IsTemporary = FtpFileSystem.IsTemporary;
        queue.DropFinished = true;

        queue.Started += item => _log.Append(LogKind.Status, item.Attempt > 1
            ? $"{Verb(item)} {item.Label} — tentativa {item.Attempt} de {TransferAttempts}"
            : $"{Verb(item)} {item.Label} ({TransferText.Size(item.Size)})");

        queue.Retrying += (item, exception, delay) => _log.Append(LogKind.Warning, $"{item.Label}: {FtpFileSystem.Describe(exception)} Nova tentativa daqui a {delay.TotalSeconds:0} s.");

        _history.Attach(queue);
    }

    private static string Verb(TransferItem item) => item.Direction == TransferDirection.Upload ? "A enviar" : "A receber";

    /// <summary>
    /// Writes the outcome of a transfer to the session log, which is the only place a failure that nobody was asked a question about is said in words.
    /// </summary>
    private void LogOutcome(TransferRecord record, TransferList list)
    {
        if (list == TransferList.Failed)
        {
            _log.Append(LogKind.Error, "Transferência falhada: " + record.Label + " — " + record.Reason);
            return;
        }

        string time = record.Duration is { } elapsed ? " em " + TransferText.Duration(elapsed) : "";
        string after = record.Attempts > 1 ? $", à {record.Attempts}.ª tentativa" : "";
        _log.Append(LogKind.Status, $"Transferência concluída: {record.Label}, {TransferText.Size(record.Size)}{time}{after}");
    }

    /// <summary>
    /// Sends the chosen records of a list back to the remote panel's queue and, once they are queued, removes them from the list.
    /// With no ids, every record of the list is sent.
    /// </summary>
    private async void OnRequeueRequested(TransferList list, IReadOnlyCollection<Guid>? ids)
    {
        var wanted = ids?.ToHashSet();
        var records = _history.In(list).Where(record => wanted is null || wanted.Contains(record.Id)).ToArray();
        if (records.Length == 0) return;

        if (!await Remote.RequeueAsync(TransferHistory.RequestsFor(records), list == TransferList.Failed)) return;

        _log.Append(LogKind.Status, records.Length == 1
            ? "De novo na fila: " + records[0].Label
            : $"{records.Length} transferências de novo na fila");
        _history.Remove(list, records.Select(record => record.Id));
    }

    private void Splitter_DragCompleted(object? sender, Avalonia.Input.VectorEventArgs e)
    {
        _settings.FtpLogHeight = Layout.RowDefinitions[0].ActualHeight;
        _settings.FtpTransfersHeight = Layout.RowDefinitions[4].ActualHeight;
        _settings.Save();
    }

    private void ShowBanner(string message)
    {
        Banner.IsVisible = true;
        BannerText.Text = message;
        SetStatus(TabState.Failed, message);
    }

    public void Close()
    {
        _connectLife?.Cancel();
        Log.Stop();
        Transfers.Stop();
        Remote.Shutdown();
        RetireClient(_client);
        _client = null;
        _staging?.Wipe();
        _staging = null;
        SetStatus(TabState.Closed, "Fechado");
    }
}
