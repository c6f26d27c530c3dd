using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// Pede, por cada descarga, onde guardar o ficheiro antes de o CEF o gravar no disco.
/// </summary>
public sealed class SiteDownloadHandler(Func<TopLevel?> owner) : CefDownloadHandler
{
    protected override bool CanDownload(CefBrowser browser, string url, string requestMethod) => true;

    /// O CEF entrega a descarga numa thread dele e o diálogo de gravação tem de nascer na
    /// do `Dispatcher`. O callback é largado no fim da pergunta, com ou sem destino.
    protected override bool OnBeforeDownload(CefBrowser browser, CefDownloadItem downloadItem, string suggestedName,
        CefBeforeDownloadCallback callback)
    {
        // Returning true keeps the download waiting on the callback. The task is not awaited, so
        // picker failures are caught inside AskAsync.
        Dispatcher.UIThread.Post(() => _ = AskAsync(suggestedName, callback));
        return true;
    }

    private async Task AskAsync(string suggestedName, CefBeforeDownloadCallback callback)
    {
        string? path = null;
        try
        {
            if (owner() is { } top)
            {
                var storage = top.StorageProvider;
                var downloads = await storage.TryGetWellKnownFolderAsync(WellKnownFolder.Downloads);
                IStorageFile? file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    SuggestedFileName = suggestedName,
                    SuggestedStartLocation = downloads,
                    ShowOverwritePrompt = true,
                });
                // A picked file with no local path, like a cancelled picker, leaves path null, and
                // the download is not started.
                path = file?.TryGetLocalPath();
            }
        }
        catch (Exception)
        {
            // Owner fechado, picker falhado: sem `Continue` a descarga fica por fazer.
        }
        if (path is not null) callback.Continue(path, showDialog: false);
        // Disposed on every path, after Continue when there is one.
        callback.Dispose();
    }
}
