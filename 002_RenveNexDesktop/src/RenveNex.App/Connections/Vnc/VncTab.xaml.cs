using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.App.Connections.Vnc;

/// <summary>
/// a single VNC connection drawn in its own tab. The screen is a <see cref="WriteableBitmap"/>
/// kept the size of the desktop, which is also the size the pointer co-ordinates are
/// reported in.
/// </summary>
public partial class VncTab : UserControl, IConnectionTab
{
    /// <summary>the connection this tab shows.</summary>
    private readonly Connection _connection;

    /// <summary>the stored password, still sealed until the connection is made.</summary>
    private readonly ProtectedSecret? _password;

    private RfbClient? _client;
    private WriteableBitmap? _bitmap;

    /// <summary>set when the next composition frame should redraw; updates are background traffic.</summary>
    private bool _dirty;

    public VncTab(Connection connection, ProtectedSecret? password)
    {
        InitializeComponent();
        _connection = connection;
        _password   = password;

        ViewOnlyTag.Visibility = connection.Vnc.ViewOnly ? Visibility.Visible : Visibility.Collapsed;

        if (connection.Vnc.ScaleToFit)
        {
            Screen.Stretch             = Stretch.Uniform;
            Screen.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            Screen.VerticalAlignment   = System.Windows.VerticalAlignment.Stretch;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility   = ScrollBarVisibility.Disabled;
        }

        Loaded += (_, _) =>
        {
            if (!_started) { _started = true; ConnectAsync(); }
            Focus();
        };

        ContextMenu = BuildContextMenu();

        MouseDown       += (sender, e) => { Focus(); SendPointer(sender, e); };
        MouseUp         += SendPointer;
        MouseMove       += SendPointer;
        MouseWheel      += OnWheel;
        PreviewKeyDown  += (_, e) => SendKey(e, down: true);
        PreviewKeyUp    += (_, e) => SendKey(e, down: false);
        PreviewTextInput += OnTextInput;
    }

    /// <summary>raised whenever this tab's state changes; the tool window keeps a
    /// count of what is live for the "sessions running" prompt on close.</summary>
    public event Action<TabStatus>? StatusChanged;

    /// <summary>ask the tool window to close this tab.</summary>
    public event Action? CloseRequested;

    private bool _started;

    /// <summary>this tab's caption.</summary>
    public string Title => _connection.Name;

    public string Protocol => "VNC";

    /// <summary>what is happening with it.</summary>
    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar");

    private bool CanSend => _client != null && !_connection.Vnc.ViewOnly;

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    private async Task ConnectAsync()
    {
        int port = _connection.Port <= 0 ? 5900 : _connection.Port;

        byte[]? password = null;
        try
        {
            password = _password?.RevealUtf8() ?? Array.Empty<byte>();
            string text = Encoding.UTF8.GetString(password);

            var client = new RfbClient();
            client.Updated += OnUpdated;
            client.Ended   += OnEnded;
            client.RemoteCutText += OnRemoteCutText;

            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            await client.ConnectAsync(
                _connection.Host,
                port,
                text,
                _connection.Vnc.Shared,
                _connection.Vnc.LowColour,
                timeout.Token);

            _client = client;

            _bitmap = new WriteableBitmap(client.Width, client.Height, 96, 96, PixelFormats.Bgr32, null);
            Screen.Source = _bitmap;
            SizeScreen(client.Width, client.Height);

            CompositionTarget.Rendering += OnRendering;

            string name = client.DesktopName.Length > 0 ? " — " + client.DesktopName : "";
            SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{port}{name}");
        }
        catch (OperationCanceledException)
        {
            ShowBanner($"{_connection.Host}:{port} não respondeu dentro de 20 segundos.");
        }
        catch (Exception ex)
        {
            ShowBanner("Falha na ligação: " + ex.Message);
        }
        finally
        {
            if (password != null) CryptographicOperations.ZeroMemory(password);
        }
    }

    // ------------------------------------------------------------------ drawing

    private void OnUpdated(int x, int y, int width, int height)
    {
        // updates can arrive many times a frame; one repaint per frame is enough.
        _dirty = true;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_dirty || _client is null || _bitmap is null) return;
        _dirty = false;

