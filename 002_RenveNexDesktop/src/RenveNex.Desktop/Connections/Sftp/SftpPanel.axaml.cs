using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// The SFTP file browser: a remote file list, a queue strip and a status
/// area, wired to the <see cref="TransferQueue"/> of its session.
/// </summary>
public partial class SftpPanel : UserControl, IDisposable
{
    private void RefreshQueue()
    {
        if (!ShowsQueueStrip)
        {
            QueueStrip.IsVisible = false;
            return;
        }
        var preparing = _preparing;
        if (preparing != null)
        {
            // The walk is where a big transfer spends its first seconds, so
            // the user watches it happen instead of wondering whether
            // anything did. There is no known total to divide by yet.
            var walk = preparing.Latest;
            QueueStrip.IsVisible = true;
            QueueProgress.IsIndeterminate = true;
            QueueSummary.Text = walk.Files == 1 ? "A preparar… 1 ficheiro encontrado" : $"A preparar… {walk.Files} ficheiros encontrados";
            QueueItems.ItemsSource = new[] { new QueueLine(walk.Folder, "a ler") };
            return;
        }
        // Clearing the flag only after the preparing branch means it stays set while a walk runs,
        // so the real list is drawn on the first refresh after preparation ends.
        if (!_queueDirty || _queue == null) return;
        _queueDirty = false;
        // The preparing branch turned this on, so the bar must be switched back to determinate
        // here.
        QueueProgress.IsIndeterminate = false;
        var items = _queue.Items;
        if (items.Count == 0)
        {
            QueueStrip.IsVisible = false;
            return;
        }
        QueueStrip.IsVisible = true;
        var done = items.Count(item => item.State == TransferState.Completed);
        var failed = items.Count(item => item.State == TransferState.Failed);
        // Progress is always relative to the whole batch, so the bar itself is
        // what says how much is left.
        var total = items.Sum(item => item.Size);
        var moved = items.Sum(item => item.Transferred);
        // Guarded for an empty or all-zero-size batch and capped at 100. For example, three
        // 100-byte files with 150 bytes moved give 50.
        QueueProgress.Value = total == 0 ? 0 : Math.Min(100, moved * 100.0 / total);
        QueueSummary.Text = failed > 0 ? $"{done} de {items.Count} concluídos, {failed} com erro" : $"{done} de {items.Count} concluídos";
        // OrderBy is stable and false sorts before true, so unfinished rows come first in queue
        // order. Only 40 rows are drawn, but the summary above still counts every item.
        QueueItems.ItemsSource = items
            .OrderBy(item => item.IsFinished)
            .Take(40)
            .Select(item => new QueueLine(item.Label, Describe(item)))
            .ToArray();
    }

    /// <summary>Clears the strip once every transfer has succeeded and stayed done for AutoClearAfter.</summary>
    private void MaybeAutoClear()
    {
        if (_queue == null || !QueueStrip.IsVisible) return;
        var items = _queue.Items;
        // An empty queue does not count as settled.
        var allFinished = items.Count > 0 && items.All(item => item.IsFinished);
        var allGood = allFinished && items.All(item => item.State != TransferState.Failed);
        if (!allGood)
        {
            _settledAt = null;
            return;
        }
        // The wait starts on the first tick that finds everything succeeded. Any unfinished or
        // failed item resets it above, so a new transfer restarts the full AutoClearAfter wait.
        _settledAt ??= DateTime.UtcNow;
        if (DateTime.UtcNow - _settledAt.Value < AutoClearAfter) return;
        _settledAt = null;
        _queue.ClearFinished();
        QueueStrip.IsVisible = false;
    }

    private static string Describe(TransferItem item) => item.State switch
    {
        TransferState.Completed => "concluído",
        TransferState.Cancelled => "cancelado",
        TransferState.Failed => item.Error ?? "erro",
        TransferState.Pending => "em espera",
        _ => item.Size == 0 ? "a transferir" : $"{item.Transferred * 100 / Math.Max(1L, item.Size)}%",
    };

