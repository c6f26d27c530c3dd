using Avalonia.Threading;
using RenveNex.Desktop.Connections;

namespace RenveNex.Tests.Terminal;

/// <summary>What the headless terminal tests share.</summary>
public abstract class TerminalTesting
{
    /// <summary>Each headless test has its own font manager; the terminal's shared font belongs to an earlier one.
    /// Called on the UI thread before a test makes its terminal.</summary>
    protected static void FreshFont() => typeof(TerminalFont)
        .GetField("_shared", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

    /// <summary>Runs the UI thread's work until the condition holds.</summary>
    protected static void WaitFor(Func<bool> done, string what, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Sem " + what);
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    /// <summary>The control's emulated screen, to look at colours.</summary>
    internal static TerminalScreen ScreenOf(TerminalControl terminal) => (TerminalScreen)typeof(TerminalControl)
        .GetField("_screen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(terminal)!;
}
