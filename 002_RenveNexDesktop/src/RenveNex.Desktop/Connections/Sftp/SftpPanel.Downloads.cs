/*
 * Adds copy-to-clipboard and download actions to the SFTP panel. Copying always puts the selected
 * remote paths, newline-separated, under the panel's own clipboard format. When every selected
 * entry is a file and their sizes together fit within DragOutMaxBytes, it also stages local copies
 * so the paste carries real files. Downloading asks for a local folder and passes the selection to
 * the transfer queue through EnqueueAsync, which supplies the cancellation token and progress
 * sink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RenveNex.Core.Model;

namespace RenveNex.Desktop.Connections.Sftp;

public partial class SftpPanel : UserControl, IDisposable
{
    /// <summary>
    /// Progress sink that keeps only the most recent walk report, so a caller can read Latest
    /// afterwards instead of handling each update.
    /// </summary>
    private sealed class Counter : IProgress<WalkProgress>
    {
        public WalkProgress Latest { get; private set; }

        public void Report(WalkProgress value) => Latest = value;
    }

    private sealed record SftpLoginDetails(Connection Connection,
        Core.Vault.ProtectedSecret Password, Func<string, bool> ConfirmHostKey);

    private async Task<string?> PickLocalFilePathAsync(string name)
    {
        IStorageProvider? provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // A missing provider or one that cannot open files gives null, the same result as a
        // cancelled picker.
        if (provider is null || !provider.CanOpen) return null;

        FilePickerOpenOptions options = new()
        {
            Title = "Abrir " + name + " com",
            AllowMultiple = false,
            SuggestedStartLocation = await provider.TryGetFolderFromPathAsync("/Applications"),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Aplicações")
                {
                    AppleUniformTypeIdentifiers = new[] { "com.apple.application-bundle" }
                }
            }
        };
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(options);
        // Only the first picked file is used; an empty result or an item without a local path
        // yields null.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task CopySelectedToClipboardAsync()
    {
        RemoteEntry[] selected = Selected();
        if (selected.Length == 0 || _fileSystem is null) return;

        Avalonia.Controls.TopLevel? top = TopLevel.GetTopLevel(this);
        Avalonia.Input.Platform.IClipboard? clipboard = top?.Clipboard;
        if (top is null || clipboard is null) return;

        var data = new Avalonia.Input.DataTransfer();
        var paths = new Avalonia.Input.DataTransferItem();
        paths.Set(RemoteClipboardFormat,
            string.Join('\n', selected.Select(entry => entry.FullPath)));
        data.Add(paths);

        // For example, three files of 2 MB each are staged only if 6 MB is within DragOutMaxBytes;
        // any directory in the selection skips staging and copies paths alone.
        if (selected.All(entry => !entry.IsDirectory) && selected.Sum(entry => entry.Size) <= DragOutMaxBytes
            && _staging is not null)
        {
            try
            {
                foreach (IStorageItem item in await StageAsync(selected, top.StorageProvider, CancellationToken.None))
                    data.Add(Avalonia.Input.DataTransferItem.CreateFile(item));
            }
            catch (Exception ex)
            {
                // A staging failure is reported, but the path-only clipboard data is still set
                // below.
                ShowStatus(DescribeError(ex));
            }
        }

        try
        {
            // Clipboard errors are swallowed, so the status message below appears even if setting
            // the data failed.
            await clipboard.SetDataAsync(data);
        }
        catch (Exception)
        {
        }
        ShowStatus(selected.Length == 1 ? selected[0].Name + " copiado." : $"{selected.Length} itens copiados.");
    }

    private async void OnDownloadSelected(object? sender, RoutedEventArgs e)
    {
        RemoteEntry[] chosen = Selected();
        if (chosen.Length == 0 || _queue is null) return;

        IStorageProvider? provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || !provider.CanPickFolder) return;

        FolderPickerOpenOptions options = new()
        {
            Title = "Transferir para",
            AllowMultiple = false
        };
        IReadOnlyList<IStorageFolder> picked = await provider.OpenFolderPickerAsync(options);
        string? folder = picked.FirstOrDefault()?.TryGetLocalPath();
        if (folder is null) return;

        // _queue is read again after the folder picker has been awaited, and the local copy is
        // what the enqueue lambda captures.
        TransferQueue? queue = _queue;
        if (queue is null) return;

        await EnqueueAsync((token, progress) =>
            queue.EnqueueDownloadAsync(chosen, folder, token, progress));
    }
}
