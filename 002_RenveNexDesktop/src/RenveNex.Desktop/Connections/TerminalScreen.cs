/*
 * Emulates a character-cell terminal: Write feeds text one char at a time through a small state
 * machine (Ground, Escape, Csi, Osc, Charset). The handlers move a cursor over a grid of styled
 * cells, erase, insert and scroll inside a top/bottom margin, and set styles and modes. A scroll
 * on the main screen whose margins cover the full screen copies the departing row, trimmed, into a
 * ring of up to 5000 lines. ExpectEcho queues what the user sent, so printed characters that match
 * in order are flagged Typed. Readers get plain text with a caret offset from Render, or per-line
 * styled runs.
 */
using System.Text;

namespace RenveNex.Desktop.Connections;

public sealed class TerminalScreen
{
    /// <summary>
    /// The current state lives in a field, so an escape sequence split across two Write calls still
    /// parses.
    /// </summary>
    private enum ParseState
    {
        Ground,
        Escape,
        Csi,
        Osc,
        Charset
    }

    private ParseState _state;
    /// <summary>
    /// Collects CSI parameter bytes ('0'..'?', which include ';' and '?'); Parameter, RawParameter,
    /// SetPrivateModes and SelectGraphicRendition split it only when a sequence is dispatched.
    /// </summary>
    private readonly StringBuilder _parameters = new();
    private char _intermediate;
    /// <summary>
    /// Style stamped onto every printed cell; SelectGraphicRendition changes it and it persists
    /// until reset.
    /// </summary>
    private TerminalStyle _style = TerminalStyle.Default;
    private const int MaxScrollback = 5000;

    // Ring buffer for scrollback to avoid Array.Copy(5000) on every scroll.
    private readonly TerminalCell[][] _history = new TerminalCell[MaxScrollback][];
    /// <summary>
    /// When the queue is full it is cleared, not trimmed, before the next character is queued.
    /// </summary>
    private const int MaxPendingEcho = 512;
    private readonly Queue<char> _expectedEcho = new();
    private int _historyStart; // Points to the logical first element of the ring buffer
    private int _historyCount; // Number of valid elements in the ring buffer

    /// <summary>
    /// Set or reset by private mode 25 (ESC[?25h / ESC[?25l).
    /// </summary>
    public bool CursorVisible { get; private set; } = true;

    /// <summary>
    /// Sizes are clamped to at least 1 so the grid and the cursor clamps never work on an empty
    /// range; the scroll region starts as the whole screen.
    /// </summary>
    public TerminalScreen(int columns, int rows)
    {
        _columns = Math.Max(columns, 1);
        _rows = Math.Max(rows, 1);
        _cells = NewGrid(_columns, _rows);
        _scrollBottom = _rows - 1;
    }

    public int Columns => _columns;
    public int Rows => _rows;
    public int CursorRow => _cursorRow;
    public int CursorColumn => _cursorColumn;
    public bool ApplicationCursorKeys { get; private set; }
    /// <summary>
    /// True exactly while the main grid is parked in _mainCells.
    /// </summary>
    public bool IsAlternateScreen => _mainCells != null;
    /// <summary>
    /// Incremented whenever the scrollback is wiped (Clear and ED mode 3), so a reader holding
    /// scrollback indexes can tell they are stale.
    /// </summary>
    public int ScrollbackGeneration { get; private set; }
    /// <summary>
    /// Counts lines overwritten once the ring is full; indexes into the scrollback shift by one for
    /// each.
    /// </summary>
    public long ScrollbackDropped { get; private set; }

    /// <summary>
    /// Swapping row 0 and the cursor row, rather than assigning, keeps each row a distinct array:
    /// otherwise two rows would share the prompt's array and clearing one would blank the prompt.
    /// The cursor column is left as it is.
    /// </summary>
    public void Clear()
    {
        // Keep the cursor's line (usually the prompt) as the first row.
        var prompt = _cells[_cursorRow];
        ClearHistory();
        _cells[_cursorRow] = _cells[0];
        _cells[0] = prompt;
        // This includes the old row 0, which now sits at the cursor's former row.
        for (var row = 1; row < _rows; row++)
        {
            ClearRow(row);
        }
        _cursorRow = 0;
        ScrollbackGeneration++;
    }

