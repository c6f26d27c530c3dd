using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;

// RdpWindow <host> <port> <user|-> <password|->: one RdpTab in a 1000x700 window. Prints every
// status as "STATUS state|title|detail|log lines"; reads commands on stdin:
//   look     prints "CHILD <width>x<height> <colours>" for FreeRDP's window inside the tab, "CHILD none" without one
//   clients  prints "CLIENTS <n>", the FreeRDP processes this one started that are running
//   resize W H | kill (ends the client from outside) | retry (the status bar's button) | close (the tab)
AppBuilder.Configure<Harness>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

sealed class Harness : Application
{
    private static readonly Uri Desktop = new("avares://RenveNex.Desktop/");
    private RdpTab _tab = null!;
    private Window _window = null!;

    public override void Initialize()
    {
        Resources.MergedDictionaries.Add(new ResourceInclude(Desktop) { Source = new Uri("/Assets/Resources.axaml", UriKind.Relative) });
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var args = ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).Args!;
        var connection = new Connection
        {
            Name = "rdp", Protocol = ConnectionProtocol.Rdp, Host = args[0], Port = int.Parse(args[1]),
            Username = args[2] == "-" ? "" : args[2],
        };
        var password = args[3] == "-" ? null : ProtectedSecret.FromChars(args[3]);
        _tab = new RdpTab(connection, password);
        _tab.StatusChanged += Report;
        _window = new Window { Width = 1000, Height = 700, Content = _tab };
        _window.Show();
        new Thread(ReadCommands) { IsBackground = true }.Start();
        base.OnFrameworkInitializationCompleted();
    }

    private T Find<T>(string name) where T : Control => _tab.FindControl<T>(name)!;

    private void Report(TabStatus status)
    {
        // the log is shown after the status is set: read it once the tab is done with this change
        string detail = Find<TextBlock>("DetailText").Text ?? "";
        Dispatcher.UIThread.Post(() =>
        {
            var log = Find<Expander>("LogExpander").IsVisible ? Find<TextBlock>("LogText").Text?.Split('\n').Length ?? 0 : 0;
            Console.WriteLine($"STATUS {status.State}|{status.Message}|{detail}|{log}");
        });
    }

    private void ReadCommands()
    {
        while (Console.ReadLine() is { } line)
        {
            var words = line.Split(' ');
            Dispatcher.UIThread.Post(() =>
            {
                switch (words[0])
                {
                    case "look": Console.WriteLine("CHILD " + X11.Look(Find<RdpSurface>("Surface").Handle)); break;
                    case "clients": Console.WriteLine("CLIENTS " + Clients().Length); break;
                    case "resize": _window.Width = int.Parse(words[1]); _window.Height = int.Parse(words[2]); break;
                    case "kill": foreach (var pid in Clients()) System.Diagnostics.Process.GetProcessById(pid).Kill(); break;
                    case "retry": Find<Button>("ActionButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); break;
                    case "close": _tab.Close(); break;
                }
            });
        }
        Dispatcher.UIThread.Post(() => _window.Close());
    }

    /// <summary>Running children of this process (the FreeRDP client), from /proc.</summary>
    private static int[] Clients() => Directory.GetDirectories("/proc")
        .Select(dir => int.TryParse(Path.GetFileName(dir), out var pid) ? pid : 0)
        .Where(pid => pid > 0 && ParentOf(pid) == Environment.ProcessId).ToArray();

    private static int ParentOf(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            return fields[0] == "Z" ? -1 : int.Parse(fields[1]);
        }
        catch (IOException) { return -1; }
    }
}

/// <summary>The size and a colour count of the first child of a window (FreeRDP's, inside the surface).</summary>
static class X11
{
    public static string Look(nint parent)
    {
        nint display = XOpenDisplay(0);
        try
        {
            if (parent == 0 || XQueryTree(display, parent, out _, out _, out nint children, out uint count) == 0 || count == 0)
                return "none";
            nint child = Marshal.ReadIntPtr(children);
            XFree(children);
            XGetGeometry(display, child, out _, out _, out _, out uint width, out uint height, out _, out _);
            var colours = new HashSet<ulong>();
            nint image = XGetImage(display, child, 0, 0, width, height, ~0UL, 2 /* ZPixmap */);
            if (image != 0)
            {
                for (int y = 0; y < height; y += 3)
                    for (int x = 0; x < width; x += 3)
                        colours.Add(XGetPixel(image, x, y));
                XDestroyImage(image);
            }
            return $"{width}x{height} {colours.Count}";
        }
        finally { XCloseDisplay(display); }
    }

    [DllImport("libX11.so.6")] static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] static extern int XFree(nint data);
    [DllImport("libX11.so.6")] static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport("libX11.so.6")] static extern int XGetGeometry(nint display, nint window, out nint root, out int x, out int y, out uint width, out uint height, out uint border, out uint depth);
    [DllImport("libX11.so.6")] static extern nint XGetImage(nint display, nint window, int x, int y, uint width, uint height, ulong planes, int format);
    // XGetPixel and XDestroyImage are macros over the image's own functions; libX11 also exports them as functions.
    [DllImport("libX11.so.6")] static extern ulong XGetPixel(nint image, int x, int y);
    [DllImport("libX11.so.6")] static extern int XDestroyImage(nint image);
}
