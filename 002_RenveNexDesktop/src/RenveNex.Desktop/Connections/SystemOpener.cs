using System.Diagnostics;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// Hands a local file to the desktop's own opener: <c>open</c> on macOS, <c>xdg-open</c>
/// elsewhere. Each call says whether the opener could be started.
/// </summary>
public static class SystemOpener
{
    private static string Opener => OperatingSystem.IsMacOS() ? "open" : "xdg-open";

    /// <summary>Opens <paramref name="path"/> in the application the system picks for it.</summary>
    public static bool Open(string path) => Run(Opener, path);

    /// <summary>Opens <paramref name="path"/> in the text editor. Only macOS's opener has that choice.</summary>
    public static bool OpenAsText(string path) => OperatingSystem.IsMacOS() && Run("open", "-t", path);

    /// <summary>Opens <paramref name="path"/> in <paramref name="application"/> (a macOS bundle or a program).</summary>
    public static bool OpenWith(string path, string application) =>
        OperatingSystem.IsMacOS() ? Run("open", "-a", application, path) : Run(application, path);

    /// <summary>Shows <paramref name="path"/> in the file manager: selected on macOS, its folder elsewhere.</summary>
    public static bool Reveal(string path) =>
        OperatingSystem.IsMacOS() ? Run("open", "-R", path) : Run(Opener, Path.GetDirectoryName(path) ?? path);

    private static bool Run(string command, params string[] arguments)
    {
        try
        {
            ProcessStartInfo start = new(command) { UseShellExecute = false };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using Process? process = Process.Start(start);
            return process is not null;
        }
        catch (Exception)
        {
            // Not installed or not runnable: nothing took the file.
            return false;
        }
    }
}
