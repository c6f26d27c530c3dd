using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Sftp;

/// <summary>Hosts an <see cref="SftpPanel"/> in a headless window and drives it as a user would.</summary>
internal static class PanelHost
{
    public static Window Show(Control content)
    {
        var window = new Window { Content = content, Width = 900, Height = 700 };
        window.Show();
        return window;
    }

    /// <summary>A panel the way the FTP tab uses it: a file system attached from outside, opened on the scratch folder.</summary>
    public static async Task<SftpPanel> AttachedAsync(SftpScratch scratch, AppSettings? settings = null)
    {
        var panel = new SftpPanel();
        Show(panel);
        await panel.AttachAsync(scratch.Session, StagingArea.CreateUnder(Directory.CreateTempSubdirectory("staging-").FullName), settings ?? new AppSettings());
        await panel.NavigateToAsync(scratch.Remote);
        return panel;
    }

    public static Task Until(Func<bool> done, int seconds = 20, [CallerArgumentExpression(nameof(done))] string what = "") => Ui.Until(done, seconds, what);

    public static string[] Names(SftpPanel panel) => panel.EntryList.Items.OfType<RemoteEntry>().Select(entry => entry.Name).ToArray();

    public static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    public static void Menu(SftpPanel panel, string header) =>
        Click(panel.EntryMenu.Items.OfType<MenuItem>().First(item => Equals(item.Header, header)));

    public static void Press(Control control, Key key) => control.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

    /// <summary>The dialog of type <typeparamref name="T"/> the panel's window puts up.</summary>
    public static async Task<T> DialogAsync<T>(Control owned) where T : Window
    {
        var owner = (Window)TopLevel.GetTopLevel(owned)!;
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().First();
    }
}