    public int ScrollbackCount => _historyCount;

    private static TerminalCell[][] NewGrid(int columns, int rows)
    {
        var grid = new TerminalCell[rows][];
        for (var row = 0; row < rows; row++)
        {
            grid[row] = NewRow(columns);
        }
        return grid;
    }

    private static TerminalCell[] NewRow(int columns)
    {
        var row = new TerminalCell[columns];
        // Every row starts as Blank cells; later code compares against Blank and
        // TerminalStyle.Default to find trailing padding.
        Array.Fill(row, TerminalCell.Blank);
        return row;
    }

    public void Resize(int columns, int rows)
    {
        columns = Math.Max(columns, 1);
        rows = Math.Max(rows, 1);
        // An unchanged size returns early, so the scroll region and cursor are not reset
        // needlessly.
        if (columns == _columns && rows == _rows)
        {
            return;
        }

        // XTerm behaviour: when the screen shrinks, hide whatever scrolled off
        // the *top* (keeping the cursor row in view), so a resize never fakes
        // scrollback of a never-printed blank screen.
        var hidden = IsAlternateScreen ? 0 : Math.Max(_cursorRow - (rows - 1), 0);
        // Example: 24 rows with the cursor on row 20, shrunk to 10 rows, gives hidden = 20 - 9 =
        // 11; rows 0..10 go to history and the cursor lands on row 9. PushHistory reads _columns,
        // so this must run before the size fields change.
        for (var i = 0; i < hidden; i++)
        {
            PushHistory(i);
        }
        // Copy reads the old _rows and _columns, so both grids are copied before those fields are
        // updated.
        _cells = Copy(_cells, columns, rows, hidden);
        if (_mainCells != null)
        {
            // The parked main grid is copied from row 0 with nothing pushed, so shrinking cuts
            // rows off its bottom.
            _mainCells = Copy(_mainCells, columns, rows, 0);
            _mainCursorRow = Math.Min(_mainCursorRow, rows - 1);
            _mainCursorColumn = Math.Min(_mainCursorColumn, columns - 1);
        }
        _columns = columns;
        _rows = rows;
        _cursorRow = Math.Min(_cursorRow - hidden, rows - 1);
        _cursorColumn = Math.Min(_cursorColumn, columns - 1);
        _savedRow = Math.Min(_savedRow, rows - 1);
        _savedColumn = Math.Min(_savedColumn, columns - 1);
        // The scroll region resets to the full new height, since old margins may lie outside it.
        _scrollTop = 0;
        _scrollBottom = rows - 1;
    }

    /// <summary>
    /// Copies the grid starting at <paramref name="fromRow"/>, so rows hidden
    /// above it stay out and the bottom of the screen is kept.
    /// </summary>
    private TerminalCell[][] Copy(TerminalCell[][] source, int columns, int rows, int fromRow)
    {
        // Copies min(rows, oldRows - fromRow) rows and min(columns, oldColumns) cells per row;
        // anything the new size adds stays blank. Example: 24 old rows, fromRow 11, 10 new rows
        // copies min(10, 13) = 10 rows.
        var grid = NewGrid(columns, rows);
        for (var row = 0; row < Math.Min(rows, _rows - fromRow); row++)
        {
            Array.Copy(source[row + fromRow], grid[row], Math.Min(columns, _columns));
        }
        return grid;
    }

