using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>
/// The transfer view's log panel: timestamped lines of the session, copyable
/// whole or per selection. The lines live in a log this view doesn't own - the
/// transfer worker writes them on its own schedule, so a timer catches the
/// panel up a few times a second while it is open.
/// </summary>
public partial class FtpLogView : UserControl
{
    private readonly ObservableCollection<LogLine> _shown = new();
    private readonly DispatcherTimer _timer;
    private FtpSessionLog? _log;
    private long _lastShown;
    private volatile bool _dirty;
    // Follow the newest line while the view is scrolled to the end - scrolling
    // up through a long transfer shouldn't yank the panel back down.
    private bool _following = true;

    public FtpLogView()
    {
        InitializeComponent();
        Lines.ItemsSource = _shown;

        // Avalonia 11 turns menu accelerators into key-binding gestures nothing
        // ever executes (the wrapper panels fake them), so this isn't wired via
        // KeyBindings - but the glyph still makes the shortcut discoverable.
        Lines.AddHandler(KeyDownEvent, Lines_KeyDown, RoutingStrategies.Tunnel);
        CopySelectionItem.InputGesture = FileUi.Gesture(Key.C);

        _timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => CatchUp();

        // The list's own scroller, found once its template is in, tracks the
        // scrollbar offset so CatchUp can tell "at the end" from "scrolled up".
        Lines.TemplateApplied += (_, _) =>
        {
            if (Lines.Scroll is not ScrollViewer scroller) return;
            scroller.ScrollChanged += (_, e) =>
            {
                if (e.OffsetDelta.Y == 0) return;
                _following = scroller.Offset.Y >= scroller.Extent.Height - scroller.Viewport.Height - 1;
            };
        };
    }

    /// <summary>Binds the view to a log it doesn't own.</summary>
    public void Attach(FtpSessionLog log)
    {
        _log = log;
        log.Changed += () => _dirty = true;
        _dirty = true;
        _timer.Start();
    }

    // The timer doesn't know the view has left the screen, so the owner stops.
    public void Stop() => _timer.Stop();

    /// <summary>What the panel is currently showing.</summary>
    public IReadOnlyList<LogLine> Shown => _shown;

    public bool IsFollowing => _following;

    /// <summary>
    /// Pulls in the lines logged since the last catch-up. The timer only
    /// decides when, not what.
    /// </summary>
    public void CatchUp()
    {
        if (!_dirty || _log == null) return;
        _dirty = false;

        var fresh = _log.Since(_lastShown);
        if (fresh.Count == 0) return;
        foreach (var line in fresh) _shown.Add(line);
        _lastShown = fresh[^1].Sequence;

        while (_shown.Count > FtpSessionLog.Capacity) _shown.RemoveAt(0);
        EmptyText.IsVisible = false;

        if (_following)
            Dispatcher.UIThread.Post(
                () => (Lines.Scroll as ScrollViewer)?.ScrollToEnd(),
                DispatcherPriority.Background);
    }

    // Copies through the control's own clipboard - a desktop running under
    // xrdp owns its clipboard through xrdp, so a process-side copy lands on the
    // far machine's clipboard and is lost the moment the focus moves there.

    private async Task CopySelectionAsync()
    {
        var lines = Lines.Selection.SelectedItems!
            .OfType<LogLine>()
            .OrderBy(line => line.Sequence)
            .ToArray();
        if (lines.Length == 0) return;
        await ClipboardHelper.CopyAsync(this, FtpSessionLog.Format(lines));
    }

    private async Task CopyAllAsync()
    {
        if (_log != null)
            await ClipboardHelper.CopyAsync(this, FtpSessionLog.Format(_log.Lines));
    }

    /// <summary>Empties both the log and the panel.</summary>
    public void Clear()
    {
        _log?.Clear();
        _shown.Clear();
        EmptyText.IsVisible = true;
    }

    private async void CopySelection_Click(object? sender, RoutedEventArgs e) => await CopySelectionAsync();
    private async void CopyAll_Click(object? sender, RoutedEventArgs e) => await CopyAllAsync();
    private void Clear_Click(object? sender, RoutedEventArgs e) => Clear();

    private async void Lines_KeyDown(object? sender, KeyEventArgs e)
    {
        if (FileUi.IsCommand(e, Key.C))
        {
            e.Handled = true;
            await CopySelectionAsync();
        }
    }
}
