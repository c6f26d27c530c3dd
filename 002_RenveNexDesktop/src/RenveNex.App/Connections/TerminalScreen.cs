using System.Text;

namespace RenveNex.App.Connections;

/// <summary>
/// A fixed-size terminal grid, fed raw streamed text. It understands the carriage return
/// and backspace that programs such as <c>curl</c> and <c>scp</c> use to redraw a progress
/// line in place, plus the common cursor/erase controls a line editor sends, and colour
/// selection; the rest of the control-sequence stream is parsed and discarded. A redrawn line
/// ends up as a single painted grid cell everywhere: the copy-out text and line selection
/// (<see cref="Render(out int)"/>), and the styled rows (<see cref="ScreenLines"/>).
/// </summary>
public sealed class TerminalScreen
{
    private enum ParseState { Ground, Escape, Csi, Osc, Charset }

    private const int MaxScrollback = 5000;
    private const int MaxPendingEcho = 512;

    private TerminalCell[,] _cells;
    private int _columns;
    private int _rows;
    private int _cursorRow;
    private int _cursorColumn;
    private int _savedRow;
    private int _savedColumn;
    private int _scrollTop;
    private int _scrollBottom;
    private ParseState _state;
    private readonly StringBuilder _parameters = new();
    private char _intermediate;
    private readonly List<TerminalCell[]> _scrollback = new();
    private readonly Queue<char> _expectedEcho = new();
    private TerminalStyle _style = TerminalStyle.Default;

    public TerminalScreen(int columns, int rows)
    {
        // At least one row and column keeps Rows - 1 and Columns - 1 valid indexes.
        _columns = Math.Max(columns, 1);
        _rows = Math.Max(rows, 1);
        _cells = NewGrid(_columns, _rows);
        _scrollBottom = _rows - 1;
    }

    public int Columns => _columns;
    public int Rows => _rows;
    public int CursorRow => _cursorRow;
    public int CursorColumn => _cursorColumn;

    /// <summary>
    /// Bumped whenever already-rendered text changes shape without adding new text —
    /// <see cref="Clear"/>, or the display being erased together with its scrollback. The
    /// session view's text-diff renderer anchors on the last line it drew, so it must
    /// rebuild — not patch — when this moves.
    /// </summary>
    public int ScrollbackGeneration { get; private set; }

    /// <summary>Lines that fell off the top of scrollback since this screen was created.</summary>
    public long ScrollbackDropped { get; private set; }

    /// <summary>
    /// Wipes the display and scrollback but keeps the shell's current line in place — the
    /// usual "clear" behaviour, rather than handing the prompt off to a new row.
    /// </summary>
    public void Clear()
    {
        // The cursor row is copied before the wipe because ClearRow would blank it; the cursor
        // column is left as it was.
        TerminalCell[] liveLine = new TerminalCell[_columns];
        for (int column = 0; column < _columns; column++)
            liveLine[column] = _cells[_cursorRow, column];

        _scrollback.Clear();
        for (int row = 0; row < _rows; row++) ClearRow(row);

        for (int column = 0; column < _columns; column++)
            _cells[0, column] = liveLine[column];
        _cursorRow = 0;
        ScrollbackGeneration++;
    }

    /// <summary>Count of lines that have scrolled off the top.</summary>
    public int ScrollbackCount => _scrollback.Count;

    private static TerminalCell[,] NewGrid(int columns, int rows)
    {
        var grid = new TerminalCell[rows, columns];
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                grid[row, column] = TerminalCell.Blank;
        return grid;
    }

