using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenveNex.App.Services;
using RenveNex.App.Views;

namespace RenveNex.App.Connections.Sftp;

/// <summary>
/// The file side of an open connection.
///
/// One panel serves SFTP and FTP/FTPS. It shows where the user is, which folder is
/// the connection's remote root, what is transferring and what just failed. It knows
/// nothing about how the bytes move.
/// </summary>
public partial class SftpPanel : System.Windows.Controls.UserControl
{
    private readonly string _panelId = Guid.NewGuid().ToString("N");
    private const long DragOutMaxBytes = 16L * 1024 * 1024;
    private bool _pressing;
    private Point _dragOrigin;

    /// <summary>What a cross-panel drag carries besides file paths: which panel it started in.</summary>
    private const string SelfDragFormat = "RenveNex.SftpPanel.Source";

    /// <summary>
    /// What a copy puts on the clipboard for a later paste inside this app, separate from an
    /// Explorer paste: newline-separated remote paths.
    /// </summary>
    public const string RemoteClipboardFormat = "RenveNex.SftpPanel.RemoteFiles";

    /// <summary>
    /// The protocol this panel names in its messages. "SFTP" unless the host sets another.
    /// </summary>
    public string ProtocolName { get; set; } = "SFTP";

    /// <summary>
    /// Whether this panel draws its own transfer-queue strip. A host that shows one shared strip
    /// turns this off and drives that strip from <see cref="QueueAttached"/>.
    /// </summary>
    public bool ShowsQueueStrip { get; set; } = true;

    private AppSettings _settings = new();
    private IRemoteFileSystem? _fileSystem;
    private StagingArea? _staging;
    private TransferQueue? _queue;
    private string _current = "/";
    private IReadOnlyList<RemoteEntry> _entries = [];
    private RemoteEditManager? _edits;
    private readonly Queue<RemoteEditEntry> _pendingAsks = new();
    private bool _asking;
    private CancellationTokenSource? _listing;
    private readonly DispatcherTimer _queueTimer;
    private volatile bool _queueDirty;
    private Counter? _preparing;
    private CancellationTokenSource? _preparation;
    private DateTime? _settledAt;
    private static readonly TimeSpan AutoClearAfter = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Explains a thrown exception for the panel's status line. Defaults to
    /// <see cref="SftpSession.Describe"/> so SSH behaves exactly as before; the FTP host
    /// swaps in its own describer because the two protocols' exceptions are different types.
    /// </summary>
    public Func<Exception, string> DescribeError { get; set; } = SftpSession.Describe;

    public SftpPanel()
    {
        InitializeComponent();

        // Changing the sort only re-renders; the folder is already on screen.
        Columns.OrderChanged += _ => ShowEntries();

        _queueTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _queueTimer.Tick += (_, _) =>
        {
            RefreshQueue();
            MaybeAutoClear();
        };

        // Drop anywhere on the panel, not only on the list: the background has to accept a
        // file too, otherwise a drag short of a row does nothing.
        Drop += OnDrop;
        DragOver += OnDragOver;
        EntryList.Drop += OnDrop;
        EntryList.DragOver += OnDragOver;

        // An open menu ends any press, and its "download here" item names the other panel's
        // folder as it is right now.
        EntryList.ContextMenuOpening += (_, _) =>
        {
            _pressing = false;
            NameTheOtherPanel();
        };

        EntryList.PreviewMouseLeftButtonUp += (_, _) =>
        {
            _pressing = false;
        };
        EntryList.LostMouseCapture += (_, _) =>
        {
            _pressing = false;
        };

        MarqueeSelection.Attach(EntryList, SelectionOverlay);
        DeferredSelection.Attach(EntryList);
    }

    /// <summary>
    /// Raised when the user asks to retry from the status line.
    /// </summary>
    public event Action? ReconnectRequested;

    /// <summary>
    /// Raised once a download has been written into <see cref="LocalFolder"/>.
    /// </summary>
    public event Action? LocalFolderWritten;

