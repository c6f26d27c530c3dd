using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenveNex.App.Connections.Sftp;
using RenveNex.App.Services;
using RenveNex.App.Views;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.App.Connections.Ftp;

/// <summary>
/// One FTP/FTPS connection: the session log on top, the local and remote
/// panels in the middle and the transfers view at the foot, which counts
/// finished, failed and queued transfers.
/// </summary>
public partial class FtpTab : UserControl, IConnectionTab
{
    private readonly Connection _connection;
    private readonly ProtectedSecret? _password;
    private readonly AppSettings _settings;

    private readonly FtpSessionLog _log = new();
    private readonly TransferHistory _history = new();
    private FtpFileSystem? _client;
    private StagingArea? _staging;
    private bool _started;

    // Cancelled when a new attempt starts or the tab closes, so a pending
    // connection attempt gives up quietly.
    private CancellationTokenSource? _connectLife;

    // How many times a queued transfer is attempted before it counts as failed.
    private const int TransferAttempts = 3;

    // How long connecting may take before the attempt is given up with advice
    // instead of leaving the user waiting.
    private static readonly TimeSpan ConnectCeiling = TimeSpan.FromSeconds(45);

    public FtpTab(Connection connection, ProtectedSecret? password, AppSettings settings)
    {
        InitializeComponent();

        _connection = connection;
        _password = password;
        _settings = settings;

        // The minimums keep a small saved height from collapsing either row.
        LogRow.Height = new GridLength(Math.Max(60, settings.FtpLogHeight));
        TransfersRow.Height = new GridLength(Math.Max(90, settings.FtpTransfersHeight));

        // Attached before the first ConnectAsync, so its first line is shown.
        Log.Attach(_log);

        // Lambdas rather than values, so the view reads the current client after a reconnect
        // replaces it.
        Transfers.Attach(_history, () => Remote.Preparing, () => _client?.IsConnected == true);
        Transfers.RequeueRequested += OnRequeueRequested;
        Transfers.RemoveQueuedRequested += ids => Remote.RemoveQueued(ids);
        Transfers.Exported += (path, count) =>
            _log.Append(LogKind.Status, $"{count} transferências exportadas para {path}");
        _history.Recorded += LogOutcome;

        Remote.ShowsQueueStrip = false;

        // Errors shown in the remote panel are explained in the FTP client's own words.
        Remote.DescribeError = FtpFileSystem.Describe;

        // The queue is configured for retries and logging once it is attached.
        Remote.QueueAttached += ConfigureQueue;

        Local.UploadRequested += OnUploadRequested;
        Local.DownloadRequested += OnDownloadRequested;
        Local.RemoteFolder = () => Remote.CurrentDirectory;
        Remote.LocalFolder = () => Local.CurrentDirectory;
        Remote.LocalFolderWritten += Local.Refresh;
        ContextMenu = BuildContextMenu();

        Remote.ProtocolName = Protocol;
        Remote.ShowHeader(connection.Name.Length > 0 ? connection.Name : connection.Host, Describe(connection), "IconTransfer");
        Remote.ReconnectRequested += () => _ = ConnectAsync();

        Loaded += (_, _) =>
        {
            // Loaded can be raised again when the control is re-shown. The flag keeps the local
            // panel from restarting and a second connect from starting.
            if (_started) return;
            _started = true;
            Local.Start(connection.Ftp.LocalDirectory, _settings);
            _ = ConnectAsync();
        };
    }

    public string Title => _connection.Name;
    public string Protocol => _connection.Ftp.Security == FtpSecurity.None ? "FTP" : "FTPS";
    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar");

    public event Action<TabStatus>? StatusChanged;
    public event Action? CloseRequested;

    private string SlowConnectAdvice()
    {
        var port = _connection.Port > 0 ? _connection.Port : ProtocolDefaults.FtpPort(_connection.Ftp.Security);
        var advice = _connection.Ftp.Security == FtpSecurity.Automatic
            ? $" A protecção está em \"automático\" e o porto é o {port}"
                + (port == ProtocolDefaults.FtpPort(FtpSecurity.ImplicitTls)
                    ? ", que é o do FTPS implícito. Escolha \"FTPS implícito\" na ligação em vez de deixar em automático."
                    : ". Escolher a protecção explicitamente na ligação evita as tentativas que só desistem ao fim do tempo limite.")
            : "";
        return $"O servidor não respondeu em {ConnectCeiling.TotalSeconds:0} segundos.{advice}";
    }

    private static string Describe(Connection connection)
    {
        var security = connection.Ftp.Security switch
        {
            FtpSecurity.None => "FTP sem cifra",
            FtpSecurity.ImplicitTls => "FTPS implícito",
            FtpSecurity.ExplicitTls => "FTPS explícito",
            _ => "FTP/FTPS automático",
        };
        var user = connection.Username.Length > 0 ? connection.Username : "anonymous";
        var port = connection.Port > 0 ? connection.Port : ProtocolDefaults.FtpPort(connection.Ftp.Security);
        return $"{security} · {user}@{connection.Host}:{port}";
    }

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    // ── Connection ─────────────────────────────────────────────────────