    private async void NewFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (_fileSystem == null || FileUi.OwnerOf(this) is not { } owner) return;
        var name = await Views.PromptWindow.AskAsync(owner, "Nova pasta", "Nome da pasta");
        if (string.IsNullOrWhiteSpace(name)) return;
        await CreateFolderAsync(name);
    }

    public async Task CreateFolderAsync(string name)
    {
        if (_fileSystem == null) return;
        try
        {
            await _fileSystem.CreateDirectoryAsync(RemotePath.Combine(_current, name.Trim()));
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
        }
    }

    private async void Rename_Click(object? sender, RoutedEventArgs e)
    {
        if (_fileSystem == null || Selected().FirstOrDefault() is not { } entry) return;
        if (FileUi.OwnerOf(this) is not { } owner) return;
        var name = await Views.PromptWindow.AskAsync(owner, "Mudar o nome", "Novo nome", entry.Name);
        // An unchanged name makes no server call.
        if (string.IsNullOrWhiteSpace(name) || name == entry.Name) return;
        await RenameAsync(entry, name);
    }

    public async Task RenameAsync(RemoteEntry entry, string name)
    {
        if (_fileSystem == null) return;
        try
        {
            await _fileSystem.RenameAsync(entry.FullPath, RemotePath.Combine(_current, name.Trim()));
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
        }
    }

    private async void Permissions_Click(object? sender, RoutedEventArgs e)
    {
        if (_fileSystem == null || Selected().FirstOrDefault() is not { } entry) return;
        if (FileUi.OwnerOf(this) is not { } owner) return;
        var typed = await Views.PromptWindow.AskAsync(owner, "Permissões", $"Modo octal para {entry.Name} (actual {entry.PermissionsText})", entry.PermissionsText);
        // Null means the dialog was dismissed. An empty answer still goes on to be reported as an
        // invalid mode.
        if (typed == null) return;
        await ChangePermissionsAsync(entry, typed);
    }

    public async Task ChangePermissionsAsync(RemoteEntry entry, string typed)
    {
        if (_fileSystem == null) return;
        if (RemoteEntry.ParsePermissions(typed) is not { } mode)
        {
            ShowStatus($"'{typed}' não é um modo octal válido. Use algo como 644 ou 755.", false);
            return;
        }
        try
        {
            await _fileSystem.ChangePermissionsAsync(entry.FullPath, mode);
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
        }
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e) => await CopyAsync();
    private async void Paste_Click(object? sender, RoutedEventArgs e) => await PasteAsync();

    private async Task CopyAsync()
    {
        await CopySelectedToClipboardAsync();
    }

    private async Task PasteAsync()
    {
        await PasteFromClipboardAsync();
    }

    /// <summary>
    /// Drops downloaded copies of <paramref name="remotePaths"/> into this
    /// folder: stat, pull them aside, push them back under the folder on
    /// screen. What Paste does when the clipboard holds rows rather than
    /// files, and what a test can drive without building clipboard formats.
    /// </summary>
    public async Task PasteRemoteAsync(string[] remotePaths)
    {
        if (_staging == null || _queue is not { } queue || _fileSystem == null) return;
        var entries = new List<RemoteEntry>();
        try
        {
            foreach (var path in remotePaths)
                if (await _fileSystem.StatAsync(path) is { } entry) entries.Add(entry);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
            return;
        }
        // StatAsync returns nothing for paths removed since the copy, so this is reached when all
        // of them are gone.
        if (entries.Count == 0)
        {
            ShowStatus("O que estava copiado já não existe no servidor.", false);
            return;
        }
        // A fresh folder per paste keeps two pastes from mixing their downloads.
        var scratch = Path.Combine(_staging.Root, "colar-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(scratch);
            ShowStatus("A copiar…", false);
            await queue.EnqueueDownloadAsync(entries, scratch);
            await queue.DrainAsync();
            // Listed only after the download drain, so the files are already there. Only top-level
            // entries are handed to the upload.
            var downloaded = Directory.GetFileSystemEntries(scratch);
            if (downloaded.Length > 0)
            {
                await queue.EnqueueUploadAsync(downloaded, _current);
                await queue.DrainAsync();
            }
            ClearStatus();
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
        }
        finally
        {
            // Runs on success and failure alike. A scratch folder that cannot be removed is left
            // behind without a message.
            try { Directory.Delete(scratch, true); } catch (Exception) { }
        }
        await NavigateAsync(_current);
    }

    private async void CopyPath_Click(object? sender, RoutedEventArgs e)
    {
        if (Selected().FirstOrDefault() is { } entry)
            await Services.ClipboardHelper.CopyAsync(this, entry.FullPath);
    }
    private async void Delete_Click(object? sender, RoutedEventArgs e) => await DeleteAsync();

    private async Task DeleteAsync()
    {
        var chosen = Selected();
        if (_fileSystem == null || chosen.Length == 0 || FileUi.OwnerOf(this) is not { } owner) return;
        // Count first: a folder deletes file by file, and the confirmation
        // should say how much is about to go.
        int files;
        try
        {
            ShowStatus("A contar…", false);
            files = 0;
            foreach (var entry in chosen)
                files += entry.IsDirectory
                    ? (await RemoteOperations.EnumerateFilesAsync(_fileSystem, entry, CancellationToken.None)).Count
                    : 1;
            ClearStatus();
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
            return;
        }
        var which = chosen.Length == 1 ? chosen[0].FullPath : $"{chosen.Length} itens em {_current}";
        var count = files == 1 ? "1 ficheiro" : $"{files} ficheiros";
        if (!await Views.ConfirmWindow.AskDeleteAsync(owner, "Eliminar no servidor", $"Eliminar {which}? Isto remove {count} e não tem retorno.", "Eliminar"))
            return;
        await DeleteConfirmedAsync(chosen);
    }

    /// <summary>
    /// Deletes rows that have already been confirmed. Kept apart from the
    /// dialog so the confirmed outcome can be driven directly too.
    /// </summary>
    public async Task DeleteConfirmedAsync(IReadOnlyList<RemoteEntry> chosen)
    {
        if (_fileSystem == null) return;
        try
        {
            ShowStatus("A eliminar…", false);
            foreach (var entry in chosen)
                await RemoteOperations.DeleteRecursiveAsync(_fileSystem, entry);
            ClearStatus();
            await NavigateAsync(_current);
        }
        catch (Exception ex)
        {
            ShowStatus(DescribeError(ex), false);
            // Refreshed on failure too, since entries before the failing one may already be gone.
            await NavigateAsync(_current);
        }
    }

    // --- dragging rows between the two panes -------------------------------
    //
    // Uploading means handing the dropped local paths to the queue; dragging
    // out means staging local copies of the remote files and handing those
    // to the platform's drag and drop.

    private bool IsOwnDrag(IDataTransfer data) =>
        data.Contains(SelfDragFormat) && data.TryGetValue(SelfDragFormat) == _panelId;

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = _queue != null
            && e.DataTransfer.Contains(DataFormat.File)
            && !IsOwnDrag(e.DataTransfer)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (_queue is not { } queue || IsOwnDrag(e.DataTransfer)) return;
        var paths = e.DataTransfer.TryGetFiles()?.Select(item => item.TryGetLocalPath())
            .OfType<string>().ToArray() ?? [];
        if (paths.Length == 0) return;
        e.Handled = true;
        // Dropping onto a folder row uploads into that folder. Anywhere else uploads into the
        // folder on screen.
        var target = EntryUnder(e.Source as Visual) is { IsDirectory: true } folder
            ? folder.FullPath
            : _current;
        await EnqueueAsync((token, progress) => queue.EnqueueUploadAsync(paths, target, token, progress));
        await queue.DrainAsync();
        // A drop into a subfolder does not change the rows shown here, so only a drop into the
        // current folder refreshes.
        if (target == _current) await NavigateAsync(_current);
    }

    private void EntryList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // An empty spot starts a rubber band, not a drag: remembering the
        // press is what keeps the two apart.
        _pressing = point.Properties.IsLeftButtonPressed && EntryUnder(e.Source as Visual) != null;
        _press = _pressing ? e : null;
        _dragOrigin = point.Position;
    }

    private async void EntryList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_pressing || _press is not { } press || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || _fileSystem == null || _staging == null)
        {
            // Once the button is released, the press is forgotten, so a later move with the button
            // down does not drag.
            _pressing &= e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
            return;
        }
        if (EntryMenu.IsOpen || MarqueeSelection.IsActive(EntryList)) return;
        var distance = e.GetPosition(this) - _dragOrigin;
        // While ShouldCollapse reports true for the distance moved, no drag starts yet.
        if (DeferredSelection.ShouldCollapse(distance)) return;
        var chosen = Selected();
        // Cleared before the await, so pointer moves during the drag cannot start a second one.
        _pressing = false;
        if (chosen.Length == 0) return;
        await StartDragAsync(chosen, press);
    }

    private async Task<IReadOnlyList<IStorageItem>> StageAsync(
        IEnumerable<RemoteEntry> chosen, IStorageProvider storage, CancellationToken token)
    {
        var staged = new List<IStorageItem>();
        foreach (var entry in chosen)
        {
            var local = _staging!.PathFor(entry.FullPath);
            var fileSystem = _fileSystem!;
            // The download and disk writes run off the UI thread. FileMode.Create replaces a copy
            // staged earlier under the same path.
            await Task.Run(async () =>
            {
                await using var destination = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None);
                await fileSystem.DownloadAsync(entry.FullPath, destination, cancellationToken: token);
            }, token);
            // A staged file the storage provider cannot resolve is left out of the drag without a
            // message.
            if (await storage.TryGetFileFromPathAsync(local) is { } file)
                staged.Add(file);
        }
        return staged;
    }

    /// <summary>Downloads the given remote paths into a local folder, whole folders included.</summary>
    public async Task DownloadToAsync(IEnumerable<string> remotePaths, string localDirectory)
    {
        var queue = _queue;
        if (queue == null || _fileSystem == null) return;
        var entries = new List<RemoteEntry>();
        foreach (var remotePath in remotePaths)
            if (await _fileSystem.StatAsync(remotePath) is { } entry) entries.Add(entry);
        if (entries.Count == 0) return;
        await EnqueueAsync((token, progress) => queue.EnqueueDownloadAsync(entries, localDirectory, token, progress));
        await queue.DrainAsync();
    }

    /// <summary>
    /// Puts finished transfers back on this pane's queue to run again,
    /// replacing what is already at the destination when asked to.
    /// </summary>
    public async Task<bool> RequeueAsync(IReadOnlyList<TransferRequest> requests, bool replaceExisting)
    {
        var queue = _queue;
        if (queue == null || requests.Count == 0) return false;
        var admitted = false;
        await EnqueueAsync(async (token, _) =>
        {
            await queue.EnqueueFilesAsync(requests, replaceExisting, token);
            admitted = true;
        });
        // Not awaited, so the caller returns once the requests are admitted rather than after they
        // have run.
        if (admitted) _ = RefreshAfterRequeueAsync(queue, requests);
        return admitted;
    }

    private async Task RefreshAfterRequeueAsync(TransferQueue queue, IReadOnlyList<TransferRequest> requests)
    {
        await queue.DrainAsync();
        // Only a re-run that reached this pane's own server is its business;
        // one that landed on the local side is announced for the local folder.
        if (requests.Any(request => request.Direction == TransferDirection.Upload) && queue == _queue)
            await NavigateAsync(_current);
        if (requests.Any(request => request.Direction == TransferDirection.Download))
            LocalFolderWritten?.Invoke();
    }

    /// <summary>
    /// Removes transfers that have not finished.
    ///
    /// With no ids it also stops whatever is still being prepared, so Cancel
    /// helps while a large folder is being walked rather than only after.
    /// </summary>
    public void RemoveQueued(IReadOnlyCollection<Guid>? ids)
    {
        // No ids cancels any preparation and then removes every unfinished item.
        if (ids == null) _preparation?.Cancel();
        if (_queue is not { } queue) return;
        queue.Remove(ids ?? queue.Items.Where(item => !item.IsFinished).Select(item => item.Id).ToArray());
    }

    /// <summary>
    /// The transfer queue of this pane's session. Null for a panel that is
    /// waiting for its first connection.
    /// </summary>
    public TransferQueue? Queue => _queue;

    private RemoteEntry? EntryUnder(Visual? source)
    {
        while (source != null && source is not ListBoxItem)
        {
            // Reaching the list itself means the pointer is on empty space, not a row.
            if (source == EntryList) return null;
            source = source.GetVisualParent();
        }
        return (source as ListBoxItem)?.DataContext as RemoteEntry;
    }

    /// <summary>Selects the rows with these names, for tests and scripted use.</summary>
    public void Select(params string[] names)
    {
        EntryList.Selection.Clear();
        var list = Entries;
        for (var i = 0; i < list.Count; i++)
            if (names.Contains(list[i].Name, StringComparer.Ordinal))
                EntryList.Selection.Select(i);
    }

    private RemoteEntry[] Selected() =>
        EntryList.Selection.SelectedItems.OfType<RemoteEntry>().ToArray();

    // --- the status area -----------------------------------------------------

    private void ShowStatus(string message, bool canRetry = false)
    {
        StatusText.Text = message;
        RetryButton.IsVisible = canRetry;
        StatusStrip.IsVisible = true;
    }

    private void ClearStatus() => StatusStrip.IsVisible = false;

    private void Retry_Click(object? sender, RoutedEventArgs e)
    {
        // The event is raised even when there is no login to reconnect with.
        if (_login != null) ConnectAsync();
        ReconnectRequested?.Invoke();
    }
}
