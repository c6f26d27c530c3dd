/*
 * Drives a `VncTab` in a headless Avalonia window against the VNC server on loopback. Success is
 * judged by what the server received: a libX11 query against display «:21» reads back pointer
 * position, button state and held keys. `Open` builds the connection, with an optional saved
 * password and view-only flag, and shows the tab. `Until` polls for results that arrive
 * asynchronously. Covered are drawing and scaling, input forwarding, the view-only menu and tag,
 * and connection failures.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Vnc;

namespace RenveNex.Tests.Vnc;

/// <summary>The VNC tab against Xvnc on 127.0.0.1 (tests/servers.sh); what reached the server is read
/// back from its X display.</summary>
public sealed class VncTabTests
{
    private const string Display = ":21";

    private static (VncTab Tab, Window Window) Open(string? password, bool viewOnly = false)
    {
        var connection = new Connection
        {
            Name = "vnc", Protocol = ConnectionProtocol.Vnc, Host = TestServers.Host, Port = TestServers.Vnc,
            Vnc = { ViewOnly = viewOnly },
        };
        // Without a password, the tab has no secret to offer when the server asks for one.
        var tab = new VncTab(connection, password is null ? null : ProtectedSecret.FromChars(password));
        var window = new Window { Width = 400, Height = 300, Content = tab };
        window.Show();
        return (tab, window);
    }

    /// <summary>
    /// Passes the condition's source text as its description, so a timeout says what was awaited.
    /// </summary>
    private static Task Until(Func<bool> condition, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(condition))] string what = "")
        => Foundations.Ui.Until(condition, 10, what);

    [AvaloniaFact]
    public async Task Opens_with_the_saved_password_draws_the_desktop_scaled_and_sends_mouse_and_keys()
    {
        var (tab, window) = Open(TestServers.VncPassword);
        await Until(() => tab.Status.State == TabState.Connected);
        Assert.StartsWith("Ligado a 127.0.0.1:5921", tab.Status.Message);

        var bitmap = Assert.IsType<WriteableBitmap>(tab.Screen.Source);
        // The bitmap takes the remote desktop's size, not the tab's size.
        Assert.Equal(new PixelSize(800, 600), bitmap.PixelSize);
        // the 800x600 desktop fits the 400x300 tab. (The headless bitmap hands out a fresh buffer on each
        // Lock, so its pixels cannot be read back here.)
        await Until(() => tab.Screen.Bounds.Size == new Size(400, 300));

        window.MouseMove(new Point(100, 50));
        // The 800x600 desktop is shown at half size in the 400x300 tab, so window point (100, 50)
        // must arrive as desktop point (200, 100).
        await Until(() => X.Pointer() == (200, 100, false));
        window.MouseDown(new Point(100, 50), MouseButton.Left);
        await Until(() => X.Pointer() == (200, 100, true));
        window.MouseUp(new Point(100, 50), MouseButton.Left);

        window.KeyPress(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        // Key events reach the server as keysyms; the test pairs left Control with 0xffe3 and
        // checks it on the X display.
        await Until(() => X.KeyDown(0xffe3));
        window.KeyRelease(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
        await Until(() => !X.KeyDown(0xffe3));
        tab.Close();
    }

    [AvaloniaFact]
    public async Task Menu_offers_its_three_actions_and_view_only_sends_nothing()
    {
        var (tab, window) = Open(TestServers.VncPassword, viewOnly: true);
        // The menu exists even in view-only mode and lists its actions in this order.
        Assert.Equal(["Enviar Ctrl+Alt+Del", "Enviar a área de transferência", "Actualizar o ecrã"],
            tab.ContextMenu!.Items.OfType<MenuItem>().Select(item => item.Header as string));
        // The view-only tag shows before the connection is up.
        Assert.True(tab.ViewOnlyTag.IsVisible);
        await Until(() => tab.Status.State == TabState.Connected);

        window.MouseMove(new Point(150, 150));
        window.KeyPress(Key.LeftShift, RawInputModifiers.None, PhysicalKey.ShiftLeft, null);
        // Nothing should reach the server, so there is no state to wait for; a fixed pause has to
        // do instead.
        await Task.Delay(500);
        // (150, 150) would arrive as (300, 300) at this scale if input were sent.
        Assert.NotEqual((300, 300, false), X.Pointer());
        Assert.False(X.KeyDown(0xffe1));
        window.KeyRelease(Key.LeftShift, RawInputModifiers.Shift, PhysicalKey.ShiftLeft, null);
        tab.Close();
    }

    [AvaloniaFact]
    public async Task Without_a_saved_password_or_with_a_wrong_one_the_failure_is_shown()
    {
        var (none, _) = Open(null);
        await Until(() => none.Status.State == TabState.Failed);
        // The tab reports a missing saved password itself; the banner repeats the status text.
        Assert.Equal("Falha na ligação: O servidor pede palavra-passe e esta ligação não tem nenhuma guardada.", none.Status.Message);
        Assert.Equal(none.Status.Message, none.BannerText.Text);

        var (wrong, _) = Open("errada12");
        await Until(() => wrong.Status.State == TabState.Failed);
        // With a wrong password, the server's own reason follows the prefix.
        Assert.Equal("Falha na ligação: Authentication failure", wrong.Status.Message);
    }

    /// <summary>The X display behind the VNC server, asked what its pointer and keyboard hold.</summary>
    private static class X
    {
        /// <summary>
        /// Each query opens its own connection to the display and closes it in `finally`.
        /// </summary>
        public static (int X, int Y, bool Button1) Pointer()
        {
            nint display = XOpenDisplay(Display);
            try
            {
                XQueryPointer(display, XDefaultRootWindow(display), out _, out _, out int x, out int y, out _, out _, out uint mask);
                // In the returned mask, bit 0x100 is read as the first button, as the tuple's name
                // says.
                return (x, y, (mask & 0x100) != 0);
            }
            finally { XCloseDisplay(display); }
        }

        public static bool KeyDown(uint keysym)
        {
            nint display = XOpenDisplay(Display);
            try
            {
                // `XQueryKeymap` fills 32 bytes, one bit per keycode for 256 keycodes.
                var keys = new byte[32];
                XQueryKeymap(display, keys);
                int code = XKeysymToKeycode(display, (nint)keysym);
                // The keycode selects byte code / 8 and bit code % 8; for example, keycode 37
                // would be bit 5 of byte 4.
                return (keys[code / 8] & (1 << (code % 8))) != 0;
            }
            finally { XCloseDisplay(display); }
        }

        [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
        [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint display);
        [DllImport("libX11.so.6")] private static extern int XQueryKeymap(nint display, byte[] keys);
        [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(nint display, nint keysym);
        [DllImport("libX11.so.6")]
        private static extern int XQueryPointer(nint display, nint window, out nint root, out nint child,
            out int rootX, out int rootY, out int x, out int y, out uint mask);
    }
}