    public void Resize(int columns, int rows)
    {
        columns = Math.Max(columns, 1);
        rows = Math.Max(rows, 1);
        // An unchanged size returns early, which keeps any scroll region; any real resize resets
        // the region to the full screen.
        if (columns == _columns && rows == _rows) return;

        var resized = NewGrid(columns, rows);
        // Content stays anchored top-left; rows cut off by a smaller height are discarded, not
        // moved to scrollback.
        for (int row = 0; row < Math.Min(rows, _rows); row++)
            for (int column = 0; column < Math.Min(columns, _columns); column++)
                resized[row, column] = _cells[row, column];

        _cells = resized;
        _columns = columns;
        _rows = rows;
        _cursorRow = Math.Min(_cursorRow, rows - 1);
        _cursorColumn = Math.Min(_cursorColumn, columns - 1);
        _savedRow = Math.Min(_savedRow, rows - 1);
        _savedColumn = Math.Min(_savedColumn, columns - 1);
        _scrollTop = 0;
        _scrollBottom = rows - 1;
    }

    /// <summary>
    /// Parsing state lives in fields and advances one character at a time, so an escape sequence
    /// split across two Write calls resumes where it stopped.
    /// </summary>
    public void Write(string data)
    {
        foreach (char c in data) Consume(c);
    }

    private void Consume(char c)
    {
        switch (_state)
        {
            case ParseState.Ground:
                Ground(c);
                break;
            case ParseState.Escape:
                Escape(c);
                break;
            case ParseState.Csi:
                Csi(c);
                break;
            case ParseState.Osc:
                // Discarded up to its terminator; an ESC terminator is followed by one more byte.
                if (c == '\a')
                {
                    _state = ParseState.Ground;
                }
                else if (c == '\u001b')
                {
                    _state = ParseState.Escape;
                    _parameters.Clear();
                    _intermediate = '\0';
                }
                break;
            case ParseState.Charset:
                // Designating a character set names one more byte that isn't printable text.
                _state = ParseState.Ground;
                break;
        }
    }

    private void Ground(char c)
    {
        switch (c)
        {
            case '\u001b':
                _state = ParseState.Escape;
                _parameters.Clear();
                _intermediate = '\0';
                return;
            case '\r':
                _cursorColumn = 0;
                return;
            case '\n':
                LineFeed();
                return;
            case '\b':
                // Backspace moves the cursor without erasing, so a redrawn progress line
                // overwrites in place.
                _cursorColumn = Math.Max(_cursorColumn - 1, 0);
                return;
            case '\t':
                // Tab stops every 8 columns, capped at the last one: column 5 goes to 8, and
                // column 78 of 80 goes to 79.
                _cursorColumn = Math.Min((_cursorColumn / 8 + 1) * 8, _columns - 1);
                return;
            case '\a':
            case '\v':
            case '\f':
                return;
        }

        // Other C0 controls and DEL draw nothing.
        if (c < ' ' || c == '\u007f') return;

        if (_cursorColumn >= _columns)
        {
            // A character written into the last column leaves the cursor past the end rather
            // than wrapping; the next ordinary character carries the wrap itself.
            _cursorColumn = 0;
            LineFeed();
        }

        // A character that matches what the user just sent is the shell's echo of their typing,
        // and is marked so the session view can tell it from a program's output.
        _cells[_cursorRow, _cursorColumn] = new TerminalCell(c, _style.With(CellFlags.Typed, MatchEcho(c)));
        _cursorColumn++;
    }

    /// <summary>
    /// Queues text the user has just sent, so its echo can be recognised as it comes back.
    /// A control character breaks the run, and text holding an escape sequence drops it.
    /// </summary>
    public void ExpectEcho(string sent)
    {
        if (sent.Length == 0) return;
        if (sent.Contains('\u001b'))
        {
            _expectedEcho.Clear();
            return;
        }

        foreach (char c in sent)
        {
            if (c < ' ' || c == '\u007f')
            {
                _expectedEcho.Clear();
                continue;
            }

            // When the queue is full it is emptied before enqueuing, so of a 600-character paste
            // only the last 88 characters remain expected.
            if (_expectedEcho.Count >= MaxPendingEcho) _expectedEcho.Clear();
            _expectedEcho.Enqueue(c);
        }
    }

