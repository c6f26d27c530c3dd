/*
 * Unit tests for TerminalScreen, the emulated screen. Write feeds it text and escape sequences,
 * and the tests read back cells with their characters and styles, the cursor, modes, scrollback
 * and the rendered text. Row flattens a screen row into its characters with trailing whitespace
 * trimmed. The cases cover cursor moves and erasing, SGR colours, the pending wrap at the margin,
 * which scrolls reach scrollback, the 5000-row cap, clearing, the alternate screen, shrinking, and
 * the marking of echoed input.
 */
using RenveNex.Desktop.Connections;

namespace RenveNex.Tests.Terminal;

public class TerminalScreenTests
{
    /// <summary>
    /// TrimEnd drops trailing whitespace, so rows compare by their visible text.
    /// </summary>
    static string Row(TerminalScreen screen, int row) =>
        new string(screen.ScreenRow(row).ToArray().Select(c => c.Character).ToArray()).TrimEnd();

    [Fact]
    public void Escape_sequences_move_the_cursor_erase_and_colour()
    {
        var screen = new TerminalScreen(20, 5);
        // "abcdef" is written first. Then CSI 1;3H puts X over c and CSI K erases "def". On row 2,
        // column 2, R is bold red (SGR 1;31), P takes palette colour 200, and T gets the RGB
        // background 1,2,3. SGR 2;3 is then reset by 0 before n, so n has the default style.
        screen.Write("abcdef\x1b[1;3HX\x1b[K\x1b[2;2H\x1b[1;31mR\x1b[38;5;200mP\x1b[48;2;1;2;3mT\x1b[2;3m\x1b[0mn");
        Assert.Equal("abX", Row(screen, 0));
        var cells = screen.ScreenRow(1);
        Assert.Equal(('R', 1, true), (cells[1].Character, cells[1].Style.Foreground, cells[1].Style.Has(CellFlags.Bold)));
        Assert.Equal(200, cells[2].Style.Foreground);
        Assert.Equal(TerminalStyle.Rgb(1, 2, 3), cells[3].Style.Background);
        Assert.Equal(TerminalStyle.Default, cells[4].Style);
        // d goes to column 5 with both dim and italic set.
        screen.Write("\x1b[2m\x1b[3md");
        Assert.True(screen.ScreenRow(1)[5].Style.Has(CellFlags.Dim) && screen.ScreenRow(1)[5].Style.Has(CellFlags.Italic));
        // Vendor queries (ESC [ > c) must not move anything.
        screen.Write("\x1b[>5A");
        // The cursor is still just after d, at 0-based row 1, column 6.
        Assert.Equal((1, 6), (screen.CursorRow, screen.CursorColumn));
        // ?1h turns on application cursor keys and ?25l hides the cursor.
        screen.Write("\x1b[?1h\x1b[?25l");
        Assert.True(screen.ApplicationCursorKeys);
        Assert.False(screen.CursorVisible);
        // The largest count a program can send stops at the edge as any other does.
        screen.Write("\x1b[2;2H\x1b[2147483647B\x1b[2147483647C");
        // 0-based (4, 19) is the bottom-right cell of the 20 by 5 screen.
        Assert.Equal((4, 19), (screen.CursorRow, screen.CursorColumn));
        // CSI E moves down by the count and to column 0, stopping at the last row.
        screen.Write("\x1b[1;2H\x1b[2147483647E");
        Assert.Equal((4, 0), (screen.CursorRow, screen.CursorColumn));
    }

    [Fact]
    public void A_full_line_waits_at_the_margin_and_wraps_on_the_next_character()
    {
        var screen = new TerminalScreen(5, 3);
        screen.Write("12345");
        // After five characters the column is 5, one past the last cell, so the wrap is still
        // pending.
        Assert.Equal((0, 5), (screen.CursorRow, screen.CursorColumn));
        // The next printable character first wraps to row 1.
        screen.Write("6");
        Assert.Equal(["12345", "6"], new[] { Row(screen, 0), Row(screen, 1) });
        // CR goes to column 0, CSI 3C moves to 3 and two backspaces to 1, so x lands right after
        // 6.
        screen.Write("\r\x1b[3C\b\bx");
        Assert.Equal("6x", Row(screen, 1));
    }

