using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RenveNex.App.Connections;

public sealed class TerminalControl : Control
{
    const int HistoryBlockLines = 100;
    const int MaxCharactersPerFlush = 256 * 1024;

    readonly RichTextBox _surface;
    readonly List<HistoryBlock> _history = [];
    long _historyFirst, _historyNext;
    List<ScreenRow> _drawnRows = [];
    Brush _defaultForeground = Brushes.Black;
    Brush _defaultBackground = Brushes.White;
    Brush _typedForeground = Brushes.SteelBlue;
    bool _dark = true;
    int _historyGeneration = -1;
    readonly StringBuilder _pending = new();
    bool _flushScheduled;
    int _columns, _rows;
    MenuItem _copyItem = new();
    readonly TerminalScreen _screen = new(120, 32);

    public event Action<string>? DataEntered;

    static TerminalControl() => DefaultStyleKeyProperty.OverrideMetadata(
        typeof(TerminalControl), new FrameworkPropertyMetadata(typeof(TerminalControl)));

    sealed class HistoryBlock
    {
        public HistoryBlock(Paragraph paragraph) { Paragraph = paragraph; Lines = new Queue<List<Inline>>(); }
        public Paragraph Paragraph { get; }
        public Queue<List<Inline>> Lines { get; }
    }

    sealed class ScreenRow(Paragraph paragraph, IReadOnlyList<TerminalRun> runs, int hash)
    {
        public Paragraph Paragraph { get; } = paragraph;
        public IReadOnlyList<TerminalRun> Runs { get; set; } = runs;
        public int Hash { get; set; } = hash;
    }

    public TerminalControl()
    {
        Focusable = true;
        _surface = new RichTextBox
        {
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 13,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false,
            IsReadOnlyCaretVisible = false,
            IsUndoEnabled = false,
            Document = new FlowDocument { PagePadding = new Thickness(0) }
        };
        AddVisualChild(_surface);
        AddLogicalChild(_surface);
        _surface.PreviewKeyDown += OnKeyDown;
        _surface.TextInput += OnTextInput;
        _surface.ContextMenu = BuildContextMenu();
        _surface.ContextMenuOpening += (_, _) =>
            _copyItem.IsEnabled = _surface.Selection.Text.Length > 0;
        ApplyTheme();
        Loaded += (_, _) =>
        {
            ApplyTheme();
            RenveNex.App.Services.ThemeManager.Changed -= ApplyTheme;
            RenveNex.App.Services.ThemeManager.Changed += ApplyTheme;
            _surface.Focus();
        };
        Unloaded += (_, _) => RenveNex.App.Services.ThemeManager.Changed -= ApplyTheme;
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
    }