    private bool MatchEcho(char c)
    {
        if (_expectedEcho.Count == 0) return false;
        // A single mismatch drops the whole queue, so nothing after diverging output is marked
        // typed until the next ExpectEcho.
        if (_expectedEcho.Peek() != c)
        {
            _expectedEcho.Clear();
            return false;
        }

        _expectedEcho.Dequeue();
        return true;
    }

    private void Escape(char c)
    {
        switch (c)
        {
            case '[':
                _state = ParseState.Csi;
                break;
            case ']':
                _state = ParseState.Osc;
                break;
            case '(' or ')' or '*' or '+':
                _state = ParseState.Charset;
                break;
            case 'M': // Reverse index.
                ReverseLineFeed();
                _state = ParseState.Ground;
                break;
            case '7': // Save cursor.
            {
                (_savedRow, _savedColumn) = (_cursorRow, _cursorColumn);
                _state = ParseState.Ground;
                break;
            }
            case '8': // Restore cursor.
            {
                (_cursorRow, _cursorColumn) = (_savedRow, _savedColumn);
                _state = ParseState.Ground;
                break;
            }
            default:
                _state = ParseState.Ground;
                break;
        }
    }

    private void Csi(char c)
    {
        // Parameter bytes run from '0' to '?', intermediates from space to '/', and anything else
        // ends the sequence; only the last intermediate is kept.
        if (c is >= '0' and <= '?')
        {
            _parameters.Append(c);
            return;
        }
        if (c is >= ' ' and <= '/')
        {
            _intermediate = c;
            return;
        }

        // Sequences led by a '<', '=' or '>' private marker are parsed but have no effect here.
        if (_parameters.Length == 0 || _parameters[0] is not ('<' or '=' or '>'))
            Dispatch(c);
        _state = ParseState.Ground;
        _parameters.Clear();
        _intermediate = '\0';
    }

    private int Parameter(int index, int fallback)
    {
        // Dropping a leading '?' lets DEC private forms yield the same numbers.
        var parts = _parameters.ToString().TrimStart('?').Split(';');
        // A zero parameter is treated as absent, so "CSI 0 A" and "CSI A" both move one row.
        return index < parts.Length && int.TryParse(parts[index], out int value) && value != 0
            ? value
            : fallback;
    }

    /// <summary>The first parameter as a repeat count, limited to what can affect the grid.</summary>
    private int Count(int limit) => Math.Min(Parameter(0, 1), Math.Max(limit, 1));

