/*
 * Tests TerminalControl on its own in a headless window. Show records every string it emits
 * through DataEntered and every grid it reports through GridChanged, then runs pending UI jobs so
 * the first layout has happened. The tests feed output with AppendOutput and drive keys, text,
 * mouse and wheel through the window. They run UI jobs before asserting, because appended output
 * becomes visible only after that.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using RenveNex.Desktop.Connections;

namespace RenveNex.Tests.Terminal;

public class TerminalControlTests : TerminalTesting
{
    static (Window Window, TerminalControl Terminal, List<string> Sent, List<(int Columns, int Rows)> Grids) Show()
    {
        FreshFont();
        var terminal = new TerminalControl();
        var sent = new List<string>();
        var grids = new List<(int Columns, int Rows)>();
        terminal.DataEntered += sent.Add;
        terminal.GridChanged += (columns, rows) => grids.Add((columns, rows));
        var window = new Window { Width = 800, Height = 400, Content = terminal };
        window.Show();
        // Runs the first layout, so GridChanged has fired before the tests read grids[^1].
        Dispatcher.UIThread.RunJobs();
        return (window, terminal, sent, grids);
    }

    [AvaloniaFact]
    public void Output_from_another_thread_lands_and_the_grid_follows_the_size()
    {
        var (window, terminal, _, grids) = Show();
        // The last grid reported is the current one.
        Assert.Equal(terminal.CharacterGrid(), grids[^1]);
        // Output appended off the UI thread shows only after the UI thread runs its jobs, and each
        // \r\n becomes one line break in the snapshot.
        Task.Run(() => terminal.AppendOutput("olá\r\nmundo")).Wait();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("olá\nmundo", terminal.SnapshotText());
        window.Width = 400;
        Dispatcher.UIThread.RunJobs();
        Assert.True(grids[^1].Columns < grids[0].Columns);
        // Even a 1 by 1 window still reports a grid of 20 columns by 5 rows.
        window.Width = 1;
        window.Height = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((20, 5), grids[^1]);
    }

    [AvaloniaFact]
    public void Keys_follow_the_application_cursor_mode_and_text_goes_through_as_typed()
    {
        var (window, terminal, sent, _) = Show();
        terminal.Focus();
        // Up in normal cursor mode gives ESC [ A. After the program sends ESC [?1h, the same key
        // gives ESC O A.
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        terminal.AppendOutput("\x1b[?1h");
        Dispatcher.UIThread.RunJobs();
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        // Control+C is sent as byte 3, and text input goes through unchanged.
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, null);
        window.KeyTextInput("olá");
        Assert.Equal(["\x1b[A", "\x1bOA", "\x03", "olá"], sent);
    }

    [AvaloniaFact]
    public async Task Copy_takes_the_dragged_cells_and_paste_sends_line_ends_as_carriage_returns()
    {
        var (window, terminal, sent, _) = Show();
        terminal.AppendOutput("primeira linha\r\nsegunda");
        Dispatcher.UIThread.RunJobs();
        var font = TerminalFont.Shared;
        // Drags from the middle of cell 9 on row 0 to the middle of cell 2 on row 1. The selection
        // is "linha" (columns 9 to 13) and "seg" (columns 0 to 2), joined by the platform newline.
        window.MouseDown(new(font.CellWidth * 9.5, font.CellHeight / 2), MouseButton.Left);
        window.MouseMove(new(font.CellWidth * 2.5, font.CellHeight * 1.5), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new(font.CellWidth * 2.5, font.CellHeight * 1.5), MouseButton.Left);
        window.KeyPress(Key.C, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.C, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("linha" + Environment.NewLine + "seg", await window.Clipboard!.TryGetTextAsync());

        await window.Clipboard!.SetTextAsync("ls\r\npwd\n");
        window.KeyPress(Key.V, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.V, null);
        Dispatcher.UIThread.RunJobs();
        // Both CRLF and LF become CR, and the whole paste arrives as one DataEntered string.
        Assert.Equal("ls\rpwd\r", sent.Single());
    }

    [AvaloniaFact]
    public void The_wheel_scrolls_back_the_view_stays_while_output_goes_on_and_typing_returns_to_the_end()
    {
        var (window, terminal, _, _) = Show();
        var bar = terminal.GetVisualChildren().OfType<ScrollBar>().Single();
        // A hundred lines on a much shorter grid push most of them to scrollback, and the bar sits
        // at its maximum.
        terminal.AppendOutput(string.Concat(Enumerable.Range(1, 100).Select(i => $"{i}\r\n")));
        Dispatcher.UIThread.RunJobs();
        var end = bar.Maximum;
        Assert.Equal(end, bar.Value);
        // A wheel delta of 2 scrolls up 6 rows, which is 3 rows per unit.
        window.MouseWheel(new(100, 100), new(0, 2));
        Assert.Equal(end - 6, bar.Value);
        terminal.AppendOutput("mais\r\numa\r\n");
        Dispatcher.UIThread.RunJobs();
        // Two more lines raise the maximum by 2, while the scrolled-back view stays where it was.
        Assert.Equal((end + 2, end - 6), (bar.Maximum, bar.Value));
        terminal.Type("x");
        // Typing brings the view back to the end.
        Assert.Equal(bar.Maximum, bar.Value);
    }
}