    private async Task ConnectAsync()
    {
        // Reconnect is a no-op while a client is still connected.
        if (_client is { IsConnected: true }) return;

        // A new attempt supersedes the last one and retires its client.
        _connectLife?.Cancel();
        RetireClient(_client);
        _client = null;
        _connectLife = new CancellationTokenSource();
        // Captured locally because a newer attempt replaces _connectLife. The checks below must
        // refer to this attempt's source.
        var life = _connectLife;
        byte[]? revealed = null;

        Remote.ShowConnecting();
        _log.Append(LogKind.Status, "A ligar: " + Describe(_connection) + "…");

        try
        {
            try
            {
                // With no stored password an empty one is sent. The bytes are zeroed in the
                // finally on every path, including the early returns.
                revealed = _password?.RevealUtf8() ?? Array.Empty<byte>();
                var client = new FtpFileSystem(_connection, Encoding.UTF8.GetString(revealed), _log)
                {
                    ConfirmCertificate = AskAboutCertificate,
                };
                // Stored before connecting, so a superseding attempt or Close can retire this
                // client even while it is still connecting.
                _client = client;

                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(life.Token))
                {
                    // A server that accepts the connection and then says nothing
                    // is given up after ConnectCeiling.
                    deadline.CancelAfter(ConnectCeiling);
                    try
                    {
                        // Runs off the UI thread. Both the deadline and a supersede or close
                        // cancel it.
                        await Task.Run(() => client.ConnectAsync(deadline.Token), deadline.Token);
                    }
                    catch (OperationCanceledException) when (life.IsCancellationRequested)
                    {
                        // Superseded or closed: nothing to report.
                        return;
                    }
                    catch (OperationCanceledException) when (deadline.IsCancellationRequested)
                    {
                        // Reached only when the ceiling fired. The filter above checks the
                        // attempt's own cancellation first, so a supersede or close, which also
                        // cancels the linked deadline, never shows up as a timeout.
                        throw new TimeoutException(SlowConnectAdvice());
                    }
                }

                // One staging area per tab, kept across reconnects and wiped in Close.
                _staging ??= StagingArea.Create();
                await Remote.AttachAsync(client, _staging, _settings);
                // An empty setting leaves the panel in the folder the server starts in.
                if (_connection.Ftp.RemoteDirectory.Length > 0)
                    await Remote.NavigateToAsync(_connection.Ftp.RemoteDirectory);

                var port = _connection.Port > 0 ? _connection.Port : ProtocolDefaults.FtpPort(_connection.Ftp.Security);
                Banner.Visibility = Visibility.Collapsed;
                SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{port}");
                _log.Append(LogKind.Status, "Ligado. Pasta actual: " + Remote.CurrentDirectory);

                // An empty first listing is worth pointing out, rather than
                // leaving an empty panel unexplained.
                if (Remote.VisibleCount == 0)
                {
                    ShowBanner("A ligação foi aceite mas a listagem veio vazia. Se a pasta não devia estar vazia, veja no registo, em cima, o que o servidor respondeu.");
                    _log.Append(LogKind.Warning, "A listagem de " + Remote.CurrentDirectory + " veio vazia.");
                    // Must follow ShowBanner, which sets the tab to Failed. This puts it back to
                    // Connected with the warning.
                    SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{port} — listagem vazia");
                }
            }
            catch (Exception failure)
            {
                // A failure of an attempt that was superseded or closed is not reported.
                if (life.IsCancellationRequested) return;

                var message = FtpFileSystem.Describe(failure);
                _log.Append(LogKind.Error, "Falha na ligação: " + message);
                Remote.ShowFailure(message);
                ShowBanner("Falha na ligação: " + message);
            }
        }
        finally
        {
            if (revealed is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(revealed);
        }
    }

    /// <summary>Retires a client off the UI thread, swallowing what its teardown
    /// throws; the last server has nothing more to say.</summary>
    private static void RetireClient(FtpFileSystem? client)
    {
        if (client is null) return;

        // Disposal is not awaited, so the UI never waits on the old server's teardown.
        _ = Task.Run(async () =>
        {
            try
            {
                await client.DisposeAsync();
            }
            catch (Exception)
            {
            }
        });
    }

    private async void OnUploadRequested(string[] paths) => await Remote.UploadAsync(paths);

    private async void OnDownloadRequested(string[] remotePaths, string localDirectory)
    {
        await Remote.DownloadToAsync(remotePaths, localDirectory);
        // The download wrote into the local folder, so the panel is refreshed after it finishes.
        Local.Refresh();
    }