    private void Dispatch(char final)
    {
        switch (final)
        {
            case 'A': _cursorRow = Math.Max(_cursorRow - Parameter(0, 1), 0); break;
            // Count keeps the sum small, so a parameter such as 2147483647 cannot overflow the
            // addition.
            case 'B': _cursorRow = Math.Min(_cursorRow + Count(_rows), _rows - 1); break;
            case 'C': _cursorColumn = Math.Min(_cursorColumn + Count(_columns), _columns - 1); break;
            case 'D': _cursorColumn = Math.Max(_cursorColumn - Parameter(0, 1), 0); break;
            case 'E':
                _cursorRow = Math.Min(_cursorRow + Count(_rows), _rows - 1);
                _cursorColumn = 0;
                break;
            case 'F':
                _cursorRow = Math.Max(_cursorRow - Parameter(0, 1), 0);
                _cursorColumn = 0;
                break;
            case 'G' or '`':
                // Positions arrive 1-based; both "CSI G" and "CSI 0 G" land on column 0.
                _cursorColumn = Math.Clamp(Parameter(0, 1) - 1, 0, _columns - 1);
                break;
            case 'd':
                _cursorRow = Math.Clamp(Parameter(0, 1) - 1, 0, _rows - 1);
                break;
            case 'H' or 'f':
                _cursorRow = Math.Clamp(Parameter(0, 1) - 1, 0, _rows - 1);
                _cursorColumn = Math.Clamp(Parameter(1, 1) - 1, 0, _columns - 1);
                break;
            case 'J':
                EraseDisplay(RawParameter(0));
                break;
            case 'K':
                EraseLine(RawParameter(0));
                break;
            case 'L':
                InsertLines(Count(_rows));
                break;
            case 'M':
                DeleteLines(Count(_rows));
                break;
            case 'P':
                DeleteCharacters(Count(_columns));
                break;
            case '@':
                InsertCharacters(Count(_columns));
                break;
            case 'X':
                BlankCharacters(Count(_columns));
                break;
            case 'S':
            {
                // Scrolling more lines than the region holds would only blank it again.
                int count = Count(_scrollBottom - _scrollTop + 1);
                for (int i = 0; i < count; i++) ScrollUp();
                break;
            }
            case 'T':
            {
                int count = Count(_scrollBottom - _scrollTop + 1);
                for (int i = 0; i < count; i++) ScrollDown();
                break;
            }
            case 'r':
                _scrollTop = Math.Clamp(Parameter(0, 1) - 1, 0, _rows - 1);
                // The bottom margin is kept at or below the top, so the region always holds at
                // least one row; on 24 rows "CSI 2;24 r" gives rows 1 to 23.
                _scrollBottom = Math.Clamp(Parameter(1, _rows) - 1, _scrollTop, _rows - 1);
                _cursorRow = _scrollTop;
                _cursorColumn = 0;
                break;
            case 's':
                (_savedRow, _savedColumn) = (_cursorRow, _cursorColumn);
                break;
            case 'u':
                (_cursorRow, _cursorColumn) = (_savedRow, _savedColumn);
                break;
            case 'm':
                SelectGraphicRendition();
                break;
            // Modes (h/l) and window/device queries (n/c/t) have no visible effect here.
            case 'n' or 'c' or 't' or 'h' or 'l':
                break;
        }
    }

    /// <summary>
    /// Reads the SGR parameter string (<c>CSI … m</c>) into the current colour state. Extended
    /// colours consume the following one or three parameters, which is why this is an index
    /// walk rather than a per-part switch.
    /// </summary>
    private void SelectGraphicRendition()
    {
        string raw = _parameters.ToString().TrimStart('?');
        // A bare "CSI m" is a full reset.
        if (raw.Length == 0)
        {
            _style = TerminalStyle.Default;
            return;
        }

        // Colon-separated colour forms are read like semicolon ones, so "38:5:196" equals
        // "38;5;196".
        var parts = raw.Replace(':', ';').Split(';');
        for (int index = 0; index < parts.Length; index++)
        {
            // An empty or non-numeric field is skipped rather than read as a reset, so "1;;4" sets
            // bold and underline.
            if (parts[index].Length == 0 || !int.TryParse(parts[index], out int code)) continue;

            switch (code)
            {
                case 0: _style = TerminalStyle.Default; break;
                case 1: _style = _style.With(CellFlags.Bold, true); break;
                case 4: _style = _style.With(CellFlags.Underline, true); break;
                case 7: _style = _style.With(CellFlags.Inverse, true); break;
                case 21 or 22: _style = _style.With(CellFlags.Bold, false); break;
                case 24: _style = _style.With(CellFlags.Underline, false); break;
                case 27: _style = _style.With(CellFlags.Inverse, false); break;
                // Dim, italic, blink and the like are not drawn by this renderer.
                case 2 or 3 or 5 or 6 or 8 or 23 or 25 or 26 or 28 or 29: break;

                // Palette indices: 0–7 are the basic colours, 8–15 the bright ones (code 91 gives
                // 9), and -1 means the default colour.
                case >= 30 and <= 37: _style.Foreground = code - 30; break;
                case 39: _style.Foreground = -1; break;
                case >= 40 and <= 47: _style.Background = code - 40; break;
                case 49: _style.Background = -1; break;
                case >= 90 and <= 97: _style.Foreground = code - 90 + 8; break;
                case >= 100 and <= 107: _style.Background = code - 100 + 8; break;

                case 38 or 48:
                {
                    // The helper moves index past the parts it used, so in "38;5;196;1" the 5 is
                    // not taken as blink and the trailing 1 still sets bold.
                    int? value = ReadExtendedColour(parts, ref index);
                    if (value is int colour)
                        _style = code == 38 ? _style with { Foreground = colour } : _style with { Background = colour };
                    break;
                }
            }
        }
    }

