/*
 * Starts the program: on macOS a single "--servico" argument runs MacDaemon instead of the UI, a
 * true DuringInstallation.StepAside exits with 0, and otherwise the Avalonia desktop app runs
 * before CefHost is shut down.
 */
using Avalonia;
using Avalonia.X11;
using RenveNex.Desktop.Connections.Web.Chromium;
using RenveNex.Desktop.Updates;

namespace RenveNex.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The list pattern matches only when args holds exactly one element equal to "--servico".
        if (OperatingSystem.IsMacOS() && args is ["--servico"])
            return MacDaemon.Run();

        if (DuringInstallation.StepAside(args)) return 0;

        var exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Runs only after StartWithClassicDesktopLifetime returns, so the UI has finished before
        // CefHost shuts down.
        CefHost.Shutdown();
        return exitCode;
    }

    // Also used by the UI designer.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace()
        .With(new X11PlatformOptions { WmClass = "RenveNex" });
}
