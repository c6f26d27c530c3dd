/*
 * Test helpers for the FTP tab. FtpScratch makes a folder under the test user's home, which the
 * local FTP server sees as remote, and a local temp folder, and deletes both on dispose. FtpHost
 * builds connections to the test server and hosts an FtpTab in a headless window. It also waits,
 * finds dialogs, clicks, and presses keys on the tab. Waits go through Ui.Until, which awaits on
 * the dispatcher's own loop, so the tab's timers and async work keep running meanwhile.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Ftp;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Ftp;

/// <summary>A fresh folder in the test user's home (seen by vsftpd as a remote folder) and a local one; removed on dispose.</summary>
internal sealed class FtpScratch : IDisposable
{
    /// <summary>
    /// The remote path is on this machine's disk, so it is created and deleted with local file
    /// calls; an eight-character random suffix keeps folders from separate tests apart.
    /// </summary>
    public string Remote { get; } = "/home/tester/f-" + Guid.NewGuid().ToString("N")[..8];
    public string Local { get; } = Directory.CreateTempSubdirectory("ftp-local-").FullName;
    public string Name => Path.GetFileName(Remote);

    public FtpScratch()
    {
        Directory.CreateDirectory(Remote);
        // The mode is set after creation so that the folder's permission bits do not depend on the
        // process umask.
        File.SetUnixFileMode(Remote, (UnixFileMode)0x1FF);
    }

    public void Dispose()
    {
        Directory.Delete(Remote, true);
        Directory.Delete(Local, true);
    }
}

/// <summary>Opens the FTP tab as ConnectionTabs.Create does, hosted in a headless window.</summary>
internal static class FtpHost
{
    /// <summary>
    /// The password is wrapped with ProtectedSecret.FromChars; empty remote and local directories
    /// are passed through as they are.
    /// </summary>
    public static Connection Vsftpd(int port, FtpSecurity security, string password = TestServers.Password, string remote = "", string local = "") => new()
    {
        Name = "vsftpd", Protocol = ConnectionProtocol.Ftp, Host = TestServers.Host, Port = port,
        Username = TestServers.User, Password = ProtectedSecret.FromChars(password)!,
        Ftp = new FtpSettings { Security = security, RemoteDirectory = remote, LocalDirectory = local },
    };

    public static (Window Window, FtpTab Tab) Open(Connection connection)
    {
        // The connection's stored password is passed separately, together with default settings.
        var tab = new FtpTab(connection, connection.Password, new AppSettings());
        var window = new Window { Width = 1100, Height = 800, Content = tab };
        window.Show();
        return (window, tab);
    }

    public static Task Until(Func<bool> done, int seconds = 30, [CallerArgumentExpression(nameof(done))] string what = "") => Ui.Until(done, seconds, what);

    /// <summary>
    /// Finishes on either Connected or Failed, so callers must check which state was reached.
    /// </summary>
    public static Task Connected(FtpTab tab) => Until(() => tab.Status.State is TabState.Connected or TabState.Failed);

    /// <summary>
    /// Names of the entries now listed on the remote side, in list order.
    /// </summary>
    public static string[] Remote(FtpTab tab) => tab.RemoteSide.EntryList.Items.OfType<RemoteEntry>().Select(e => e.Name).ToArray();

    public static T Dialog<T>(Window window) where T : Window => window.OwnedWindows.OfType<T>().Single();

    /// <summary>
    /// Polls until the window appears, since dialogs open after asynchronous work; Dialog then
    /// still requires exactly one.
    /// </summary>
    public static async Task<T> DialogAsync<T>(Window window) where T : Window
    {
        await Until(() => window.OwnedWindows.OfType<T>().Any());
        return Dialog<T>(window);
    }

    public static void Menu(ContextMenu menu, string header) => Click(menu.Items.OfType<MenuItem>().Single(i => Equals(i.Header, header)));

    /// <summary>
    /// Only a KeyDown event carrying the key is raised; no text input or KeyUp follows it.
    /// </summary>
    public static void Press(Control control, Avalonia.Input.Key key) =>
        control.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

    /// <summary>
    /// MenuItem and Button use different click events, so the event is chosen by the control's
    /// type.
    /// </summary>
    public static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
}