    /// <summary>Parses the tail of a <c>38</c>/<c>48</c> colour: <c>5;n</c> or <c>2;r;g;b</c>.</summary>
    private static int? ReadExtendedColour(string[] parts, ref int index)
    {
        if (!TryNext(parts, ref index, out int mode)) return null;
        if (mode == 5 && TryNext(parts, ref index, out int entry))
            return Math.Clamp(entry, 0, 255);
        if (mode == 2
            && TryNext(parts, ref index, out int red)
            && TryNext(parts, ref index, out int green)
            && TryNext(parts, ref index, out int blue))
            return TerminalStyle.Rgb(red, green, blue);
        return null;
    }

    private static bool TryNext(string[] parts, ref int index, out int value)
    {
        // Empty fields are skipped, so "38:2::255:0:0" reads red 255, green 0, blue 0; a
        // non-numeric field ends the colour with index left on it.
        for (int next = index + 1; next < parts.Length; next++)
        {
            if (parts[next].Length == 0) continue;
            index = next;
            return int.TryParse(parts[next], out value);
        }
        value = 0;
        return false;
    }

    private int RawParameter(int index)
    {
        var parts = _parameters.ToString().TrimStart('?').Split(';');
        // Unlike Parameter, zero is kept, because for erase commands 0 is a real mode.
        return index < parts.Length && int.TryParse(parts[index], out int value) ? value : 0;
    }

    private void LineFeed()
    {
        // A cursor below the bottom margin moves down without scrolling, stopping at the last row.
        if (_cursorRow == _scrollBottom)
            ScrollUp();
        else
            _cursorRow = Math.Min(_cursorRow + 1, _rows - 1);
    }

    private void ReverseLineFeed()
    {
        if (_cursorRow == _scrollTop)
            ScrollDown();
        else
            _cursorRow = Math.Max(_cursorRow - 1, 0);
    }

    private void ScrollUp()
    {
        // Only a scroll of the whole screen feeds scrollback; scrolling inside a narrower region
        // discards the top line of that region.
        if (_scrollTop == 0 && _scrollBottom == _rows - 1)
        {
            _scrollback.Add(RowCells(0));
            // Once the cap is passed, the oldest lines go, so a line that was at scrollback index
            // i is then at i minus excess, and ScrollbackDropped counts that shift.
            if (_scrollback.Count > MaxScrollback)
            {
                int excess = _scrollback.Count - MaxScrollback;
                _scrollback.RemoveRange(0, excess);
                ScrollbackDropped += excess;
            }
        }

        for (int row = _scrollTop; row < _scrollBottom; row++)
            for (int column = 0; column < _columns; column++)
                _cells[row, column] = _cells[row + 1, column];

        ClearRow(_scrollBottom);
    }

    private void ScrollDown()
    {
        for (int row = _scrollBottom; row > _scrollTop; row--)
            for (int column = 0; column < _columns; column++)
                _cells[row, column] = _cells[row - 1, column];

        ClearRow(_scrollTop);
    }

