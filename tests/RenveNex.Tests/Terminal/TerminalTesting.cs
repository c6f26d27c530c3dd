using Avalonia.Controls;
using RenveNex.Desktop.Connections;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Terminal;

/// <summary>What the headless terminal tests share.</summary>
public abstract class TerminalTesting
{
    /// <summary>Each headless test has its own font manager; the terminal's shared font belongs to an earlier one.
    /// Called on the UI thread before a test makes its terminal.</summary>
    protected static void FreshFont() => typeof(TerminalFont)
        .GetField("_shared", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

    /// <summary>Shows the tab in a window, which starts it, and waits until it has connected or failed.</summary>
    protected static Window Show<T>(T tab) where T : Control, IConnectionTab
    {
        var window = new Window { Width = 900, Height = 500, Content = tab };
        window.Show();
        WaitFor(() => tab.Status.State != TabState.Connecting, "estado");
        return window;
    }

    /// <summary>Types <c>exit</c> in the session and waits for the tab to end as closed.</summary>
    protected static void Exit<T>(T tab, int seconds = 15) where T : IConnectionTab, ITerminalSession
    {
        var ended = false;
        tab.Ended += () => ended = true;
        tab.Type("exit\r");
        WaitFor(() => ended, "fim", seconds);
        Assert.Equal(TabState.Closed, tab.Status.State);
    }

    /// <summary>Runs the UI thread's work until the condition holds.</summary>
    protected static void WaitFor(Func<bool> done, string what, int seconds = 15) => Ui.WaitUntil(done, seconds, what);

    /// <summary>The control's emulated screen, to look at colours.</summary>
    internal static TerminalScreen ScreenOf(TerminalControl terminal) => (TerminalScreen)typeof(TerminalControl)
        .GetField("_screen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(terminal)!;
}