    public void Write(string data)
    {
        foreach (var c in data)
        {
            Consume(c);
        }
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
            // OSC text (such as a window title) is discarded. It ends at BEL, or at ESC, whose
            // following '\' falls through Escape back to Ground.
            case ParseState.Osc:
                if (c == '\a')
                {
                    _state = ParseState.Ground;
                }
                else if (c == '\x1b')
                {
                    _state = ParseState.Escape;
                }
                break;
            // Swallows the one designator byte that follows ESC ( ) * or +.
            case ParseState.Charset:
                _state = ParseState.Ground;
                break;
        }
    }

    private void Ground(char c)
    {
        switch (c)
        {
            case '\x1b':
                _state = ParseState.Escape;
                // Parameters are reset at ESC so each sequence starts empty.
                _parameters.Clear();
                _intermediate = '\0';
                return;
            case '\r':
                _cursorColumn = 0;
                return;
            case '\n':
                LineFeed();
                return;
            // The cursor may sit at _columns after printing the last cell, so it is clamped first:
            // with 80 columns, 80 becomes 79 - 1 = 78.
            case '\b':
                _cursorColumn = Math.Max(Math.Min(_cursorColumn, _columns - 1) - 1, 0);
                return;
            // Tab stops every 8 columns, capped at the last column: column 5 goes to 8, column 77
            // of 80 goes to 79.
            case '\t':
                _cursorColumn = Math.Min((_cursorColumn / 8 + 1) * 8, _columns - 1);
                return;
            case '\u0007':
            case '\u000e':
            case '\u000f':
                return;
            case '\u007f':
                // DEL is a mode-dependent edit, not printable glyph data.
                return;
            default:
                // Any other C0 control is dropped without printing.
                if (c < ' ')
                {
                    return;
                }
                break;
        }

        // Wrapping is deferred: printing the last column leaves the cursor at _columns, and only
        // the next printable character moves it to a new line, so a CR LF right after a full line
        // does not leave an extra blank line.
        if (_cursorColumn >= _columns)
        {
            _cursorColumn = 0;
            LineFeed();
        }

        // MatchEcho consumes the echo queue, so it must run exactly once per printed character.
        _cells[_cursorRow][_cursorColumn] = new TerminalCell(c, _style.With(CellFlags.Typed, MatchEcho(c)));
        _cursorColumn++;
    }

    /// <summary>
    /// Records characters sent to the remote so their echo can be flagged Typed when it is printed
    /// back.
    /// </summary>
    public void ExpectEcho(string sent)
    {
        if (sent.Length == 0)
        {
            return;
        }
        // Interactive programs (vim, editors) own the screen; marking echo there
        // would just mislabel their output as typed input.
        if (sent.Contains('\x1b'))
        {
            _expectedEcho.Clear();
            return;
        }
        foreach (var c in sent)
        {
            // A control character or DEL (Enter, backspace) empties the queue; printable
            // characters after it in the same string are still queued.
            if (c < ' ' || c == '\x7f')
            {
                _expectedEcho.Clear();
            }
            else
            {
                if (_expectedEcho.Count >= MaxPendingEcho)
                {
                    _expectedEcho.Clear();
                }
                _expectedEcho.Enqueue(c);
            }
        }
    }

    /// <summary>
    /// Matching is strictly in order and the first mismatch discards everything pending. Example:
    /// queued "ls" and output "lx" flags 'l', then 'x' clears the queue, so a later 's' is not
    /// flagged.
    /// </summary>
    private bool MatchEcho(char c)
    {
        if (_expectedEcho.Count == 0)
        {
            return false;
        }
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
                return;
            case ']':
                _state = ParseState.Osc;
                return;
            // Charset designators go to Charset, which drops the next byte.
            case '(' or ')' or '*' or '+':
                _state = ParseState.Charset;
                return;
            case 'M':
                ReverseLineFeed();
                break;
            // ESC 7 and ESC 8 save and restore only the position, in the same slot as CSI s and u;
            // the style is not saved.
            case '7':
                (_savedRow, _savedColumn) = (_cursorRow, _cursorColumn);
                break;
            case '8':
                (_cursorRow, _cursorColumn) = (_savedRow, _savedColumn);
                break;
        }
        // Every other final byte, recognised or not, ends the sequence and returns to Ground.
        _state = ParseState.Ground;
    }

    private void Csi(char c)
    {
        // Bytes 0x30..0x3F are parameters (digits, ':', ';', '<', '=', '>', '?'), 0x20..0x2F are
        // intermediates, and any other byte is the final byte.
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

        // Dispatch reads _parameters, so it runs before they are cleared.
        Dispatch(c);
        _state = ParseState.Ground;
        _parameters.Clear();
        _intermediate = '\0';
    }

    /// <summary>
    /// A leading '?' is stripped and fields split on ';'. A missing, non-numeric or zero field
    /// yields the fallback, so ESC[0A moves one row like ESC[A. Example: "5;10" at index 1 gives
    /// 10.
    /// </summary>
    private int Parameter(int index, int fallback)
    {
        var parts = _parameters.ToString().TrimStart('?').Split(';');
        return index < parts.Length && int.TryParse(parts[index], out var value) && value != 0
            ? value
            : fallback;
    }

    private void Dispatch(char final)
    {
        // Private-use parameter bytes (`<`, `=`, `>`) flag vendor sequences like
        // Device Attributes (`ESC [ > q`, `ESC [ > c`) or kitty keyboard-protocol
        // queries. These are query responses, never cursor motion or scrolling, so
        // they must not mutate the grid.
        if (_parameters.Length > 0 && _parameters[0] is '<' or '=' or '>')
        {
            return;
        }

        switch (final)
        {
            case 'A': _cursorRow = Math.Max(_cursorRow - Parameter(0, 1), 0); break;
            // The inner Min caps the count before adding, so a count near int.MaxValue cannot
            // overflow; subtraction in 'A' and 'F' cannot overflow and needs no cap.
            case 'B': _cursorRow = Math.Min(_cursorRow + Math.Min(Parameter(0, 1), _rows), _rows - 1); break;
            case 'C': _cursorColumn = Math.Min(_cursorColumn + Math.Min(Parameter(0, 1), _columns), _columns - 1); break;
            // The column is clamped first in case the cursor is at the deferred-wrap position
            // _columns.
            case 'D': _cursorColumn = Math.Max(Math.Min(_cursorColumn, _columns - 1) - Parameter(0, 1), 0); break;
            case 'E':
                _cursorRow = Math.Min(_cursorRow + Math.Min(Parameter(0, 1), _rows), _rows - 1);
                _cursorColumn = 0;
                break;
            case 'F':
                _cursorRow = Math.Max(_cursorRow - Parameter(0, 1), 0);
                _cursorColumn = 0;
                break;
            // Positions are 1-based on the wire: ESC[5;10H places the cursor at row 4, column 9.
            case 'G': case '`': _cursorColumn = Math.Clamp(Parameter(0, 1) - 1, 0, _columns - 1); break;
            case 'd': _cursorRow = Math.Clamp(Parameter(0, 1) - 1, 0, _rows - 1); break;
            case 'H': case 'f':
                _cursorRow = Math.Clamp(Parameter(0, 1) - 1, 0, _rows - 1);
                _cursorColumn = Math.Clamp(Parameter(1, 1) - 1, 0, _columns - 1);
                break;
            // ED and EL use RawParameter because 0 is a real mode here, not "use default".
            case 'J': EraseDisplay(RawParameter(0)); break;
            case 'K': EraseLine(RawParameter(0)); break;
            case 'L': InsertLines(Parameter(0, 1)); break;
            case 'M': DeleteLines(Parameter(0, 1)); break;
            case 'P': DeleteCharacters(Parameter(0, 1)); break;
            case '@': InsertCharacters(Parameter(0, 1)); break;
            case 'X': BlankCharacters(Parameter(0, 1)); break;
            // Scrolling more than the region's height only blanks it, so the count is capped,
            // which also bounds the loop.
            case 'S': for (var i = Math.Min(Parameter(0, 1), _scrollBottom - _scrollTop + 1); i > 0; i--) ScrollUp(); break;
            case 'T': for (var i = Math.Min(Parameter(0, 1), _scrollBottom - _scrollTop + 1); i > 0; i--) ScrollDown(); break;
            case 'r':
                _scrollTop = Math.Clamp(Parameter(0, 1) - 1, 0, _rows - 1);
                // The bottom defaults to the last row and is kept at or below the top. Example:
                // ESC[2;20r on 24 rows sets top 1, bottom 19, and homes the cursor to row 1.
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
            // Only '?' private modes are handled; plain SM and RM sequences are ignored.
            case 'h' or 'l':
                if (_parameters.Length > 0 && _parameters[0] == '?')
                {
                    SetPrivateModes(final == 'h');
                }
                break;
            // Window operations are accepted and ignored.
            case 't': break;
        }
    }

    private void SetPrivateModes(bool on)
    {
        // Each ';'-separated mode is applied in turn and unknown numbers are skipped; 47, 1047 and
        // 1049 all swap screens.
        foreach (var value in _parameters.ToString().TrimStart('?').Split(';'))
        {
            if (!int.TryParse(value, out var mode))
            {
                continue;
            }
            switch (mode)
            {
                case 1: ApplicationCursorKeys = on; break;
                case 25: CursorVisible = on; break;
                case 47: case 1047: case 1049:
                    if (on) EnterAlternateScreen();
                    else LeaveAlternateScreen();
                    break;
            }
        }
    }

        /// <summary>
        /// A second enter returns early, so the main grid is never replaced by the alternate one.
        /// The cursor is kept in its own slot, separate from the ESC 7 and CSI s slot, and each
        /// entry starts from a fresh blank grid.
        /// </summary>
        private void EnterAlternateScreen()
        {
            if (_mainCells != null)
            {
                return;
            }
            _mainCells = _cells;
            var savedRow = _cursorRow;
            var savedColumn = _cursorColumn;
            _mainCursorRow = savedRow;
            _mainCursorColumn = savedColumn;
            _cells = NewGrid(_columns, _rows);
            _scrollTop = 0;
            _scrollBottom = _rows - 1;
        }

        /// <summary>
        /// Restores the main grid and its cursor and drops the alternate grid; both directions
        /// reset the margins to the full screen.
        /// </summary>
        private void LeaveAlternateScreen()
        {
            if (_mainCells == null)
            {
                return;
            }
            _cells = _mainCells;
            _mainCells = null;
            var savedRow = _mainCursorRow;
            var savedColumn = _mainCursorColumn;
            _cursorRow = savedRow;
            _cursorColumn = savedColumn;
            _scrollTop = 0;
            _scrollBottom = _rows - 1;
        }

    /// <summary>
    /// An empty parameter list (ESC[m) resets the style. ':' is read as ';' so colon sub-parameters
    /// like 38:2:r:g:b parse, and empty fields are skipped.
    /// </summary>
    private void SelectGraphicRendition()
    {
        var raw = _parameters.ToString().TrimStart('?');
        if (raw.Length == 0)
        {
            _style = TerminalStyle.Default;
            return;
        }

        var parts = raw.Replace(':', ';').Split(';');
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0 || !int.TryParse(parts[i], out var code))
            {
                continue;
            }
            switch (code)
            {
                case 0: _style = TerminalStyle.Default; break;
                case 1: _style = _style.With(CellFlags.Bold, true); break;
                case 2: _style = _style.With(CellFlags.Dim, true); break;
                case 3: _style = _style.With(CellFlags.Italic, true); break;
                case 4: _style = _style.With(CellFlags.Underline, true); break;
                case 7: _style = _style.With(CellFlags.Inverse, true); break;
                case 21:
                case 22: _style = _style.With(CellFlags.Bold, false).With(CellFlags.Dim, false); break;
                case 23: _style = _style.With(CellFlags.Italic, false); break;
                case 24: _style = _style.With(CellFlags.Underline, false); break;
                case 27: _style = _style.With(CellFlags.Inverse, false); break;
                // Basic colours map to palette 0..7 and bright ones to 8..15: 94 gives 12, 101
                // gives 9.
                case >= 30 and <= 37: _style.Foreground = code - 30; break;
                case 39: _style.Foreground = TerminalStyle.DefaultColour; break;
                case >= 40 and <= 47: _style.Background = code - 40; break;
                case 49: _style.Background = TerminalStyle.DefaultColour; break;
                case >= 90 and <= 97: _style.Foreground = code - 90 + 8; break;
                case >= 100 and <= 107: _style.Background = code - 100 + 8; break;
                case 38 or 48:
                    // ReadExtendedColour moves i past the fields it reads, so they are not taken
                    // as further SGR codes; an invalid colour leaves the style unchanged.
                    var colour = ReadExtendedColour(parts, ref i);
                    if (colour is { } value)
                    {
                        if (code == 38)
                        {
                            _style.Foreground = value;
                        }
                        else
                        {
                            _style.Background = value;
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Mode 5 reads one palette index clamped to 0..255 (38;5;300 gives 255); mode 2 reads three
    /// components for TerminalStyle.Rgb (38;2;10;20;30). A missing field or any other mode gives
    /// null.
    /// </summary>
    private static int? ReadExtendedColour(string[] parts, ref int index)
    {
        if (!TryNext(parts, ref index, out var mode))
        {
            return null;
        }
        if (mode == 5)
        {
            return TryNext(parts, ref index, out var colour) ? Math.Clamp(colour, 0, 255) : null;
        }
        if (mode != 2)
        {
            return null;
        }
        return TryNext(parts, ref index, out var red)
            && TryNext(parts, ref index, out var green)
            && TryNext(parts, ref index, out var blue)
                ? TerminalStyle.Rgb(red, green, blue)
                : null;
    }

    /// <summary>
    /// Skips empty fields and moves index to the first non-empty one even when it fails to parse,
    /// so a bad field is consumed rather than reread.
    /// </summary>
    private static bool TryNext(string[] parts, ref int index, out int value)
    {
        for (var candidate = index + 1; candidate < parts.Length; candidate++)
        {
            if (parts[candidate].Length != 0)
            {
                index = candidate;
                return int.TryParse(parts[candidate], out value);
            }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Unlike Parameter there is no fallback: a missing or non-numeric field is 0, so ESC[J means
    /// mode 0 and ESC[2J means mode 2.
    /// </summary>
    private int RawParameter(int index)
    {
        var parts = _parameters.ToString().TrimStart('?').Split(';');
        return index < parts.Length && int.TryParse(parts[index], out var value) ? value : 0;
    }

    /// <summary>
    /// Scrolls only when the cursor is on the bottom margin; below the margin the cursor moves down
    /// and stops at the last row without scrolling.
    /// </summary>
    private void LineFeed()
    {
        if (_cursorRow == _scrollBottom)
        {
            ScrollUp();
        }
        else
        {
            _cursorRow = Math.Min(_cursorRow + 1, _rows - 1);
        }
    }

    private void ReverseLineFeed()
    {
        if (_cursorRow == _scrollTop)
        {
            ScrollDown();
        }
        else
        {
            _cursorRow = Math.Max(_cursorRow - 1, 0);
        }
    }

    private void ScrollUp()
    {
        // Only a whole-screen scroll (top margin at line one) is real history.
        // Partial ESC[t;br] scroll regions are used by TUIs (status bars, tmux
        // helpers, less/man-like viewers) for redraws where a scroll-off line is
        // *removed* content, not lost-and-gone scrollback — collecting those would
        // flood the ring with UI chrome and make scrolling useless. The alternate
        // screen is never collected either.
        if (_scrollTop == 0 && _scrollBottom == _rows - 1 && !IsAlternateScreen)
        {
            // The row is copied before RotateUp, which blanks and reuses the top row's array.
            PushHistory(0);
        }
        RotateUp(_scrollTop, _scrollBottom);
    }

        /// <summary>
        /// Stores a trimmed copy of the row. While the ring has room it appends after the last
        /// entry; when full it overwrites the oldest: count 5000 and start 0 writes slot 0 and
        /// moves start to 1.
        /// </summary>
        private void PushHistory(int row)
        {
            var line = RowCells(row);
            if (_historyCount < MaxScrollback)
            {
                _history[(_historyStart + _historyCount) % MaxScrollback] = line;
                _historyCount++;
            }
            else
            {
                // Overwrite the oldest entry
                _history[_historyStart] = line;
                _historyStart = (_historyStart + 1) % MaxScrollback;
                ScrollbackDropped++;
            }
        }

    private void ClearHistory()
    {
        // Clearing the slots also releases the stored row arrays.
        Array.Clear(_history);
        _historyStart = 0;
        _historyCount = 0;
    }

    /// <summary>
    /// Index 0 is the oldest kept line; callers must keep index below _historyCount.
    /// </summary>
    private TerminalCell[] History(int index) => _history[(_historyStart + index) % MaxScrollback];

    /// <summary>
    /// The top row's array is blanked and reused at the bottom, so nothing is allocated; rows
    /// outside top..bottom are untouched. Example: top 0, bottom 3 moves rows 1..3 up to 0..2 and
    /// blanks row 3.
    /// </summary>
    private void RotateUp(int top, int bottom)
    {
        var line = _cells[top];
        Array.Copy(_cells, top + 1, _cells, top, bottom - top);
        Array.Fill(line, TerminalCell.Blank);
        _cells[bottom] = line;
    }

    private void RotateDown(int top, int bottom)
    {
        var line = _cells[bottom];
        Array.Copy(_cells, top, _cells, top + 1, bottom - top);
        Array.Fill(line, TerminalCell.Blank);
        _cells[top] = line;
    }

    private void ScrollDown()
    {
        RotateDown(_scrollTop, _scrollBottom);
    }

    /// <summary>
    /// Works from the cursor row to the bottom margin, with the count capped to that span; with the
    /// cursor below the margin the span is empty and nothing moves.
    /// </summary>
    private void InsertLines(int count)
    {
        for (var i = 0; i < Math.Min(count, _scrollBottom - _cursorRow + 1); i++)
        {
            RotateDown(_cursorRow, _scrollBottom);
        }
    }

    private void DeleteLines(int count)
    {
        for (var i = 0; i < Math.Min(count, _scrollBottom - _cursorRow + 1); i++)
        {
            RotateUp(_cursorRow, _scrollBottom);
        }
    }

    /// <summary>
    /// Shifts the rest of the row left by count and fills the end with blanks. Example: 10 columns,
    /// cursor 2, count 3 copies columns 5..9 to 2..6 and blanks 7..9.
    /// </summary>
    private void DeleteCharacters(int count)
    {
        count = Math.Min(count, _columns);
        for (var column = _cursorColumn; column < _columns; column++)
        {
            var source = column + count;
            _cells[_cursorRow][column] = source < _columns ? _cells[_cursorRow][source] : TerminalCell.Blank;
        }
    }

    /// <summary>
    /// Runs right to left so each source cell is read before it is overwritten; cells shifted past
    /// the last column are lost.
    /// </summary>
    private void InsertCharacters(int count)
    {
        for (var column = _columns - 1; column >= _cursorColumn; column--)
        {
            var source = column - count;
            _cells[_cursorRow][column] = source >= _cursorColumn ? _cells[_cursorRow][source] : TerminalCell.Blank;
        }
    }

    private void BlankCharacters(int count)
    {
        // Capping count first keeps _cursorColumn + count from overflowing.
        count = Math.Min(count, _columns);
        for (var column = _cursorColumn; column < Math.Min(_cursorColumn + count, _columns); column++)
        {
            _cells[_cursorRow][column] = TerminalCell.Blank;
        }
    }

    /// <summary>
    /// Mode 0 erases from the cursor to the end, 1 from the start to the cursor, and any other
    /// value the whole screen; 3 also wipes scrollback. The cursor does not move.
    /// </summary>
    private void EraseDisplay(int mode)
    {
        switch (mode)
        {
            case 0:
                EraseLine(0);
                for (var row = _cursorRow + 1; row < _rows; row++)
                {
                    ClearRow(row);
                }
                break;
            case 1:
                EraseLine(1);
                for (var row = 0; row < _cursorRow; row++)
                {
                    ClearRow(row);
                }
                break;
            default:
                for (var row = 0; row < _rows; row++)
                {
                    ClearRow(row);
                }
                if (mode == 3)
                {
                    ClearHistory();
                    ScrollbackGeneration++;
                }
                break;
        }
    }

    private void EraseLine(int mode)
    {
        // Mode 1 includes the cursor's own cell; the column < _columns check covers a cursor at
        // the deferred-wrap position.
        var (start, end) = mode switch
        {
            1 => (0, _cursorColumn),
            2 => (0, _columns - 1),
            _ => (_cursorColumn, _columns - 1)
        };
        for (var column = start; column <= end && column < _columns; column++)
        {
            _cells[_cursorRow][column] = TerminalCell.Blank;
        }
    }

    private void ClearRow(int row) => Array.Fill(_cells[row], TerminalCell.Blank);

    /// <summary>
    /// Trailing spaces are trimmed, so a blank row gives an empty string.
    /// </summary>
    private string RowText(int row)
    {
        var line = new StringBuilder(_columns);
        for (var column = 0; column < _columns; column++)
        {
            line.Append(_cells[row][column].Character);
        }
        return line.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns a new array; a row holding only default blanks gives an empty array, while spaces
    /// with a non-default style are kept.
    /// </summary>
    private TerminalCell[] RowCells(int row)
    {
        // Trim trailing blank cells (pad-only, unstyled) so collected
        // scrollback lines keep their short length.
        int end = _columns - 1;
        while (end >= 0 && _cells[row][end].Character == ' '
            && _cells[row][end].Style == TerminalStyle.Default)
        {
            end--;
        }
        var cells = new TerminalCell[end + 1];
        for (var column = 0; column <= end; column++)
        {
            cells[column] = _cells[row][column];
        }
        return cells;
    }

    /// <summary>
    /// The span covers the live row array; since scrolling reuses arrays, it may later hold a
    /// different line.
    /// </summary>
    public ReadOnlySpan<TerminalCell> ScreenRow(int row) => _cells[row];

    public ReadOnlySpan<TerminalCell> ScrollbackRow(int index) => History(index);

    /// <summary>
    /// Trailing empty rows are dropped by trimming the final newlines.
    /// </summary>
    public string RenderScreen() => string.Join("\n", Enumerable.Range(0, _rows).Select(RowText)).TrimEnd('\n');

    public string Render() => Render(out _);

    /// <summary>
    /// Emits scrollback lines, then screen rows up to the last non-empty one (never above the
    /// cursor row). caretIndex is the cursor's character offset in the result: history "ab","c"
    /// gives "ab\nc\n" (5 chars); cursor row 0, column 3 over "$" pads to "$  ", giving caret 8.
    /// </summary>
    public string Render(out int caretIndex)
    {
        var output = new StringBuilder();
        for (var i = 0; i < _historyCount; i++)
        {
            foreach (var c in History(i))
            {
                output.Append(c.Character);
            }
            output.Append('\n');
        }

        var rows = new string[_rows];
        for (var row = 0; row < _rows; row++)
        {
            rows[row] = RowText(row);
        }
        if (rows[_cursorRow].Length < _cursorColumn)
        {
            rows[_cursorRow] = rows[_cursorRow].PadRight(_cursorColumn);
        }

        var last = _rows - 1;
        while (last > _cursorRow && rows[last].Length == 0)
        {
            last--;
        }

        caretIndex = output.Length;
        for (var row = 0; row <= last; row++)
        {
            if (row == _cursorRow)
            {
                caretIndex = output.Length + _cursorColumn;
            }
            output.Append(rows[row]);
            if (row < last)
            {
                output.Append('\n');
            }
        }
        return output.ToString();
    }

    public IReadOnlyList<TerminalRun> ScrollbackLine(int index) => ToRuns(History(index));

    public IReadOnlyList<TerminalRun> ScreenLine(int row) => ToRuns(RowCells(row));

    /// <summary>
    /// Groups consecutive cells of equal style into runs; cells styled A,A,B,A give three runs.
    /// </summary>
    private static IReadOnlyList<TerminalRun> ToRuns(TerminalCell[] cells)
    {
        if (cells.Length == 0)
        {
            return [];
        }
        var runs = new List<TerminalRun>();
        var text = new StringBuilder(cells.Length);
        var style = cells[0].Style;
        foreach (var cell in cells)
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

    private int _columns;
    private int _rows;
    private int _cursorRow;
    private int _cursorColumn;
    /// <summary>
    /// Shared by ESC 7/8 and CSI s/u.
    /// </summary>
    private int _savedRow;
    private int _savedColumn;
    /// <summary>
    /// Inclusive, zero-based scroll margins; ScrollUp collects history only when they span the
    /// whole screen.
    /// </summary>
    private int _scrollTop;
    private int _scrollBottom;
    /// <summary>
    /// Row arrays are reused by rotation, so a row's identity does not fix which line it shows.
    /// </summary>
    private TerminalCell[][] _cells;
    /// <summary>
    /// Non-null only while the alternate screen is active, holding the parked main grid.
    /// </summary>
    private TerminalCell[][]? _mainCells;
    private int _mainCursorRow;
    private int _mainCursorColumn;
}
