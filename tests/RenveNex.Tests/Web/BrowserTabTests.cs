/*
 * Tests the web tab where no Chromium is available, which makes it hand addresses to the system
 * browser. The constructor writes a shell script into a fresh temporary folder. The script appends
 * its first argument to «opened.txt», and the test sets BROWSER to the script. `Opened` then waits
 * for that file to reach a given number of lines. `Services` builds vault and known-hosts storage
 * inside the same folder for tabs opened from a saved connection.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Web;
using RenveNex.Desktop.Services;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Web;

/// <summary>
/// The web tab on Linux: no Chromium, so the address goes to the system browser (xdg-open), here a
/// script named in BROWSER that writes down what it was given.
/// </summary>
public sealed class BrowserTabTests
{
    private const string Site = "http://127.0.0.1:8000/index.html";
    /// <summary>
    /// Each test instance gets its own folder, so «opened.txt» starts empty.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("renvenex-web-").FullName;
    private readonly string _opened;

    public BrowserTabTests()
    {
        _opened = Path.Combine(_folder, "opened.txt");
        var script = Path.Combine(_folder, "browser.sh");
        // The script appends, so each opened address adds one line and repeated launches can be
        // counted.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{_opened}'\n");
        // The script must be executable to be launched through BROWSER.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The environment variable applies to the whole process, so every launch in the test goes
        // to this script.
        Environment.SetEnvironmentVariable("BROWSER", script);
    }

    private string[] Opened(int count)
    {
        // The browser is launched as a separate process, so the file can appear after the call
        // returns.
        Ui.WaitUntil(() => File.Exists(_opened) && File.ReadAllLines(_opened).Length >= count, 10);
        return File.ReadAllLines(_opened);
    }

    private static Window Show(BrowserTab tab)
    {
        var window = new Window { Content = tab, Width = 900, Height = 600 };
        window.Show();
        // Running the pending dispatcher jobs lets the tab finish loading before the test inspects
        // it.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return window;
    }

    private TabServices Services()
    {
        // The vault file lives in the test folder and uses a portable machine protector.
        var store = new VaultStore(Path.Combine(_folder, "vault.bin"), new PortableMachineProtector());
        return new TabServices
        {
            Owner = new Window(),
            Session = new VaultSession(store, new AppSettings(), store.Protector),
            KnownHosts = new KnownHosts(Path.Combine(_folder, "known_hosts.json")),
        };
    }

    [AvaloniaFact]
    public void A_saved_http_connection_opens_in_the_system_browser_with_the_banner()
    {
        var connection = new Connection
        {
            Name = "Intranet de teste", Protocol = ConnectionProtocol.Http, Host = "http://127.0.0.1:8000", Port = TestServers.Http,
            Web = { Path = "/index.html" },
        };

        var tab = BrowserTab.Open(connection, Services());
        Show(tab);

        Assert.Equal("Intranet de teste", tab.Title);
        Assert.Equal(TabState.Connected, tab.Status.State);
        Assert.True(tab.RuntimeBanner.IsVisible);
        Assert.Equal($"Aberto no browser do sistema: {Site}. O Chromium só está disponível no macOS.",
            tab.RuntimeBannerText.Text);
        // The saved host, which already carries its scheme, and the path combine into `Site`.
        Assert.Equal([Site], Opened(1));
    }

    [AvaloniaFact]
    public void A_quick_tab_sends_a_typed_address_to_the_system_browser_and_marks_one_it_cannot_open()
    {
        var tab = BrowserTab.OpenQuick(new AppSettings());
        var window = Show(tab);
        Assert.Equal("O Chromium só está disponível no macOS.", tab.RuntimeBannerText.Text);
        Assert.True(tab.RuntimeBanner.IsVisible);

        Ui.Type(window, tab.AddressBox, "127.0.0.1:8000/index.html");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal([Site], Opened(1));
        // An accepted address leaves no error tooltip on the address box.
        Assert.Null(ToolTip.GetTip(tab.AddressBox));

        tab.AddressBox.Text = "";
        Ui.Type(window, tab.AddressBox, "ftp://x");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.StartsWith("Isto parece um endereço que este browser não abre.", ToolTip.GetTip(tab.AddressBox) as string);
        Assert.True(tab.TryFindResource("Danger", tab.ActualThemeVariant, out var danger));
        // A refused address marks the box with the theme's Danger brush.
        Assert.Equal(danger, tab.AddressBox.BorderBrush);
        // The pause gives a launch that should not happen time to write a line before the file is
        // counted.
        Thread.Sleep(300);
        Assert.Single(File.ReadAllLines(_opened));
    }
}
