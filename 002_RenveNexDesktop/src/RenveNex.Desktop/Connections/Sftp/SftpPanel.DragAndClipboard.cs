/*
 * Copies remote files between this panel and the desktop or clipboard, and uploads local files
 * into the current remote folder. Pasting and picking both turn local paths into an upload job on
 * the shared queue, wait for the queue to drain, then reload the current folder. Dragging packs
 * the chosen remote paths and this panel's id into one item, and adds locally staged copies only
 * when the drag can leave the app.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RenveNex.Desktop.Connections.Sftp;

public partial class SftpPanel : UserControl, IDisposable
{
    private async Task PasteFromClipboardAsync()
    {
        // The queue is kept in a local so the upload lambda and the drain use the same instance
        // even if the field changes during an await.
        var queue = _queue;
        if (queue == null || _fileSystem == null) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;

        IAsyncDataTransfer? data;
        try
        {
            // A failed clipboard read is ignored and the paste does nothing.
            data = await clipboard.TryGetDataAsync();
        }
        catch (Exception)
        {
            return;
        }
        if (data == null) return;

        using (data)
        {
            // The remote format takes precedence over local files; it holds newline-joined full
            // paths, and empty lines are dropped.
            if (data.Contains(RemoteClipboardFormat) && await data.TryGetValueAsync(RemoteClipboardFormat) is { } remote)
            {
                await PasteRemoteAsync(remote.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                return;
            }

            var files = await data.TryGetFilesAsync();
            // Files without a local path are skipped; a null file list gives an empty array, so
            // nothing is uploaded.
            var paths = files?.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray() ?? Array.Empty<string>();
            if (paths.Length == 0) return;

            await EnqueueAsync((token, progress) => UploadPathsAsync(queue, paths, token, progress));
            await queue.DrainAsync();
            await NavigateAsync(_current);
        }
    }

    private async Task StartDragAsync(RemoteEntry[] chosen, PointerPressedEventArgs press)
    {
        var data = new DataTransfer();
        var item = new DataTransferItem();
        // For example, entries /a/x and /a/y are stored as "/a/x\n/a/y".
        item.Set(RemoteClipboardFormat, string.Join('\n', chosen.Select(entry => entry.FullPath)));
        item.Set(SelfDragFormat, _panelId);
        data.Add(item);

        // Staged copies are offered only for plain files whose total size is at most
        // DragOutMaxBytes, and only when staging and the file system exist.
        var canDragOut = chosen.All(entry => !entry.IsDirectory)
            && chosen.Sum(entry => entry.Size) <= DragOutMaxBytes
            && _staging != null
            && _fileSystem != null;
        var busy = _queue is { IsBusy: true } || _preparing != null;

        IStorageProvider? storage = null;
        if (canDragOut && !busy)
            storage = TopLevel.GetTopLevel(this)?.StorageProvider;

        if (storage != null)
        {
            // If staging times out or fails, a status is shown and the drag still starts with only
            // the remote paths.
            using var timeout = new CancellationTokenSource(DragOutStageTimeout);
            try
            {
                Cursor = new Cursor(StandardCursorType.Wait);
                foreach (var file in await StageAsync(chosen, storage, timeout.Token))
                    data.Add(DataTransferItem.CreateFile(file));
            }
            catch (OperationCanceledException)
            {
                ShowStatus("O servidor demorou demasiado a preparar o arrasto para o Finder. Use \"Transferir para…\", que corre em fila com progresso.", false);
            }
            catch (Exception ex)
            {
                ShowStatus(DescribeError(ex), false);
            }
            finally
            {
                Cursor = null;
            }
        }
        else if (canDragOut)
        {
            ShowStatus("Há uma transferência a decorrer, por isso este arrasto só serve para o painel do lado. Para largar no Finder, espere que a fila termine.", false);
        }

        try
        {
            // Drag failures are ignored.
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
        }
        catch (Exception)
        {
        }
    }

    private async void PickAndUpload()
    {
        if (_queue == null) return;
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage == null || !storage.CanOpen) return;

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            Title = "Enviar para " + _current,
        });
        var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
        if (paths.Length == 0) return;

        var queue = _queue;
        // The queue is read again after the picker, because it may have been cleared while the
        // dialog was open.
        if (queue == null) return;

        await EnqueueAsync((token, progress) => UploadPathsAsync(queue, paths, token, progress));
        await queue.DrainAsync();
        await NavigateAsync(_current);
    }
}