    private void InsertLines(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Only rows from the cursor to the bottom margin shift; rows pushed past the margin
            // are lost and rows below it stay put.
            for (int row = _scrollBottom; row > _cursorRow; row--)
                for (int column = 0; column < _columns; column++)
                    _cells[row, column] = _cells[row - 1, column];

            ClearRow(_cursorRow);
        }
    }

    private void DeleteLines(int count)
    {
        for (int i = 0; i < count; i++)
        {
            for (int row = _cursorRow; row < _scrollBottom; row++)
                for (int column = 0; column < _columns; column++)
                    _cells[row, column] = _cells[row + 1, column];

            ClearRow(_scrollBottom);
        }
    }

    private void DeleteCharacters(int count)
    {
        for (int column = _cursorColumn; column < _columns; column++)
        {
            int source = column + count;
            // Cells shift left over the deleted ones and blanks fill in from the right edge.
            _cells[_cursorRow, column] = source < _columns ? _cells[_cursorRow, source] : TerminalCell.Blank;
        }
    }

    private void InsertCharacters(int count)
    {
        for (int column = _columns - 1; column >= _cursorColumn; column--)
        {
            int source = column - count;
            // Cells pushed past the last column are lost.
            _cells[_cursorRow, column] = source >= _cursorColumn ? _cells[_cursorRow, source] : TerminalCell.Blank;
        }
    }

    private void BlankCharacters(int count)
    {
        int end = Math.Min(_cursorColumn + count, _columns);
        for (int column = _cursorColumn; column < end; column++)
            _cells[_cursorRow, column] = TerminalCell.Blank;
    }

    private void EraseDisplay(int mode)
    {
        switch (mode)
        {
            case 0:
                EraseLine(0);
                // Mode 0 erases from the cursor to the end of the screen, mode 1 from the start
                // through the cursor cell.
                for (int row = _cursorRow + 1; row < _rows; row++) ClearRow(row);
                break;
            case 1:
                EraseLine(1);
                for (int row = 0; row < _cursorRow; row++) ClearRow(row);
                break;
            default:
                for (int row = 0; row < _rows; row++) ClearRow(row);
                // Only mode 3 also drops scrollback; mode 2 leaves it in place.
                if (mode == 3)
                {
                    _scrollback.Clear();
                    ScrollbackGeneration++;
                }
                break;
        }
    }

    private void EraseLine(int mode)
    {
        var (from, to) = mode switch
        {
            1 => (0, _cursorColumn),
            2 => (0, _columns - 1),
            _ => (_cursorColumn, _columns - 1)
        };

        // The column bound matters because a write into the last column leaves the cursor at
        // Columns, one past the grid; erasing from there touches nothing.
        for (int column = from; column <= to && column < _columns; column++)
            _cells[_cursorRow, column] = TerminalCell.Blank;
    }

    private void ClearRow(int row)
    {
        for (int column = 0; column < _columns; column++)
            _cells[row, column] = TerminalCell.Blank;
    }

    private string RowText(int row)
    {
        var builder = new StringBuilder(_columns);
        for (int column = 0; column < _columns; column++)
            builder.Append(_cells[row, column].Character);
        // All trailing spaces are trimmed here, styled or not.
        return builder.ToString().TrimEnd();
    }

    private TerminalCell[] RowCells(int row)
    {
        int end = _columns - 1;
        // Only blanks in the default style are trimmed, so a coloured-background blank is kept;
        // for "ok" followed by 78 plain blanks this returns 2 cells, and for an all-blank row it
        // returns none.
        while (end >= 0 && _cells[row, end].Character == ' ' && _cells[row, end].Style == TerminalStyle.Default)
            end--;

        var cells = new TerminalCell[end + 1];
        for (int column = 0; column <= end; column++) cells[column] = _cells[row, column];
        return cells;
    }

    /// <summary>
    /// What is *currently* on screen — just the rows, each with trailing spaces trimmed, and with
    /// trailing blank rows dropped. Unlike <see cref="Render()"/> this never includes scrollback.
    /// </summary>
    public string RenderScreen() =>
        string.Join('\n', Enumerable.Range(0, _rows).Select(RowText)).TrimEnd('\n');

    public string Render() => Render(out _);

    /// <returns>The caret position within the returned text.</returns>
    public string Render(out int caretIndex)
    {
        var builder = new StringBuilder();
        foreach (var line in _scrollback)
        {
            // Scrollback lines were trimmed of default-style trailing blanks when stored, so each
            // is appended as is.
            foreach (var cell in line) builder.Append(cell.Character);
            builder.Append('\n');
        }
        var rows = new string[_rows];
        for (int row = 0; row < _rows; row++) rows[row] = RowText(row);

        // The cursor row is padded out to the cursor, so the caret always lands inside that
        // row's text rather than on the next line.
        if (rows[_cursorRow].Length < _cursorColumn)
            rows[_cursorRow] = rows[_cursorRow].PadRight(_cursorColumn);

        int last = _rows - 1;
        while (last > _cursorRow && rows[last].Length == 0) last--;

        caretIndex = builder.Length;
        for (int row = 0; row <= last; row++)
        {
            // Scrollback text comes first, so with stored lines "ab" and "c" and the cursor at row
            // 0, column 3, the caret index is 5 + 3 = 8.
            if (row == _cursorRow) caretIndex = builder.Length + _cursorColumn;
            builder.Append(rows[row]);
            if (row < last) builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>One scrollback line, exactly as it was when it scrolled off, for display.</summary>
    public IReadOnlyList<TerminalRun> ScrollbackLine(int index) => ToRuns(_scrollback[index]);

    /// <summary>
    /// The viewport as rows of styled text, for the content renderer. This is the live grid, so it
    /// includes the row the cursor is sitting on.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<TerminalRun>> ScreenLines()
    {
        int last = _rows - 1;
        while (last > _cursorRow && IsBlankRow(last)) last--;

        var lines = new List<IReadOnlyList<TerminalRun>>(last + 1);
        for (int row = 0; row <= last; row++)
            lines.Add(ToRuns(RowForDisplay(row)));
        return lines;
    }

    /// <summary>
    /// A row's cells, padded out to the cursor with unstyled blanks on the caret row, and with
    /// the caret cell reverse-videoed. Not stored — it is presentation, and must move when the
    /// cursor moves.
    /// </summary>
    private TerminalCell[] RowForDisplay(int row)
    {
        TerminalCell[] cells = RowCells(row);
        if (row != _cursorRow) return cells;

        if (_cursorColumn >= cells.Length)
        {
            // The padded row is one cell longer than the cursor column so the caret cell exists,
            // even when the cursor sits one past the last column after a write there.
            var padded = new TerminalCell[_cursorColumn + 1];
            for (int column = 0; column < padded.Length; column++)
                padded[column] = column < cells.Length ? cells[column] : TerminalCell.Blank;
            cells = padded;
        }

        // Reverse video reads as a caret on whatever cell it covers, including one the shell has
        // already drawn text into.
        TerminalCell under = cells[_cursorColumn];
        // Toggling rather than setting means a cell that is already inverse shows the caret as
        // normal video.
        cells[_cursorColumn] = under with { Style = under.Style.With(CellFlags.Inverse, !under.Style.Has(CellFlags.Inverse)) };
        return cells;
    }

    private bool IsBlankRow(int row)
    {
        for (int column = 0; column < _columns; column++)
            if (_cells[row, column].Character != ' ') return false;
        return true;
    }

    /// <summary>
    /// Collapses a row's cells into runs of equal style, so the renderer gets a handful of styled
    /// spans instead of one tiny piece of text per cell.
    /// </summary>
    private static IReadOnlyList<TerminalRun> ToRuns(TerminalCell[] cells)
    {
        // An empty row yields no runs rather than one empty run.
        if (cells.Length == 0) return Array.Empty<TerminalRun>();

        var runs = new List<TerminalRun>();
        var text = new StringBuilder(cells.Length);
        TerminalStyle style = cells[0].Style;

        foreach (TerminalCell cell in cells)
        {
            if (cell.Style != style)
            {
                runs.Add(new TerminalRun(text.ToString(), style));
                text.Clear();
                style = cell.Style;
            }
            text.Append(cell.Character);
        }
        runs.Add(new TerminalRun(text.ToString(), style));
        return runs;
    }
}