    /// <summary>
    /// The folder the left-hand panel is showing, if that panel is a folder at all. When it is
    /// not, "download here" is not offered, because there is no here to put it in.
    /// </summary>
    public Func<string?>? LocalFolder
    {
        get => _localFolder;
        set
        {
            _localFolder = value;
            DownloadHereButton.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private Func<string?>? _localFolder;

    /// <summary>Edits waiting for their <c>:w</c>, for the disconnect choice the host puts up.</summary>
    public IReadOnlyCollection<RemoteEditEntry> UnsentEdits => _edits?.Unsent ?? [];

    /// <summary>Where this panel's remote root sits, for memory and for reopening.</summary>
    public string CurrentDirectory => _current;

    /// <summary>
    /// Says the panel is connecting. Called before the host's read and write clients open,
    /// so the panel already says why it is blank and surface connection failures there rather
    /// than in the tab strip.
    /// </summary>
    public void ShowConnecting() => ShowStatus("A ligar ao " + ProtocolName + "…", false);

    /// <summary>
    /// Says the connection failed, where this panel is, and offers a retry. This is the same
    /// status line an error from a panel operation uses, just for connection-level failures
    /// the host observed directly.
    /// </summary>
    public void ShowFailure(string message) => ShowStatus(message, canRetry: true);

    /// <summary>
    /// Raised when the panel attaches its own transfer queue, so a host that wants a merged,
    /// window-wide strip (see <see cref="ShowsQueueStrip"/>) can attach handlers before any
    /// transfer is enqueued.
    /// </summary>
    public event Action<TransferQueue>? QueueAttached;

    /// <summary>Counts of a planned enqueue's walk, or null when no enqueue is still walking.</summary>
    public WalkProgress? Preparing => _preparing?.Latest;

    // ----------------------------------------------------------------- attach

    public async Task AttachAsync(IRemoteFileSystem fileSystem, StagingArea staging, AppSettings settings)
    {
        _queue?.Dispose();
        _edits?.Dispose();

        _fileSystem = fileSystem;
        _staging = staging;
        _settings = settings;

        Columns.Attach(this, settings);

        _queue = new TransferQueue(fileSystem)
        {
            Describe = DescribeError,
        };
        _queue.Changed += () =>
        {
            // May run on any thread. Writing a flag here costs nothing and lets the panel
            // decide when to redraw.
            _queueDirty = true;
        };
        _queue.OnCollision = AskAboutCollisionAsync;
        QueueAttached?.Invoke(_queue);

        _edits = new RemoteEditManager(fileSystem, staging);
        _edits.ChangeDetected += entry => Dispatcher.BeginInvoke(() => QueueAsk(entry));

        _queueTimer.Start();

        ClearStatus();
        await NavigateAsync(fileSystem.HomeDirectory);
    }

    /// <summary>
    /// Shows the icon band above the toolbar. Host decides what it says; the panel does not
    /// know whether it is serving SSH, FTP or something else. Until this is called the band
    /// stays collapsed, so existing behaviour is unchanged.
    /// </summary>
    public void ShowHeader(string title, string subtitle, string iconKey)
    {
        HeaderTitle.Text = title;
        HeaderSubtitle.Text = subtitle;
        HeaderIcon.Data = (Geometry)FindResource(iconKey);
        HeaderBand.Visibility = Visibility.Visible;
    }

    /// <summary>Rows in the listing after the hidden-files filter, for a host that wants to report it.</summary>
    public int VisibleCount => EntryList.Items.Count;

    /// <summary>
    /// Opens a remote folder, or reports through <see cref="DescribeError"/> if it fails.
    /// Exposed so the host can put a remembered folder on a tab now and open it once the
    /// connection is up, instead of passing it through attach.
    /// </summary>
    public Task NavigateToAsync(string path) => NavigateAsync(path);

    // --------------------------------------------------------------- content

    public async Task UploadAsync(IEnumerable<string> localPaths)
    {
        if (_queue is null) return;
        await EnqueueAsync((token, progress) => _queue.EnqueueUploadAsync(localPaths, _current, token, progress));
        await _queue.DrainAsync();
        await NavigateAsync(_current);
    }

    public void Shutdown()
    {
        _queueTimer.Stop();
        _listing?.Cancel();
        _queue?.Dispose();
        _edits?.Dispose();
        _queue = null;
        _edits = null;
    }

    // -------------------------------------------------------------- browsing

    private async Task NavigateAsync(string path)
    {
        if (_fileSystem is null) return;

        _listing?.Cancel();
        _listing = new CancellationTokenSource();
        var token = _listing.Token;

        var target = RemotePath.Normalise(path);

        try
        {
            var listed = await _fileSystem.ListAsync(target, token);
            if (token.IsCancellationRequested) return;

            _current = target;
            PathBox.Text = target;

            _entries = _settings.ShowHiddenRemoteFiles
                ? listed
                : listed.Where(entry => !entry.Name.StartsWith('.')).ToArray();

            ShowEntries();
            ClearStatus();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
            PathBox.Text = _current;
        }
    }

    private void ShowEntries()
    {
        // Folders first and each group by the clicked column, as in Explorer.
        EntryList.ItemsSource = Columns.Order.Apply(_entries, entry => entry.IsDirectory,
            entry => entry.Name, entry => entry.Size, entry => entry.Modified.UtcDateTime);
    }

    // --------------------------------------------------------------- toolbar

    private async void Up_Click(object sender, RoutedEventArgs e) => await NavigateAsync(RemotePath.Parent(_current));

    private async void Home_Click(object sender, RoutedEventArgs e) =>
        await NavigateAsync(_fileSystem?.HomeDirectory ?? "/");

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await NavigateAsync(_current);

    private async void Hidden_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowHiddenRemoteFiles = !_settings.ShowHiddenRemoteFiles;
        _settings.Save();
        await NavigateAsync(_current);
    }

    private async void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await NavigateAsync(PathBox.Text);
    }