    void ApplyTheme()
    {
        _dark = RenveNex.App.Services.ThemeManager.IsDark;
        _defaultBackground = (Brush)FindResource("TerminalBg");
        _defaultForeground = (Brush)FindResource("TerminalFg");
        _typedForeground = (Brush)FindResource("Accent");
        Background = _defaultBackground;
        _surface.Foreground = _defaultForeground;
        _surface.SelectionBrush = _typedForeground;
        _historyGeneration = -1;
        Redraw();
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _surface;

    protected override Size MeasureOverride(Size constraint)
    {
        _surface.Measure(constraint);
        return _surface.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _surface.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    public void AppendOutput(string text)
    {
        lock (_pending)
        {
            _pending.Append(text);
            if (_flushScheduled) return;
            _flushScheduled = true;
        }
        Dispatcher.BeginInvoke(Flush, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// Redraws at most a bounded amount per dispatcher turn and schedules the
    /// rest for a later turn.
    void Flush()
    {
        string chunk;
        lock (_pending)
        {
            int count = Math.Min(_pending.Length, MaxCharactersPerFlush);
            if (count < _pending.Length && char.IsHighSurrogate(_pending[count - 1])) count--;
            chunk = _pending.ToString(0, count);
            _pending.Remove(0, count);
            _flushScheduled = _pending.Length > 0;
        }
        if (_flushScheduled)
            Dispatcher.BeginInvoke(Flush, System.Windows.Threading.DispatcherPriority.Background);
        _screen.Write(chunk);
        Redraw();
    }

    /// Applies the emulated screen to the FlowDocument incrementally: committed
    /// scrollback gains whole paragraphs while rows that did not change keep
    /// their inline collections.
    void Redraw()
    {
        var pinned = _surface.VerticalOffset >= _surface.ExtentHeight - _surface.ViewportHeight - 4;
        _surface.BeginChange();
        try
        {
            if (_screen.ScrollbackGeneration != _historyGeneration)
            {
                // History identity and the committed scrollback cursor restart together.
                _historyGeneration = _screen.ScrollbackGeneration;
                _surface.Document.Blocks.Clear();
                _history.Clear();
                _drawnRows = [];
                _historyFirst = _historyNext = _screen.ScrollbackDropped;
            }
            DropHistory();
            DrawHistory();
            DrawRows(_screen.ScreenLines());
        }
        finally { _surface.EndChange(); }
        if (pinned) _surface.ScrollToEnd();
    }

    /// Removes committed history the emulator has rotated away, one row at a
    /// time; a block's paragraph goes once its last row is gone.
    void DropHistory()
    {
        while (_historyFirst < _screen.ScrollbackDropped && _history.Count > 0)
        {
            var block = _history[0];
            foreach (var inline in block.Lines.Dequeue())
                block.Paragraph.Inlines.Remove(inline);
            _historyFirst++;
            if (block.Lines.Count == 0)
            {
                _surface.Document.Blocks.Remove(block.Paragraph);
                _history.RemoveAt(0);
            }
            else
            {
                var first = block.Lines.Peek();
                if (first.Count >= 1 && first[0] is LineBreak lineBreak)
                {
                    block.Paragraph.Inlines.Remove(lineBreak);
                    first.RemoveAt(0);
                }
            }
        }
        if (_history.Count == 0)
            _historyFirst = _historyNext = Math.Max(_historyNext, _screen.ScrollbackDropped);
    }

    void DrawHistory()
    {
        long end = _screen.ScrollbackDropped + _screen.ScrollbackCount;
        while (_historyNext < end)
        {
            var block = _history.Count > 0 && _history[^1].Lines.Count < HistoryBlockLines
                ? _history[^1] : NewHistoryBlock();
            var runs = _screen.ScrollbackLine((int)(_historyNext - _screen.ScrollbackDropped));
            var inlines = new List<Inline>(runs.Count + 1);
            if (block.Lines.Count > 0) inlines.Add(new LineBreak());
            foreach (var run in runs) inlines.Add(Build(run));
            block.Paragraph.Inlines.AddRange(inlines);
            block.Lines.Enqueue(inlines);
            _historyNext++;
        }
    }

    /// History always sits before the live screen: a new paragraph goes in
    /// directly above the first drawn row, otherwise it is appended.
    HistoryBlock NewHistoryBlock()
    {
        var block = new HistoryBlock(NewParagraph());
        if (_drawnRows.Count > 0)
            _surface.Document.Blocks.InsertBefore(_drawnRows[0].Paragraph, block.Paragraph);
        else
            _surface.Document.Blocks.Add(block.Paragraph);
        _history.Add(block);
        return block;
    }

    /// Diffs the visible rows by content hash plus the stored runs: matched
    /// rows keep their paragraphs, unmatched spans are refilled in place,
    /// removed or inserted after the previous row.
    void DrawRows(IReadOnlyList<IReadOnlyList<TerminalRun>> lines)
    {
        var hashes = new int[lines.Count];
        for (int i = 0; i < lines.Count; i++) hashes[i] = Hash(lines[i]);
        var old = _drawnRows;
        var matches = MatchRows(old, lines, hashes);
        var rows = new List<ScreenRow>(lines.Count);
        var after = _history.Count > 0 ? _history[^1].Paragraph : null;
        int oi = 0, ni = 0;
        foreach (var (o, n) in matches.Append((old.Count, lines.Count)))
        {
            int gap = o - oi, take = n - ni;
            var shared = Math.Min(gap, take);
            for (int k = 0; k < shared; k++)
            {
                var row = old[oi + k];
                Fill(row.Paragraph, lines[ni + k]);
                row.Runs = lines[ni + k];
                row.Hash = hashes[ni + k];
                rows.Add(row);
                after = row.Paragraph;
            }
            for (int k = shared; k < gap; k++)
                _surface.Document.Blocks.Remove(old[oi + k].Paragraph);
            for (int k = shared; k < take; k++)
            {
                var paragraph = NewParagraph();
                Fill(paragraph, lines[ni + k]);
                if (after is not null) _surface.Document.Blocks.InsertAfter(after, paragraph);
                else if (_surface.Document.Blocks.FirstBlock is { } first)
                    _surface.Document.Blocks.InsertBefore(first, paragraph);
                else _surface.Document.Blocks.Add(paragraph);
                rows.Add(new ScreenRow(paragraph, lines[ni + k], hashes[ni + k]));
                after = paragraph;
            }
            if (o < old.Count) { rows.Add(old[o]); after = old[o].Paragraph; }
            oi = o + 1; ni = n + 1;
        }
        _drawnRows = rows;
    }

    /// The longest set of (old row, new row) pairs to keep, by trimming a
    /// shared prefix and suffix and, in between, an LCS: rows that merely
    /// moved stay in place instead of being rewritten.
    static List<(int Old, int New)> MatchRows(
        List<ScreenRow> old, IReadOnlyList<IReadOnlyList<TerminalRun>> lines, int[] hashes)
    {
        bool Same(int o, int n) => old[o].Hash == hashes[n] && old[o].Runs.SequenceEqual(lines[n]);
        var matches = new List<(int, int)>();
        int prefix = 0;
        while (prefix < old.Count && prefix < lines.Count && Same(prefix, prefix))
            matches.Add((prefix, prefix++));
        int o2 = old.Count, n2 = lines.Count;
        var suffix = new List<(int, int)>();
        while (o2 > prefix && n2 > prefix && Same(o2 - 1, n2 - 1))
            suffix.Add(((--o2, --n2)));
        int oc = o2 - prefix, nc = n2 - prefix;
        if (oc > 0 && nc > 0)
        {
            int[,] len = new int[oc + 1, nc + 1];
            for (int i = oc - 1; i >= 0; i--)
                for (int j = nc - 1; j >= 0; j--)
                    len[i, j] = Same(prefix + i, prefix + j)
                        ? len[i + 1, j + 1] + 1 : Math.Max(len[i + 1, j], len[i, j + 1]);
            int oi = 0, ni = 0;
            while (oi < oc && ni < nc)
            {
                if (Same(prefix + oi, prefix + ni)) { matches.Add((prefix + oi, prefix + ni)); oi++; ni++; }
                else if (len[oi + 1, ni] >= len[oi, ni + 1]) oi++;
                else ni++;
            }
        }
        suffix.Reverse();
        matches.AddRange(suffix);
        return matches;
    }

    static int Hash(IReadOnlyList<TerminalRun> runs)
    {
        var hash = new HashCode();
        foreach (var run in runs) hash.Add(run);
        return hash.ToHashCode();
    }

    void Fill(Paragraph paragraph, IReadOnlyList<TerminalRun> runs)
    {
        paragraph.Inlines.Clear();
        foreach (var run in runs) paragraph.Inlines.Add(Build(run));
    }

    /// Zero margins keep one text row exactly one line of height, so the
    /// viewport size maps to exact grid cells.
    static Paragraph NewParagraph() => new() { Margin = new Thickness(0) };

    Inline Build(TerminalRun run)
    {
        var style = run.Style;
        bool bold = style.Has(CellFlags.Bold);
        var foreground = TerminalPalette.Resolve(style.Foreground, _dark, bold) ?? _defaultForeground;
        var background = TerminalPalette.Resolve(style.Background, _dark, false);
        // Typed characters take the accent color, default-colored only.
        if (style.Has(CellFlags.Typed) && style.Foreground == -1) foreground = _typedForeground;
        if (style.Has(CellFlags.Inverse))
            (foreground, background) = (background ?? _defaultBackground, foreground);
        var inline = new Run(run.Text) { Foreground = foreground };
        if (background is not null) inline.Background = background;
        if (bold) inline.FontWeight = FontWeights.Bold;
        if (style.Has(CellFlags.Underline)) inline.TextDecorations = System.Windows.TextDecorations.Underline;
        return inline;
    }

    public string SnapshotText() => Dispatcher.Invoke(() => _screen.Render());

    /// Raised with the new column and row count when the character grid changes.
    public event Action<int, int>? GridChanged;

    public (int Columns, int Rows) CharacterGrid()
    {
        var typeface = new Typeface(_surface.FontFamily, _surface.FontStyle, _surface.FontWeight, _surface.FontStretch);
        var formatted = new FormattedText("M", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, _surface.FontSize, Brushes.Black,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double cellWidth = formatted.Width > 0 ? formatted.Width : 8;
        double cellHeight = formatted.Height > 0 ? formatted.Height : 16;
        // Pin the document's line height to the cell height so rows stack at
        // integral multiples.
        if (Math.Abs(_surface.Document.LineHeight - cellHeight) > 0.01)
        {
            _surface.Document.LineHeight = cellHeight;
            _surface.Document.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }

        double width = _surface.ActualWidth > 0 ? _surface.ActualWidth : ActualWidth;
        double height = _surface.ActualHeight > 0 ? _surface.ActualHeight : ActualHeight;
        // Reserve room for the scrollbar, and floor (not round) the grid.
        var columns = (int)Math.Floor((width - 20) / cellWidth);
        var rows = (int)Math.Floor(height / cellHeight);
        return (Math.Clamp(columns, 20, 500), Math.Clamp(rows, 5, 200));
    }

    void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;
        Send(e.Text);
        e.Handled = true;
    }

    /// The key, its modifiers and the translated sequence (null when none).
    public event Action<Key, ModifierKeys, string?>? KeyTranslated;

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control) && modifiers.HasFlag(ModifierKeys.Shift))
        {
            if (e.Key == Key.C) { CopySelection(); e.Handled = true; return; }
            if (e.Key == Key.V) { Paste(); e.Handled = true; return; }
        }
        if (e.Key == Key.Insert && modifiers.HasFlag(ModifierKeys.Shift)) { Paste(); e.Handled = true; return; }
        var sequence = TerminalKeys.Translate(e.Key, modifiers);
        KeyTranslated?.Invoke(e.Key, modifiers, sequence);
        if (sequence is null) return;
        Send(sequence);
        e.Handled = true;
    }

    ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        _copyItem = MenuItem("Copiar", "Ctrl+Shift+C", CopySelection);
        menu.Items.Add(_copyItem);
        menu.Items.Add(MenuItem("Colar", "Ctrl+Shift+V", Paste));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Seleccionar tudo", "", () => _surface.SelectAll()));
        MenuItem MenuItem(string header, string gesture, Action action)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture };
            item.Click += (_, _) => action();
            return item;
        }
        menu.Items.Add(MenuItem("Copiar tudo", "", CopyEverything));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Limpar ecrã", "", ClearScreen));
        return menu;
    }

    /// Copies the whole buffer (scrollback plus the live screen).
    void CopyEverything()
    {
        try { Clipboard.SetText(_screen.Render()); }
        catch (Exception) { /* clipboard can be briefly unavailable; non-fatal */ }
    }

    void ClearScreen()
    {
        _screen.Clear();
        Redraw();
    }

    void CopySelection()
    {
        var text = _surface.Selection.Text;
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); }
        catch (Exception) { /* clipboard can be briefly unavailable; non-fatal */ }
    }

    void Paste()
    {
        try
        {
            if (Clipboard.ContainsText())
                Send(Clipboard.GetText().Replace("\r\n", "\r").Replace('\n', '\r'));
        }
        catch (Exception) { /* non-fatal */ }
    }

    /// Injects text as if typed. Routes through Send, so scrolling and echo
    /// handling behave exactly like real keyboard input.
    public void Type(string text)
    {
        if (text.Length > 0) Send(text);
        _surface.Focus();
    }

    void Send(string data)
    {
        _surface.ScrollToEnd();
        // Register the expected echo before sending: the response can arrive
        // the instant the data goes out.
        _screen.ExpectEcho(data);
        DataEntered?.Invoke(data);
    }
}