    /// <summary>
    /// Asks the user, on the UI thread, whether to trust a certificate that
    /// could not be validated or that differs from the one accepted before.
    /// </summary>
    private bool AskAboutCertificate(CertificateQuestion question)
    {
        // Invoke shows the dialog on the UI thread and blocks the calling thread until the user
        // answers.
        return Dispatcher.Invoke(() =>
        {
            var detail = $"Servidor: {question.Address}\n" +
                         $"Emitido para: {question.Subject}\n" +
                         $"Emitido por: {question.Issuer}\n" +
                         $"Válido até: {question.Expires:yyyy-MM-dd}\n" +
                         $"Impressão digital (SHA-256): {question.Fingerprint}\n\n" +
                         $"Motivo: {question.Problem}";

            // A certificate that could not be validated and one that differs from the accepted one
            // get separate prompts with different wording.
            if (!question.Changed)
            {
                return ConfirmWindow.Ask(Window.GetWindow(this),
                    "Certificado por confirmar",
                    $"Não foi possível validar o certificado de {question.Address}. Confirme a impressão digital com " +
                    $"quem administra o servidor antes de aceitar.\n\n{detail}",
                    "Confiar e continuar",
                    "IconShield");
            }

            return ConfirmWindow.AskDelete(Window.GetWindow(this),
                "O certificado do servidor MUDOU",
                $"O certificado de {question.Address} não é o que foi aceite antes. Pode ser uma renovação normal, " +
                $"ou alguém pelo meio.\n\n{detail}",
                "Confiar mesmo assim");
        });
    }

    /// <summary>The tab's context menu: a way to reconnect.</summary>
    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        var reconnect = new MenuItem { Header = "Religar" };
        reconnect.Click += (_, _) => _ = ConnectAsync();
        menu.Items.Add(reconnect);

        return menu;
    }

    /// <summary>
    /// Sets the queue's attempt limit and which errors are worth a retry, drops
    /// finished items from it, and logs each start and retry.
    /// </summary>
    private void ConfigureQueue(TransferQueue queue)
    {
        // The limit counts every attempt, the first one included: 3 means at most two retries.
        queue.MaxAttempts = TransferAttempts;
        queue.IsTemporary = FtpFileSystem.IsTemporary;
        queue.DropFinished = true;

        // The first attempt logs the size. Later ones log the count instead, e.g. "tentativa 2 de
        // 3".
        queue.Started += item => _log.Append(LogKind.Status,
            item.Attempt > 1
                ? $"{Verb(item)} {item.Label} — tentativa {item.Attempt} de {TransferAttempts}"
                : $"{Verb(item)} {item.Label} ({TransferText.Size(item.Size)})");
        queue.Retrying += (item, error, delay) => _log.Append(LogKind.Warning,
            $"{item.Label}: {FtpFileSystem.Describe(error)} Nova tentativa daqui a {delay.TotalSeconds:0} s.");

        // The history records each transfer's outcome from the queue's events.
        _history.Attach(queue);
    }

    private static string Verb(TransferItem item) =>
        item.Direction == TransferDirection.Upload ? "A enviar" : "A receber";

    /// <summary>Logs how a transfer ended: failed with its reason, or done with
    /// its size, duration and number of attempts.</summary>
    private void LogOutcome(TransferRecord record, TransferList list)
    {
        // Only the Failed list is logged as an error. Any other list is logged as a completed
        // transfer.
        if (list == TransferList.Failed)
        {
            _log.Append(LogKind.Error, "Transferência falhada: " + record.Label + " — " + record.Reason);
            return;
        }

        var time = record.Duration is { } span ? " em " + TransferText.Duration(span) : "";
        // The attempt count is mentioned only when a retry happened.
        var retried = record.Attempts > 1 ? $", à {record.Attempts}.ª tentativa" : "";
        _log.Append(LogKind.Status, $"Transferência concluída: {record.Label}, {TransferText.Size(record.Size)}{time}{retried}");
    }

    private async void OnRequeueRequested(TransferList list, IReadOnlyCollection<Guid>? ids)
    {
        // Null ids means every record in the list.
        var wanted = ids?.ToHashSet();
        var records = _history.In(list).Where(r => wanted is null || wanted.Contains(r.Id)).ToArray();
        if (records.Length == 0) return;

        // When requeueing does not go through, the history is left as it was.
        if (!await Remote.RequeueAsync(TransferHistory.RequestsFor(records), list == TransferList.Failed)) return;

        _log.Append(LogKind.Status, records.Length == 1
            ? $"De novo na fila: {records[0].Label}"
            : $"{records.Length} transferências de novo na fila");

        // Taken out of the history only once they are queued again.
        _history.Remove(list, records.Select(record => record.Id));
    }

    private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Stored as actual heights. The constructor applies the minimums again when they are read
        // back.
        _settings.FtpLogHeight = LogRow.ActualHeight;
        _settings.FtpTransfersHeight = TransfersRow.ActualHeight;
        _settings.Save();
    }

    private void ShowBanner(string message)
    {
        Banner.Visibility = Visibility.Visible;
        BannerText.Text = message;
        SetStatus(TabState.Failed, message);
    }

    public void Close()
    {
        // Cancelled first, so a connect still in progress ends quietly instead of reporting a
        // failure after the tab has closed.
        _connectLife?.Cancel();
        Log.Stop();
        Transfers.Stop();
        Remote.Shutdown();
        RetireClient(_client);
        _client = null;
        _staging?.Wipe();
        _staging = null;
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }
}
