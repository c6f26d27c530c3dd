/*
 * Shows a terminal emulator screen with scrollback, a scrollbar, mouse selection, a clipboard menu
 * and keyboard input. Output handed to AppendOutput, which may be called off the UI thread, is
 * buffered under a lock and written to the screen on the UI thread in bounded chunks. After each
 * write, Redraw copies the visible lines into one row view per screen row and invalidates the
 * overlay that paints the selection and cursor. Typed text, translated keys and pasted text all go
 * through Send, which returns the view to the live screen, registers the expected echo and raises
 * DataEntered. The scroll position is an offset back from the live screen, while the selection
 * uses absolute line numbers (dropped lines plus index), so it stays on the same text as old
 * history is discarded.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Connections;

public sealed class TerminalControl : Control
{
    /// <summary>
    /// Caps how much text one Flush writes, so a large backlog is spread over several dispatcher
    /// turns instead of blocking one.
    /// </summary>
    const int MaxCharactersPerFlush = 256 * 1024;
    /// <summary>
    /// Width kept free on the right for the scrollbar in measure, arrange and the character grid.
    /// </summary>
    const double ScrollBarWidth = 20;

    /// <summary>
    /// Row views sit at the start of VisualChildren, ahead of the overlay and scrollbar, so those
    /// two draw above the rows.
    /// </summary>
    readonly List<TerminalRowView> _rowViews = [];
    readonly TerminalOverlay _overlay;
    readonly ScrollBar _scrollBar;
    TerminalPaint _paint = TerminalPaint.Fallback;
    /// <summary>
    /// The scrollback generation last seen by Redraw; when the screen reports a different one, the
    /// scroll offset and selection are reset.
    /// </summary>
    int _historyGeneration = -1;
    /// <summary>
    /// Output waiting for Flush; it is also the lock that guards _flushScheduled.
    /// </summary>
    readonly StringBuilder _pending = new();
    /// <summary>
    /// True while a Flush is posted, so further appends only add text instead of posting again.
    /// </summary>
    bool _flushScheduled;
    /// <summary>
    /// Last grid applied by SizeChanged; zero until the first size change.
    /// </summary>
    int _columns, _rows;
    // Lines scrolled back from the live screen; 0 follows the output.
    int _scrollOffset;
    // Selection ends as (line counted from the first line ever kept, column); null when none.
    (long Line, int Column)? _anchor;
    ((long Line, int Column) Start, (long Line, int Column) End)? _selection;
    /// <summary>
    /// Replaced by BuildContextMenu; its IsEnabled is set from the selection each time the menu
    /// opens.
    /// </summary>
    MenuItem _copyItem = new();
    /// <summary>
    /// Starts at 120 by 32 until the first size change resizes it to the real grid.
    /// </summary>
    readonly TerminalScreen _screen = new(120, 32);

    /// <summary>
    /// Raised with every piece of input text that should go to the other end.
    /// </summary>
    public event Action<string>? DataEntered;

    public TerminalControl()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        _overlay = new TerminalOverlay(RenderOverlay);
        _scrollBar = new ScrollBar { Orientation = Orientation.Vertical, AllowAutoHide = false, SmallChange = 1 };
        _scrollBar.Scroll += (_, e) =>
        {
            // The scrollbar value is the first shown line, so the offset is its distance from the
            // end: 100 history lines and value 90 give offset 10.
            _scrollOffset = _screen.ScrollbackCount - (int)Math.Round(e.NewValue);    // Redraw keeps it within the history
            Redraw();
        };
        VisualChildren.Add(_overlay);
        VisualChildren.Add(_scrollBar);
        // Also a logical child, so the scrollbar receives styles and resources through the logical
        // tree.
        LogicalChildren.Add(_scrollBar);
        ContextMenu = BuildContextMenu();
        ContextMenu.Opening += (_, _) => _copyItem.IsEnabled = _selection is not null;
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        Loaded += (_, _) =>
        {
            ApplyTheme();
            Focus();
        };
        // Only a change in whole cells resizes the screen and raises GridChanged; pixel changes
        // within the same grid are ignored.
        SizeChanged += (_, _) =>
        {
            var size = CharacterGrid();
            if (size.Columns != _columns || size.Rows != _rows)
            {
                _columns = size.Columns;
                _rows = size.Rows;
                _screen.Resize(size.Columns, size.Rows);
                Redraw();
                GridChanged?.Invoke(size.Columns, size.Rows);
            }
        };
        // Applied again on Loaded, when the control is in the tree and theme resources can be
        // found.
        ApplyTheme();
    }

    void ApplyTheme()
    {
        var fallback = TerminalPaint.Fallback;
        // Uses the resource for the current theme variant if it is a brush, otherwise the
        // fallback.
        IBrush Brush(string key, IBrush other) =>
            this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : other;
        var accent = Brush("Accent", fallback.Typed);
        // The selection is the accent colour at 35% opacity; a non-solid accent falls back to the
        // default selection brush.
        var selection = accent is ISolidColorBrush solid ? new ImmutableSolidColorBrush(solid.Color, 0.35) : fallback.Selection;
        _paint = new TerminalPaint(TerminalFont.Shared, Brush("TerminalBg", fallback.Background),
            Brush("TerminalFg", fallback.Foreground), accent, selection, ActualThemeVariant == ThemeVariant.Dark);
        InvalidateVisual();
        Redraw();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        _scrollBar.Measure(new Size(ScrollBarWidth, availableSize.Height));
        var font = _paint.Font;
        // With unbounded space the control asks for the current grid plus the scrollbar; otherwise
        // it takes all it is offered.
        return new Size(
            double.IsInfinity(availableSize.Width) ? _screen.Columns * font.CellWidth + ScrollBarWidth : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? _screen.Rows * font.CellHeight : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var font = _paint.Font;
        // Rows are stacked from the top, one cell height each, as wide as the screen's columns.
        for (int i = 0; i < _rowViews.Count; i++)
            _rowViews[i].Arrange(new Rect(0, i * font.CellHeight, _screen.Columns * font.CellWidth, font.CellHeight));
        // The overlay covers everything left of the scrollbar; Max keeps the width non-negative
        // when the control is narrower than the bar.
        _overlay.Arrange(new Rect(0, 0, Math.Max(finalSize.Width - ScrollBarWidth, 0), finalSize.Height));
        _scrollBar.Arrange(new Rect(Math.Max(finalSize.Width - ScrollBarWidth, 0), 0, ScrollBarWidth, finalSize.Height));
        return finalSize;
    }

    /// <summary>
    /// Only the background is drawn here; rows and overlay paint on top.
    /// </summary>
    public override void Render(DrawingContext context) =>
        context.FillRectangle(_paint.Background, new Rect(Bounds.Size));

    /// <summary>
    /// Only the first append of a batch posts a Flush; later appends just extend the pending text.
    /// </summary>
    public void AppendOutput(string text)
    {
        lock (_pending)
        {
            _pending.Append(text);
            if (_flushScheduled) return;
            _flushScheduled = true;
        }
        Dispatcher.UIThread.Post(Flush, DispatcherPriority.Background);
    }

    /// Redraws at most a bounded amount per dispatcher turn and schedules the
    /// rest for a later turn.
    void Flush()
    {
        string chunk;
        lock (_pending)
        {
            int count = Math.Min(_pending.Length, MaxCharactersPerFlush);
            // Keeps a surrogate pair together: if the last character taken is a high surrogate and
            // more text remains, it waits for the next chunk, so 262144 becomes 262143.
            if (count < _pending.Length && char.IsHighSurrogate(_pending[count - 1])) count--;
            chunk = _pending.ToString(0, count);
            _pending.Remove(0, count);
            // Stays true while text remains, so appends do not post a second Flush while this one
            // reposts itself.
            _flushScheduled = _pending.Length > 0;
        }
        if (_flushScheduled)
            Dispatcher.UIThread.Post(Flush, DispatcherPriority.Background);
        // Total lines ever pushed into history; the difference after the write is how many lines
        // were added.
        long before = _screen.ScrollbackDropped + _screen.ScrollbackCount;
        _screen.Write(chunk);
        // A view scrolled back stays on the lines it shows while output goes on.
        if (_scrollOffset > 0)
            _scrollOffset += (int)(_screen.ScrollbackDropped + _screen.ScrollbackCount - before);
        Redraw();
    }

    /// The first shown line, counted in scrollback plus screen.
    int FirstShown => _screen.ScrollbackCount - _scrollOffset;

    /// <summary>
    /// Indices below ScrollbackCount read history, the rest read screen rows: with 100 history
    /// lines, index 103 is screen row 3.
    /// </summary>
    ReadOnlySpan<TerminalCell> Line(int index) => index < _screen.ScrollbackCount
        ? _screen.ScrollbackRow(index)
        : _screen.ScreenRow(index - _screen.ScrollbackCount);

    /// Paints the emulated screen, or the part of scrollback plus screen the
    /// view is scrolled to, one row view per screen row.
    void Redraw()
    {
        // A new generation means the absolute line numbers no longer match, so the view returns to
        // the live screen and the selection is dropped.
        if (_screen.ScrollbackGeneration != _historyGeneration)
        {
            _historyGeneration = _screen.ScrollbackGeneration;
            _scrollOffset = 0;
            _selection = null;
        }
        // This clamp is what keeps wheel and scrollbar changes within the history.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, _screen.ScrollbackCount);
        if (_rowViews.Count != _screen.Rows)
        {
            while (_rowViews.Count < _screen.Rows)
            {
                var row = new TerminalRowView();
                _rowViews.Add(row);
                // Inserted right after the existing rows, before the overlay and scrollbar.
                VisualChildren.Insert(_rowViews.Count - 1, row);
            }
            while (_rowViews.Count > _screen.Rows)
            {
                VisualChildren.Remove(_rowViews[^1]);
                _rowViews.RemoveAt(_rowViews.Count - 1);
            }
            InvalidateArrange();
        }
        var first = FirstShown;
        for (int i = 0; i < _rowViews.Count; i++)
            _rowViews[i].Update(Line(first + i), _paint);
        // The range is 0 to ScrollbackCount with a viewport of one screen, so following the output
        // puts the value at the maximum.
        _scrollBar.Maximum = _screen.ScrollbackCount;
        _scrollBar.ViewportSize = _screen.Rows;
        _scrollBar.LargeChange = _screen.Rows;
        _scrollBar.Value = first;
        _overlay.InvalidateVisual();
    }

    /// The selection and the cursor, over the rows.
    void RenderOverlay(DrawingContext context)
    {
        var font = _paint.Font;
        // Absolute number of the top shown line, in the same numbering as the selection.
        long top = _screen.ScrollbackDropped + FirstShown;
        if (_selection is var (start, end))
        {
            // Only selected lines in view are painted; the first and last may be partial, the
            // lines between span the full width.
            for (long line = Math.Max(start.Line, top); line <= Math.Min(end.Line, top + _screen.Rows - 1); line++)
            {
                int from = line == start.Line ? start.Column : 0;
                int to = line == end.Line ? end.Column : _screen.Columns - 1;
                context.FillRectangle(_paint.Selection, new Rect(from * font.CellWidth, (line - top) * font.CellHeight,
                    (to - from + 1) * font.CellWidth, font.CellHeight));
            }
        }
        // The cursor is shown only while following output; its column is clamped to the last
        // column.
        if (_screen.CursorVisible && _scrollOffset == 0)
        {
            var cell = new Rect(Math.Min(_screen.CursorColumn, _screen.Columns - 1) * font.CellWidth,
                _screen.CursorRow * font.CellHeight, font.CellWidth, font.CellHeight);
            // Focused shows a filled translucent block, unfocused an outline; the focus handlers
            // invalidate the overlay to switch.
            if (IsFocused)
                using (context.PushOpacity(0.6)) context.FillRectangle(_paint.Typed, cell);
            else
                context.DrawRectangle(new Pen(_paint.Foreground, 1), cell.Deflate(0.5));
        }
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        _overlay.InvalidateVisual();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        _overlay.InvalidateVisual();
    }

    /// <summary>
    /// Runs the render on the UI thread, so other threads can call it and wait for the text.
    /// </summary>
    public string SnapshotText() => Dispatcher.UIThread.Invoke(() => _screen.Render());

    /// Raised with the new column and row count when the character grid changes.
    public event Action<int, int>? GridChanged;

    public (int Columns, int Rows) CharacterGrid()
    {
        var font = _paint.Font;
        // Default cell sizes avoid dividing by zero when font metrics are not yet positive.
        double cellWidth = font.CellWidth > 0 ? font.CellWidth : 8;
        double cellHeight = font.CellHeight > 0 ? font.CellHeight : 16;
        // Reserve room for the scrollbar, and floor (not round) the grid.
        var columns = (int)Math.Floor((Bounds.Width - ScrollBarWidth) / cellWidth);
        var rows = (int)Math.Floor(Bounds.Height / cellHeight);
        // Width 820 with 8-pixel cells gives 100 columns; height 300 with 16-pixel cells gives 18
        // rows, each then clamped.
        return (Math.Clamp(columns, 20, 500), Math.Clamp(rows, 5, 200));
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (string.IsNullOrEmpty(e.Text)) return;
        Send(e.Text);
        e.Handled = true;
    }

    /// The key, its modifiers and the translated sequence (null when none).
    public event Action<Key, KeyModifiers, string?>? KeyTranslated;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var modifiers = e.KeyModifiers;
        // Clipboard gestures are checked first and never reach the other end; which keys count
        // depends on macOS.
        switch (TerminalKeys.ClipboardGesture(e.Key, modifiers, OperatingSystem.IsMacOS()))
        {
            case TerminalClipboardGesture.Copy: CopySelection(); e.Handled = true; return;
            case TerminalClipboardGesture.Paste: Paste(); e.Handled = true; return;
        }
        // The sequence depends on whether the screen is in application cursor key mode.
        var sequence = TerminalKeys.Translate(e.Key, modifiers, _screen.ApplicationCursorKeys);
        // Listeners hear every key, including those with no sequence.
        KeyTranslated?.Invoke(e.Key, modifiers, sequence);
        if (sequence is null) return;
        Send(sequence);
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Three lines per wheel step; scrolling up adds to the offset and moves back into history,
        // and Redraw clamps the result.
        _scrollOffset += (int)Math.Round(e.Delta.Y * 3);
        Redraw();
        e.Handled = true;
    }

    /// The cell under a point, as (line counted from the first line ever kept, column).
    (long Line, int Column) CellAt(Point point)
    {
        var font = _paint.Font;
        // Clamped so dragging outside the control selects edge cells.
        int row = Math.Clamp((int)Math.Floor(point.Y / font.CellHeight), 0, _screen.Rows - 1);
        int column = Math.Clamp((int)Math.Floor(point.X / font.CellWidth), 0, _screen.Columns - 1);
        return (_screen.ScrollbackDropped + FirstShown + row, column);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        // Other buttons only take focus and leave the selection as it is.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _anchor = CellAt(e.GetPosition(this));
        _selection = null;
        _overlay.InvalidateVisual();
        // Capture keeps move events coming while the drag leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_anchor is not { } anchor || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var point = CellAt(e.GetPosition(this));
        // Tuples compare by line, then column, so Start never comes after End; both ends are
        // inclusive.
        _selection = point.CompareTo(anchor) < 0 ? (point, anchor) : (anchor, point);
        _overlay.InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Ends the drag but keeps the selection for copying.
        _anchor = null;
        e.Pointer.Capture(null);
    }

    ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        _copyItem = MenuItem("Copiar", "Ctrl+Shift+C", CopySelection);
        menu.Items.Add(_copyItem);
        menu.Items.Add(MenuItem("Colar", "Ctrl+Shift+V", Paste));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Seleccionar tudo", "", SelectAll));
        // An empty gesture leaves the item without a shown shortcut.
        MenuItem MenuItem(string header, string gesture, Action action)
        {
            var item = new MenuItem { Header = header };
            if (gesture.Length > 0) item.InputGesture = KeyGesture.Parse(gesture);
            item.Click += (_, _) => action();
            return item;
        }
        menu.Items.Add(MenuItem("Copiar tudo", "", CopyEverything));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Limpar ecrã", "", ClearScreen));
        return menu;
    }

    void SelectAll()
    {
        long first = _screen.ScrollbackDropped;
        // From the first kept line at column 0 to the last cell of the live screen.
        _selection = ((first, 0), (first + _screen.ScrollbackCount + _screen.Rows - 1, _screen.Columns - 1));
        _overlay.InvalidateVisual();
    }

    /// The selected cells as text, one line per row, trailing blanks left out.
    string SelectedText()
    {
        // No selection gives an empty string, so CopySelection does nothing.
        if (_selection is not var (start, end)) return "";
        var text = new StringBuilder();
        for (long line = start.Line; line <= end.Line; line++)
        {
            long index = line - _screen.ScrollbackDropped;
            // Lines already dropped from history, or past the screen, are skipped.
            if (index < 0 || index >= _screen.ScrollbackCount + _screen.Rows) continue;
            var cells = Line((int)index);
            int from = line == start.Line ? start.Column : 0;
            // The end column is inclusive, hence +1, and never past the row length.
            int to = Math.Min(line == end.Line ? end.Column + 1 : cells.Length, cells.Length);
            var row = new StringBuilder();
            for (int column = from; column < to; column++) row.Append(cells[column].Character);
            // Newlines go between lines, not after the last one.
            if (line > start.Line) text.Append(Environment.NewLine);
            text.Append(row.ToString().TrimEnd());
        }
        return text.ToString();
    }

    /// <summary>
    /// Null while the control is not attached to a top-level window.
    /// </summary>
    IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

    /// Copies the whole buffer (scrollback plus the live screen).
    async void CopyEverything() => await ClipboardHelper.CopyAsync(this, _screen.Render());

    void ClearScreen()
    {
        _screen.Clear();
        Redraw();
    }

    async void CopySelection()
    {
        var text = SelectedText();
        if (string.IsNullOrEmpty(text)) return;
        await ClipboardHelper.CopyAsync(this, text);
    }

    async void Paste()
    {
        try
        {
            if (Clipboard is { } clipboard && await clipboard.TryGetTextAsync() is { } text)
                Send(text.Replace("\r\n", "\r").Replace('\n', '\r'));
        }
        catch (Exception) { /* non-fatal */ }
    }

    /// Injects text as if typed. Routes through Send, so scrolling and echo
    /// handling behave exactly like real keyboard input.
    public void Type(string text)
    {
        // Empty text only moves focus here.
        if (text.Length > 0) Send(text);
        Focus();
    }

    void Send(string data)
    {
        // Any input returns the view to the live screen.
        if (_scrollOffset != 0)
        {
            _scrollOffset = 0;
            Redraw();
        }
        // Register the expected echo before sending: the response can arrive
        // the instant the data goes out.
        _screen.ExpectEcho(data);
        DataEntered?.Invoke(data);
    }
}
