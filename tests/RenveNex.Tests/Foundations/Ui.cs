using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using System.Runtime.CompilerServices;

namespace RenveNex.Tests.Foundations;

/// <summary>Drives headless windows as a person would: clicks at a control's centre, typing, waiting.</summary>
internal static class Ui
{
    public static T Find<T>(Window window, string name) where T : Control
        => window.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    public static Button ButtonWith(Window window, string text)
        => window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    public static void Click(Window window, Control control)
    {
        control.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    public static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the dispatcher until <paramref name="done"/> holds (vault key derivation runs on the pool).</summary>
    public static void WaitUntil(Func<bool> done, int seconds = 30, string what = "o estado esperado")
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Sem " + what);
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits on the dispatcher's own loop, where its timers run too, until <paramref name="done"/> holds.</summary>
    public static async Task Until(Func<bool> done, int seconds, [CallerArgumentExpression(nameof(done))] string what = "")
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("Sem " + what);
    }
}