    private async void EntryList_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.Key == Key.C)
            {
                e.Handled = true;
                await CopyAsync();
                return;
            }

            if (e.Key == Key.V)
            {
                e.Handled = true;
                await PasteAsync();
                return;
            }
        }

        switch (e.Key)
        {
            case Key.Back:
                e.Handled = true;
                await NavigateAsync(RemotePath.Parent(_current));
                break;
            case Key.F5:
                e.Handled = true;
                await NavigateAsync(_current);
                break;
            case Key.Enter:
                e.Handled = true;
                await ActivateAsync();
                break;
            case Key.Delete:
                e.Handled = true;
                await DeleteAsync();
                break;
        }
    }

    private async void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await ActivateAsync();

    private async void Open_Click(object sender, RoutedEventArgs e) => await ActivateAsync();

    /// <summary>Double-click, Enter or an explicit <c>Open</c> on whatever is selected.</summary>
    private async Task ActivateAsync()
    {
        var entry = Selected().FirstOrDefault();
        if (entry is null) return;

        if (entry.IsDirectory)
        {
            await NavigateAsync(entry.FullPath);
            return;
        }

        await EditAsync(entry);
    }

    // --------------------------------------------------------- edit in place

    /// <summary>
    /// Fetches a remote file, hands it to the configured editor and watches it from here on.
    /// A file over the edit limit is refused, with a pointer to a plain download instead.
    /// </summary>
    private async Task EditAsync(RemoteEntry file)
    {
        if (_edits is null) return;

        var limit = _settings.RemoteEditMaxMegabytes * 1024L * 1024L;
        if (file.Size > limit)
        {
            ShowStatus(
                $"{file.Name} tem {file.SizeText} e o limite de edição é {_settings.RemoteEditMaxMegabytes} MB. Use \"Transferir para…\".",
                canRetry: false);
            return;
        }

        try
        {
            ShowStatus("A abrir " + file.Name + "…", canRetry: false);
            await _edits.OpenAsync(file);
            ClearStatus();
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
    }

    /// <summary>
    /// Puts an edit up for confirmation and uploads it if it is confirmed. Confirmations run
    /// one at a time, because two modal dialogs on top of each other leave the user guessing
    /// which of the two applies to which file.
    /// </summary>
    private async void QueueAsk(RemoteEditEntry entry)
    {
        if (!_pendingAsks.Contains(entry)) _pendingAsks.Enqueue(entry);
        if (_asking) return;

        _asking = true;
        try
        {
            while (_pendingAsks.Count > 0)
                await AskAndUploadAsync(_pendingAsks.Dequeue());
        }
        finally
        {
            _asking = false;
        }
    }

    private async Task AskAndUploadAsync(RemoteEditEntry entry)
    {
        if (_edits is null) return;

        var answer = ConfirmWindow.Ask(Window.GetWindow(this),
            "Ficheiro alterado",
            $"Gravou {entry.Name} no editor. Enviar a nova versão para {entry.Remote}?",
            accept: "Enviar",
            acceptIcon: "IconPencil");

        if (!answer)
        {
            // Declining drops the watch: the file is on disk and can still be sent by hand.
            _edits.Forget(entry);
            return;
        }

        try
        {
            var sent = await _edits.UploadAsync(entry, () => ConfirmOverwriteAsync(entry), CancellationToken.None);
            ShowStatus(sent ? entry.Name + " enviado." : entry.Name + " não foi enviado.", canRetry: false);
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
    }

    /// <summary>
    /// Called from a background thread by <see cref="RemoteEditManager"/> when the remote
    /// file is no longer the one that was opened.
    /// </summary>
    private Task<bool> ConfirmOverwriteAsync(RemoteEditEntry entry)
    {
        return Task.FromResult(Dispatcher.Invoke(() => ConfirmWindow.AskDelete(
            Window.GetWindow(this),
            "O ficheiro mudou no servidor",
            $"{entry.Name} foi alterado no servidor depois de o ter aberto. Enviar a sua versão descarta essa alteração.",
            deleteWord: "Enviar mesmo assim")));
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = "Enviar para " + _current,
        };

        if (dialog.ShowDialog() != true || _queue is null) return;

        await EnqueueAsync((token, progress) => _queue.EnqueueUploadAsync(dialog.FileNames, _current, token, progress));
    }

    // ----------------------------------------------------------- transfers

    /// <summary>
    /// Names the other panel's folder in the menu, so a download can go straight there.
    /// It reads the live value, so a folder opened after the menu was first built is
    /// offered too.
    /// </summary>
    private void NameTheOtherPanel()
    {
        var folder = _localFolder?.Invoke();
        if (string.IsNullOrEmpty(folder))
        {
            DownloadHereItem.Visibility = Visibility.Collapsed;
            return;
        }

        DownloadHereItem.Visibility = Visibility.Visible;

        // A single underscore marks the access key and is not shown, so a folder called
        // "Dados_V3" would read "DadosV3". A doubled underscore shows as one. The full path
        // stays in the tooltip either way.
        DownloadHereItem.Header = "Trazer para "
            + LocalLeaf(folder).Replace("_", "__", StringComparison.Ordinal);
        DownloadHereItem.ToolTip = folder;
    }

    /// <summary>
    /// The leaf a menu item names, without the worry that the path has a trailing separator
    /// or is a bare drive, where <c>Path.GetFileName</c> would give nothing at all.
    /// </summary>
    private static string LocalLeaf(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var leaf = Path.GetFileName(trimmed);
        return leaf.Length > 0 ? leaf : trimmed;
    }

    private async void DownloadHere_Click(object sender, RoutedEventArgs e)
    {
        var chosen = Selected();
        var folder = _localFolder?.Invoke();

        if (chosen.Length == 0)
        {
            ShowStatus("Escolha primeiro o que quer trazer.", canRetry: false);
            return;
        }

        if (_queue is null) return;

        if (string.IsNullOrEmpty(folder))
        {
            // Not from the menu, which is hidden here, but from the "download here" button.
            ShowStatus("O painel da esquerda está na lista de unidades. Abra lá uma pasta primeiro.", canRetry: false);
            return;
        }

        await EnqueueAsync((token, progress) => _queue.EnqueueDownloadAsync(chosen, folder, token, progress));
        await _queue.DrainAsync();

        LocalFolderWritten?.Invoke();
    }

    private async void DownloadTo_Click(object sender, RoutedEventArgs e)
    {
        var chosen = Selected();
        if (chosen.Length == 0 || _queue is null) return;

        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Transferir para" };
        if (dialog.ShowDialog() != true) return;

        await EnqueueAsync((token, progress) => _queue.EnqueueDownloadAsync(chosen, dialog.FolderName, token, progress));
    }

    /// <summary>
    /// Runs an enqueue that first walks its sources, and shows what the walk has counted on
    /// the queue strip while it runs. Every enqueue path goes through here, so a failure or a
    /// cancellation always ends up on the status line.
    /// </summary>
    private async Task EnqueueAsync(Func<CancellationToken, IProgress<WalkProgress>, Task> enqueue)
    {
        // One plan at a time: an enqueue started while another is still walking cancels it.
        _preparation?.Cancel();
        _preparation?.Dispose();

        using var preparation = new CancellationTokenSource();
        var counter = new Counter();
        _preparation = preparation;
        _preparing = counter;
        _queueDirty = true;

        try
        {
            await enqueue(preparation.Token, counter);
            ClearStatus();
        }
        catch (OperationCanceledException)
        {
            ShowStatus("Preparação cancelada. Nada foi transferido.", canRetry: false);
        }
        catch (Exception ex)
        {
            // It lands where every other panel failure lands: the status line.
            ShowStatus(DescribeError(ex), canRetry: false);
        }
        finally
        {
            // Guarded on identity so a plan that superseded this one keeps its indicator
            // when this one finishes.
            if (ReferenceEquals(_preparing, counter))
            {
                _preparing = null;
                _preparation = null;
            }
            _queueDirty = true;
        }
    }

    /// <summary>
    /// Asks the user, on the UI thread, what to do about a name that is already taken.
    /// The queue awaits the answer.
    /// </summary>
    private Task<CollisionAnswer> AskAboutCollisionAsync(CollisionQuestion question)
    {
        return Dispatcher.InvokeAsync(() => CollisionWindow.Ask(Window.GetWindow(this), question)).Task;
    }

    private void CancelAll_Click(object sender, RoutedEventArgs e)
    {
        // Walks have no transfer item yet, so the queue alone cannot stop them.
        _preparation?.Cancel();
        _queue?.CancelAll();
    }

    private void ClearFinished_Click(object sender, RoutedEventArgs e) => _queue?.ClearFinished();

    private void RefreshQueue()
    {
        if (!ShowsQueueStrip)
        {
            QueueStrip.Visibility = Visibility.Collapsed;
            return;
        }

        // An enqueue that has not finished walking lives outside the queue. Show what it has
        // counted so far; the total is not known yet, so the bar stays indeterminate.
        if (_preparing is { } counting)
        {
            var walk = counting.Latest;
            QueueStrip.Visibility = Visibility.Visible;
            QueueProgress.IsIndeterminate = true;
            QueueSummary.Text = walk.Files == 1
                ? "A preparar… 1 ficheiro encontrado"
                : $"A preparar… {walk.Files} ficheiros encontrados";
            QueueItems.ItemsSource = new[] { new { Label = walk.Folder, Status = "a ler" } };
            return;
        }

        // Redraw only when the queue has changed since the last tick.
        if (!_queueDirty || _queue is null) return;
        _queueDirty = false;

        QueueProgress.IsIndeterminate = false;

        var items = _queue.Items;
        if (items.Count == 0)
        {
            QueueStrip.Visibility = Visibility.Collapsed;
            return;
        }

        QueueStrip.Visibility = Visibility.Visible;

        var done = items.Count(item => item.State == TransferState.Completed);
        var failed = items.Count(item => item.State == TransferState.Failed);

        var total = items.Sum(item => item.Size);
        var moved = items.Sum(item => item.Transferred);
        QueueProgress.Value = total == 0 ? 0 : Math.Min(100, moved * 100.0 / total);

        QueueSummary.Text = failed > 0
            ? $"{done} de {items.Count} concluídos, {failed} com erro"
            : $"{done} de {items.Count} concluídos";

        QueueItems.ItemsSource = items
            .OrderBy(item => item.IsFinished)            // unfinished first, then finished
            .Take(40)                                    // a long folder does not need 2000 rows
            .Select(item => new
            {
                item.Label,
                Status = Describe(item),
            })
            .ToArray();
    }

    /// <summary>
    /// Hides the strip a few seconds after every transfer has finished without error, so the
    /// last result stays readable for a moment. A failure keeps the strip up.
    /// </summary>
    private void MaybeAutoClear()
    {
        if (_queue is null || QueueStrip.Visibility != Visibility.Visible) return;

        var items = _queue.Items;
        var settled = items.Count > 0 && items.All(item => item.IsFinished) &&
            items.All(item => item.State != TransferState.Failed);

        if (!settled)
        {
            _settledAt = null;
            return;
        }

        _settledAt ??= DateTime.UtcNow;
        if (DateTime.UtcNow - _settledAt < AutoClearAfter) return;

        _settledAt = null;
        _queue.ClearFinished();
        QueueStrip.Visibility = Visibility.Collapsed;
    }

    private static string Describe(TransferItem item) => item.State switch
    {
        TransferState.Completed => "concluído",
        TransferState.Cancelled => "cancelado",
        TransferState.Failed => item.Error ?? "erro",
        TransferState.Pending => "em espera",
        _ => item.Size == 0 ? "a transferir" : $"{item.Transferred * 100 / Math.Max(1, item.Size)}%",
    };

    private sealed class Counter : IProgress<WalkProgress>
    {
        public WalkProgress Latest { get; private set; }

        public void Report(WalkProgress value) => Latest = value;
    }

    // ----------------------------------------------------------- operations

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_fileSystem is null) return;

        var name = PromptWindow.Ask(Window.GetWindow(this), "Nova pasta", "Nome da pasta");
        if (name is null || string.IsNullOrWhiteSpace(name)) return;

        try
        {
            await _fileSystem.CreateDirectoryAsync(RemotePath.Combine(_current, name.Trim()), CancellationToken.None);
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (_fileSystem is null || Selected().FirstOrDefault() is not { } entry) return;

        var name = PromptWindow.Ask(Window.GetWindow(this), "Mudar o nome", "Novo nome", entry.Name);
        if (name is null || string.IsNullOrWhiteSpace(name) || name == entry.Name) return;

        try
        {
            await _fileSystem.RenameAsync(entry.FullPath, RemotePath.Combine(_current, name.Trim()), CancellationToken.None);
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
    }

    private async void Permissions_Click(object sender, RoutedEventArgs e)
    {
        if (_fileSystem is null || Selected().FirstOrDefault() is not { } entry) return;

        var mode = PromptWindow.Ask(Window.GetWindow(this), "Permissões", $"Modo octal para {entry.Name} (actual {entry.PermissionsText})", entry.PermissionsText);
        if (mode is null) return;

        if (RemoteEntry.ParsePermissions(mode) is not { } permissions)
        {
            ShowStatus("'" + mode + "' não é um modo octal válido. Use algo como 644 ou 755.", canRetry: false);
            return;
        }

        try
        {
            await _fileSystem.ChangePermissionsAsync(entry.FullPath, permissions, CancellationToken.None);
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
    }

    // ------------------------------------------------ clipboard and drag and drop

    private async void Copy_Click(object sender, RoutedEventArgs e) => await CopyAsync();

    private async void Paste_Click(object sender, RoutedEventArgs e) => await PasteAsync();

    /// <summary>
    /// Puts the selection on the clipboard both ways Windows expects: as remote paths for
    /// <see cref="PasteAsync"/> here, and, when the selection is only files and small enough,
    /// as file drops too, so pasting in Explorer produces real copies.
    /// </summary>
    private async Task CopyAsync()
    {
        var chosen = Selected();
        if (chosen.Length == 0 || _fileSystem is null) return;

        var data = new DataObject();
        data.SetData(RemoteClipboardFormat, string.Join('\n', chosen.Select(entry => entry.FullPath)));

        if (chosen.All(entry => !entry.IsDirectory) &&
            chosen.Sum(entry => entry.Size) <= DragOutMaxBytes && _staging is not null)
        {
            try
            {
                var staged = new List<string>(chosen.Length);
                foreach (var entry in chosen)
                {
                    var local = _staging.PathFor(entry.FullPath);
                    await using var destination = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None);
                    await _fileSystem.DownloadAsync(entry.FullPath, destination, null, CancellationToken.None);
                    staged.Add(local);
                }
                data.SetData(DataFormats.FileDrop, staged.ToArray());
                data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
            }
            catch (Exception ex)
            {
                ShowStatus(DescribeError(ex), canRetry: false);
            }
        }

        try
        {
            Clipboard.SetDataObject(data, copy: true);
        }
        catch (Exception)
        {
            // The clipboard is shared and briefly held by other apps; failing to take it is
            // not worth interrupting the transfer that staging already did.
        }

        ShowStatus(chosen.Length == 1 ? chosen[0].Name + " copiado." : $"{chosen.Length} itens copiados.", canRetry: false);
    }

    /// <summary>
    /// Pastes whatever this app last copied, then, if the clipboard has file drops
    /// (Explorer's, or an earlier external copy) instead, uploads those. Checked in that
    /// order because the app's own copy is what the user means by "paste here".
    /// </summary>
    private async Task PasteAsync()
    {
        if (_queue is null || _fileSystem is null) return;

        IDataObject? clipboard;
        try
        {
            clipboard = Clipboard.GetDataObject();
        }
        catch (Exception)
        {
            return;
        }

        if (clipboard is null) return;

        if (clipboard.GetDataPresent(RemoteClipboardFormat) &&
            clipboard.GetData(RemoteClipboardFormat) is string raw)
        {
            await PasteRemoteAsync(raw.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            return;
        }

        if (clipboard.GetDataPresent(DataFormats.FileDrop) &&
            clipboard.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            await EnqueueAsync((token, progress) => _queue.EnqueueUploadAsync(paths, _current, token, progress));
            await _queue.DrainAsync();
            await NavigateAsync(_current);
        }
    }

    /// <summary>
    /// Downloads the chosen remote paths and uploads them here: Copy and Paste across the
    /// window are two queue operations glued together by a temp folder, nothing more.
    /// </summary>
    private async Task PasteRemoteAsync(string[] remotePaths)
    {
        if (_staging is null || _queue is null || _fileSystem is null) return;

        var entries = new List<RemoteEntry>();
        try
        {
            foreach (var path in remotePaths)
            {
                var entry = await _fileSystem.StatAsync(path, CancellationToken.None);
                if (entry is not null) entries.Add(entry);
            }
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
            return;
        }

        if (entries.Count == 0)
        {
            ShowStatus("O que estava copiado já não existe no servidor.", canRetry: false);
            return;
        }

        var scratch = Path.Combine(_staging.Root, "colar-" + Guid.NewGuid().ToString("N")[..8]);

        try
        {
            Directory.CreateDirectory(scratch);

            ShowStatus("A copiar…", canRetry: false);
            await _queue.EnqueueDownloadAsync(entries, scratch);
            await _queue.DrainAsync();

            var local = Directory.GetFileSystemEntries(scratch);
            if (local.Length > 0)
            {
                await _queue.EnqueueUploadAsync(local, _current);
                await _queue.DrainAsync();
            }

            ClearStatus();
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
        finally
        {
            try { Directory.Delete(scratch, recursive: true); }
            catch (Exception) { }
        }

        await NavigateAsync(_current);
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (Selected().FirstOrDefault() is { } entry)
            RenveNex.App.Services.ClipboardHelper.CopyTransient(entry.FullPath, 0);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e) => await DeleteAsync();

    private async Task DeleteAsync()
    {
        var chosen = Selected();
        if (_fileSystem is null || chosen.Length == 0) return;

        // Count what is going away before asking, so the words match the weight. A folder
        // counts every file under it.
        int total;
        try
        {
            ShowStatus("A contar…", canRetry: false);
            total = 0;
            foreach (var entry in chosen)
                total += entry.IsDirectory ? (await RemoteOperations.EnumerateFilesAsync(_fileSystem, entry)).Count : 1;
            ClearStatus();
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
            return;
        }

        var target = chosen.Length == 1 ? chosen[0].FullPath : $"{chosen.Length} itens em {_current}";
        var files = total == 1 ? "1 ficheiro" : $"{total} ficheiros";

        var answer = ConfirmWindow.AskDelete(
            Window.GetWindow(this),
            "Eliminar no servidor",
            $"Eliminar {target}? Isto remove {files} e não tem retorno.",
            deleteWord: "Eliminar");

        if (!answer) return;

        try
        {
            ShowStatus("A eliminar…", canRetry: false);

            foreach (var entry in chosen)
                await RemoteOperations.DeleteRecursiveAsync(_fileSystem, entry);

            ClearStatus();
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
            await NavigateAsync(_current);
        }
    }

    /// <summary>
    /// Whether a drag started in this panel. Such a drag may carry <c>FileDrop</c> as well,
    /// so without this check an internal drag would re-upload its own selection.
    /// </summary>
    private bool IsOwnDrag(IDataObject data) =>
        data.GetDataPresent(SelfDragFormat) && data.GetData(SelfDragFormat) as string == _panelId;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = _queue is not null && e.Data.GetDataPresent(DataFormats.FileDrop) && !IsOwnDrag(e.Data)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (_queue is null || IsOwnDrag(e.Data)) return;

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

        e.Handled = true;

        // Dropping onto a folder row uploads into that folder, anywhere else into the current one.
        var entry = EntryUnder(e.OriginalSource as DependencyObject);
        var target = entry is { IsDirectory: true } ? entry.FullPath : _current;

        await EnqueueAsync((token, progress) => _queue.EnqueueUploadAsync(paths, target, token, progress));
        await _queue.DrainAsync();

        // Only the directory the user is looking at is refreshed.
        if (target == _current) await NavigateAsync(_current);
    }

    /// <summary>
    /// Remembers where the left button went down, so a later move beyond the system's drag
    /// distance can start a drag. A click with no movement still just selects.
    /// </summary>
    private void EntryList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pressing = true;
        _dragOrigin = e.GetPosition(null);
    }

    private void EntryList_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_pressing || e.LeftButton != MouseButtonState.Pressed || _fileSystem is null || _staging is null)
        {
            _pressing &= e.LeftButton == MouseButtonState.Pressed;
            return;
        }

        // An open menu or a running marquee owns the mouse; neither starts a drag.
        if (EntryList.ContextMenu is { IsOpen: true } || MarqueeSelection.IsActive(EntryList)) return;

        var moved = e.GetPosition(null) - _dragOrigin;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var chosen = Selected();
        if (chosen.Length == 0) return;

        StartDragOut(chosen);
    }

    /// <summary>
    /// Offers the selection in two formats: this panel's own, so dropping on the other panel
    /// copies remotely, and, for small files only, <see cref="DataFormats.FileDrop"/>, which
    /// Explorer accepts as real local copies. Those files are fetched into the
    /// <see cref="StagingArea"/> before the drag starts.
    /// </summary>
    private void StartDragOut(RemoteEntry[] chosen)
    {
        var data = new DataObject();
        data.SetData(RemoteClipboardFormat, string.Join('\n', chosen.Select(entry => entry.FullPath)));
        data.SetData(SelfDragFormat, _panelId);

        // Staging only while the queue is idle; otherwise the drag serves the other panel only.
        if (chosen.All(entry => !entry.IsDirectory) &&
            chosen.Sum(entry => entry.Size) <= DragOutMaxBytes &&
            _staging is not null && _fileSystem is not null &&
            _queue is not { IsBusy: true } && _preparing is null)
        {
            StageForExplorer(chosen, data);
        }
        else if (chosen.All(entry => !entry.IsDirectory) &&
                 chosen.Sum(entry => entry.Size) <= DragOutMaxBytes &&
                 _staging is not null && _fileSystem is not null)
        {
            ShowStatus("Há uma transferência a decorrer, por isso este arrasto só serve para o painel do lado. Para largar no Explorador, espere que a fila termine.", canRetry: false);
        }

        _pressing = false;

        // Copy only: a move from here would delete a file that is only a drag payload,
        // not something the user asked to move.
        DragDrop.DoDragDrop(EntryList, data, DragDropEffects.Copy);
    }

    /// <summary>
    /// How long the drag waits for its files to be staged before giving up.
    /// </summary>
    private static readonly TimeSpan DragOutStageTimeout = TimeSpan.FromSeconds(5);

    private void StageForExplorer(RemoteEntry[] chosen, DataObject data)
    {
        // The UI thread waits for these downloads, so a session that has gone quiet must not
        // hold it for longer than the deadline.
        using var deadline = new CancellationTokenSource(DragOutStageTimeout);

        try
        {
            // Shows that the drag is waiting on the download instead of looking hung.
            Mouse.OverrideCursor = Cursors.Wait;

            var staged = new List<string>(chosen.Length);
            foreach (var entry in chosen)
            {
                var local = _staging!.PathFor(entry.FullPath);

                if (!Task.Run(async () =>
                {
                    await using var destination = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None);
                    await _fileSystem!.DownloadAsync(entry.FullPath, destination, null, deadline.Token);
                }).Wait(DragOutStageTimeout))
                {
                    deadline.Cancel();
                    ShowStatus("O servidor demorou demasiado a preparar o arrasto para o Explorador. Use \"Transferir para…\", que corre em fila com progresso.", canRetry: false);
                    return;
                }

                staged.Add(local);
            }

            data.SetData(DataFormats.FileDrop, staged.ToArray());
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), canRetry: false);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Downloads the given remote paths into a folder on this machine, as a batch,
    /// one at a time on the queue. Used when another panel (e.g. the local one) asks
    /// for remote files to be pulled down.
    /// </summary>
    public async Task DownloadToAsync(IEnumerable<string> remotePaths, string localDirectory)
    {
        if (_queue is null || _fileSystem is null) return;

        var entries = new List<RemoteEntry>();
        foreach (var path in remotePaths)
        {
            var entry = await _fileSystem.StatAsync(path, CancellationToken.None);
            if (entry is not null) entries.Add(entry);
        }

        if (entries.Count == 0) return;

        await EnqueueAsync((token, progress) => _queue.EnqueueDownloadAsync(entries, localDirectory, token, progress));
        await _queue.DrainAsync();
    }

    /// <summary>
    /// Queues the given transfers again. Returns whether they were admitted; the drain and
    /// the refreshes that follow run on their own, without holding up the caller.
    /// </summary>
    public async Task<bool> RequeueAsync(IReadOnlyList<TransferRequest> requests, bool replaceExisting)
    {
        var queue = _queue;
        if (queue is null || requests.Count == 0) return false;

        // Goes through the same preparation as a fresh send, with the same indicator.
        var admitted = false;
        await EnqueueAsync(async (token, _) =>
        {
            await queue.EnqueueFilesAsync(requests, replaceExisting, token);
            admitted = true;
        });

        if (admitted)
        {
            RefreshAfterRequeueAsync(queue, requests);
        }

        return admitted;
    }

    /// <summary>
    /// Waits for a retried batch to drain, then refreshes what it may have changed: the
    /// remote listing after uploads, as long as the panel still has the same queue, and the
    /// local folder after downloads.
    /// </summary>
    private async Task RefreshAfterRequeueAsync(TransferQueue queue, IReadOnlyList<TransferRequest> requests)
    {
        await queue.DrainAsync();

        if (requests.Any(request => request.Direction == TransferDirection.Upload) && ReferenceEquals(queue, _queue))
        {
            await NavigateAsync(_current);
        }

        if (requests.Any(request => request.Direction == TransferDirection.Download))
        {
            LocalFolderWritten?.Invoke();
        }
    }

    /// <summary>
    /// Removes the given transfers from this panel's own queue, or, with no ids, every
    /// transfer that has not finished. A detached panel has no queue to touch.
    /// </summary>
    public void RemoveQueued(IReadOnlyCollection<Guid>? ids)
    {
        if (ids is null)
        {
            // "Everything" must also stop a plan that has not admitted anything yet: it has
            // no rows to remove.
            _preparation?.Cancel();
        }

        var queue = _queue;
        queue?.Remove(ids ?? queue.Items.Where(item => !item.IsFinished).Select(item => item.Id).ToArray());
    }

    private RemoteEntry? EntryUnder(DependencyObject? source)
    {
        while (source is not null && source is not ListBoxItem)
            source = VisualTreeHelper.GetParent(source);

        return (source as ListBoxItem)?.DataContext as RemoteEntry;
    }

    private RemoteEntry[] Selected() => EntryList.SelectedItems.OfType<RemoteEntry>().ToArray();

    // ---------------------------------------------------------------- status

    private void ShowStatus(string message, bool canRetry)
    {
        StatusText.Text = message;
        RetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        StatusStrip.Visibility = Visibility.Visible;
    }

    private void ClearStatus() => StatusStrip.Visibility = Visibility.Collapsed;

    private void Retry_Click(object sender, RoutedEventArgs e) => ReconnectRequested?.Invoke();
}
