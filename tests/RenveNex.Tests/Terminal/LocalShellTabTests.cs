/*
 * Exercises LocalShellTab, which runs a shell on this machine in a terminal. Open shows either the
 * default shell or a given LocalShell, and Menu clicks a context-menu item by its header. The
 * tests check UTF-8 echo, TERM and tput sizes against the grid, a resize, and ANSI colour reaching
 * the screen cells. They also check copy, paste and clear from the menu, ending a session with
 * exit, and the banner for a shell that cannot start.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Local;

namespace RenveNex.Tests.Terminal;

public class LocalShellTabTests : TerminalTesting
{
    static (Window, LocalShellTab) Open(LocalShell? shell = null)
    {
        FreshFont();
        var tab = shell is null ? new LocalShellTab() : new LocalShellTab(shell);
        return (Show(tab), tab);
    }

    /// <summary>
    /// Raising ClickEvent on the item runs its handler without opening the menu. Single fails if
    /// the header is missing or appears twice.
    /// </summary>
    static void Menu(LocalShellTab tab, string header) => tab.Terminal.ContextMenu!.Items.OfType<MenuItem>()
        .Single(item => (string?)item.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public void The_shell_prints_utf8_the_terminal_type_and_the_grid_and_follows_a_resize_and_colours()
    {
        var (window, tab) = Open();
        Assert.Equal(TabState.Connected, tab.Status.State);
        // The prompt may end in $ or #, depending on which user runs the tests.
        WaitFor(() => tab.ReadTerminalText().TrimEnd().EndsWith('$') || tab.ReadTerminalText().TrimEnd().EndsWith('#'), "prompt");
        var (columns, rows) = tab.Terminal.CharacterGrid();
        tab.Type("echo olá $TERM; tput cols lines\r");
        // tput cols lines prints columns then rows, each on its own line.
        WaitFor(() => tab.ReadTerminalText().Contains($"olá xterm-256color\n{columns}\n{rows}\n"), "eco e tamanho");

        window.Width = 500;
        WaitFor(() => tab.Terminal.CharacterGrid().Columns < columns, "novo tamanho");
        tab.Type("clear; tput cols\r");
        // The text is split into lines so the new column count must match a whole line, not part
        // of a longer number.
        WaitFor(() => tab.ReadTerminalText().Split('\n').Contains($"{tab.Terminal.CharacterGrid().Columns}"), "tput cols novo");

        tab.Type("clear; ls --color -d /\r");
        var screen = ScreenOf(tab.Terminal);
        // Looks for a row whose first cell is the / that ls prints. A Foreground of zero or more
        // counts as coloured here.
        WaitFor(() => Enumerable.Range(0, screen.Rows).Any(row => screen.ScreenRow(row)[0] is { Character: '/', Style.Foreground: >= 0 }), "cor");
        tab.Close();
    }

    [AvaloniaFact]
    public async Task Copy_paste_and_clear_screen_work_from_the_menu()
    {
        var (window, tab) = Open();
        tab.Type("echo ola-copiado\r");
        WaitFor(() => tab.ReadTerminalText().Contains("\nola-copiado"), "eco");
        Menu(tab, "Seleccionar tudo");
        Menu(tab, "Copiar");
        // Inside the poll, the clipboard is read synchronously through Result.
        WaitFor(() => window.Clipboard!.TryGetTextAsync().Result?.Contains("ola-copiado") == true, "cópia");

        // The pasted command does arithmetic, so the check matches the shell's output 42 and not
        // the echoed command line.
        await window.Clipboard!.SetTextAsync("echo colado-$((6*7))\n");
        Menu(tab, "Colar");
        WaitFor(() => tab.ReadTerminalText().Contains("colado-42"), "colar");

        Menu(tab, "Limpar ecrã");
        // Checked right away with no wait, so clearing takes effect at once.
        Assert.DoesNotContain("colado", tab.ReadTerminalText());
        tab.Close();
    }

    [AvaloniaFact]
    public void Exit_ends_the_tab_as_closed()
    {
        var (_, tab) = Open();
        Exit(tab);
    }

    [AvaloniaFact]
    public void A_shell_that_cannot_start_shows_the_banner()
    {
        // The executable path does not exist, so starting fails and the tab ends up Failed.
        var (_, tab) = Open(new LocalShell("fantasma", "/nao/existe/fantasma", ["-l"]));
        Assert.Equal(TabState.Failed, tab.Status.State);
        Assert.True(tab.Banner.IsVisible);
        Assert.Equal("Não consegui abrir fantasma: /nao/existe/fantasma não existe.", tab.BannerText.Text);
    }
}