    [Fact]
    public void Only_whole_screen_scrolls_reach_scrollback_and_the_ring_drops_the_oldest()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Write("a\r\nb\r\nc\r\nd");
        // Four lines on three rows push exactly "a" into scrollback.
        Assert.Equal(1, screen.ScrollbackCount);
        Assert.Equal('a', screen.ScrollbackRow(0)[0].Character);
        // A scroll region is a TUI redrawing: nothing it scrolls off is history.
        screen.Write("\x1b[1;2r\x1b[2;1H\n\n\x1b[r");
        Assert.Equal(1, screen.ScrollbackCount);
        // 5100 more lines go past the 5000-row cap, so the oldest are dropped and counted.
        for (var i = 0; i < 5100; i++) screen.Write("\r\nx");
        Assert.Equal(5000, screen.ScrollbackCount);
        Assert.True(screen.ScrollbackDropped > 0);
        var generation = screen.ScrollbackGeneration;
        // CSI 3J empties scrollback and raises ScrollbackGeneration by exactly one.
        screen.Write("\x1b[3J");
        Assert.Equal((0, generation + 1), (screen.ScrollbackCount, screen.ScrollbackGeneration));
    }

    [Fact]
    public void Clear_keeps_the_prompt_line_on_top_and_forgets_history()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Write("1\r\n2\r\n3\r\n4\r\n$ ls");
        // After Clear, the cursor's line "$ ls" is the top row, the cursor keeps its column and
        // scrollback is empty.
        screen.Clear();
        Assert.Equal(0, screen.ScrollbackCount);
        Assert.Equal("$ ls", screen.RenderScreen());
        Assert.Equal((0, 4), (screen.CursorRow, screen.CursorColumn));
    }

    [Fact]
    public void The_alternate_screen_is_blank_collects_no_history_and_gives_the_main_screen_back()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Write("main\r\n$ ");
        // ?1049h switches to the alternate screen, which starts blank.
        screen.Write("\x1b[?1049h");
        Assert.True(screen.IsAlternateScreen);
        Assert.Equal("", screen.RenderScreen());
        // Five lines on three rows would scroll, but the alternate screen keeps no scrollback.
        screen.Write("1\r\n2\r\n3\r\n4\r\n5");
        Assert.Equal(0, screen.ScrollbackCount);
        // ?1049l brings back the main screen's text and its cursor, at row 1, column 2 after "$ ".
        screen.Write("\x1b[?1049l");
        Assert.False(screen.IsAlternateScreen);
        Assert.Equal("main\n$", screen.RenderScreen());
        Assert.Equal((1, 2), (screen.CursorRow, screen.CursorColumn));
    }

    [Fact]
    public void Shrinking_moves_the_rows_above_the_cursor_into_scrollback()
    {
        var screen = new TerminalScreen(10, 4);
        screen.Write("1\r\n2\r\n3\r\n4");
        // Going from 4 rows to 2 with the cursor on the last row pushes "1" and "2" into
        // scrollback. The cursor moves from row 3 to row 1 and stays at column 1.
        screen.Resize(5, 2);
        Assert.Equal(2, screen.ScrollbackCount);
        Assert.Equal("3\n4", screen.RenderScreen());
        Assert.Equal((1, 1), (screen.CursorRow, screen.CursorColumn));
    }

    [Fact]
    public void Echo_of_what_was_sent_is_marked_typed_until_the_output_differs()
    {
        var screen = new TerminalScreen(20, 3);
        // Output that matches the expected text gets the Typed flag.
        screen.ExpectEcho("ls -l");
        screen.Write("ls x");
        var cells = screen.ScreenRow(0);
        // l, s and the space match, but x differs from "-", so marking stops there.
        Assert.Equal([true, true, true, false], cells[..4].ToArray().Select(c => c.Style.Has(CellFlags.Typed)));
        // With the cursor-key sequence expected after z, the z that then arrives at column 4 is
        // left unmarked.
        screen.ExpectEcho("z");
        screen.ExpectEcho("\x1b[A");
        screen.Write("z");
        Assert.False(screen.ScreenRow(0)[4].Style.Has(CellFlags.Typed));
    }
}
