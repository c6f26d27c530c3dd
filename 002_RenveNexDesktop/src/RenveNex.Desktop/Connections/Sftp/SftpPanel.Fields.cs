using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// One file-manager panel. Two instances sit side by side in the SFTP
/// tab.
/// </summary>
public partial class SftpPanel : UserControl, IDisposable
{
    #region Fields (static)
    /// <summary>
    /// How long a drag may sit after leaving the window before we
    /// treat it as given up on.
    /// </summary>
    static readonly TimeSpan DragOutStageTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a resolved queue keeps its row before clearing itself.
    /// </summary>
    static readonly TimeSpan AutoClearAfter = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Offered on a copy so the drop handler can tell which panel the
    /// files came out of.
    /// </summary>
    public static readonly DataFormat<string> SelfDragFormat =
        DataFormat.CreateStringApplicationFormat("RenveNex.SftpPanel.Source");

    /// <summary>
    /// A copy from one panel onto the other. The payload is a list of
    /// remote paths, one per line.
    /// </summary>
    public static readonly DataFormat<string> RemoteClipboardFormat =
        DataFormat.CreateStringApplicationFormat("RenveNex.SftpPanel.RemoteFiles");
    #endregion

    #region Methods
    void OrderingChanged(FileListOrder col) { ShowEntries(); }
    /// <summary>
    /// Every change to the queue refreshes the row and decides
    /// whether it should go on its own.
    /// </summary>
    void QueueChanged(object? o, EventArgs e)
    {
        RefreshQueue();
        MaybeAutoClear();
    }
    void EntryMenu_Opening(object? s, System.ComponentModel.CancelEventArgs e)
    {
        _pressing = false;
        NameTheOtherPanel();
    }
    void OnPointerReleased(object? s, PointerReleasedEventArgs e) { _pressing = false; }
    void OnCaptureLost(object? s, PointerCaptureLostEventArgs e) { _pressing = false; }
    #endregion
}