        byte[] framebuffer = _client.Framebuffer;
        if (_bitmap.PixelWidth != _client.Width || _bitmap.PixelHeight != _client.Height)
        {
            _bitmap = new WriteableBitmap(_client.Width, _client.Height, 96, 96,
                                          PixelFormats.Bgr32, null);
            Screen.Source = _bitmap;
            SizeScreen(_client.Width, _client.Height);
        }

        try
        {
            _bitmap.WritePixels(new Int32Rect(0, 0, _client.Width, _client.Height),
                                framebuffer, _client.Width * 4, 0);
        }
        catch (Exception)
        {
            // a frame buffer that has not yet been updated has the wrong shape; the next frame will do.
        }
    }

    private void OnEnded(string? reason)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (reason is null) Close();
            else ShowBanner("Ligação terminada: " + reason);
        });
    }

    private void SizeScreen(int width, int height)
    {
        if (_connection.Vnc.ScaleToFit)
        {
            Screen.Width  = double.NaN;
            Screen.Height = double.NaN;
        }
        else
        {
            Screen.Width  = width;
            Screen.Height = height;
        }
    }

    /// <summary>the screen-space position of the pointer in the remote frame, or null while there is none.</summary>
    private (int X, int Y)? ToRemote(MouseEventArgs e)
    {
        if (_client is null || Screen.ActualWidth <= 0 || Screen.ActualHeight <= 0) return null;

        Point point = e.GetPosition(Screen);
        int x = (int)(point.X / Screen.ActualWidth * _client.Width);
        int y = (int)(point.Y / Screen.ActualHeight * _client.Height);
        return (x, y);
    }

    private void SendPointer(object? sender, MouseEventArgs e)
    {
        if (!CanSend || ToRemote(e) is not var (x, y)) return;
        _client!.SendPointer(x, y, VncKeys.ButtonMask(e.LeftButton, e.MiddleButton, e.RightButton));
    }

    private void OnWheel(object? sender, MouseWheelEventArgs e)
    {
        if (!CanSend || ToRemote(e) is not var (x, y)) return;

        int button = VncKeys.WheelButton(e.Delta);
        _client!.SendPointer(x, y, button);       // press
        _client .SendPointer(x, y, 0);            // release
    }

    private void SendKey(KeyEventArgs e, bool down)
    {
        if (!CanSend) return;

        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (VncKeys.FromKey(key) is not { } keysym) return;

        e.Handled = true;
        _client!.SendKey(keysym, down);
    }

    private void OnTextInput(object? sender, TextCompositionEventArgs e)
    {
        if (!CanSend || e.Text.Length == 0) return;
        e.Handled = true;

        // text the keyboard alone would not reach — glyphs with no key of their own.
        string text = e.Text;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c < 32) continue;
            uint keysym = VncKeys.FromChar(c);
            _client!.SendKey(keysym, true);
            _client .SendKey(keysym, false);
        }
    }

    private void OnRemoteCutText(string text)
    {
        // the remote machine's clipboard arrives on the read pump; the clipboard wants the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            try { Clipboard.SetText(text); }
            catch (Exception) { /* the clipboard is sometimes busy; the next copy takes again */ }
        });
    }

    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("Enviar Ctrl+Alt+Del", SendSecureAttention));
        menu.Items.Add(Item("Enviar a área de transferência", SendClipboard));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Actualizar o ecrã", () => _client?.RequestUpdate(false)));

        MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }

        return menu;
    }

    private void SendSecureAttention()
    {
        if (!CanSend) return;
        const uint control = 0xFFE3, alt = 0xFFE9, delete = 0xFFFF;
        _client!.SendKey(control, true);
        _client .SendKey(alt,     true);
        _client .SendKey(delete,  true);
        _client .SendKey(delete,  false);
        _client .SendKey(alt,     false);
        _client .SendKey(control, false);
    }

    private void SendClipboard()
    {
        if (!CanSend) return;
        try
        {
            if (Clipboard.ContainsText()) _client!.SendCutText(Clipboard.GetText());
        }
        catch (Exception) { }
    }

    private void ShowBanner(string message)
    {
        Banner.Visibility = Visibility.Visible;
        BannerText.Text = message;
        SetStatus(TabState.Failed, message);
    }

    /// <inheritdoc />
    public void Close()
    {
        CompositionTarget.Rendering -= OnRendering;
        _client?.Dispose();
        _client = null;
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }
}
