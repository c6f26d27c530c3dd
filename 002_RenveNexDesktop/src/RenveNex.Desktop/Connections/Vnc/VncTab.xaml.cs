using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Connections.Vnc;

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

    /// <summary>set when a redraw is already posted; updates are background traffic.</summary>
    private int _dirty;

    /// <summary>keysyms sent for keys pressed with Ctrl or Alt held, so their release sends the same.</summary>
    private readonly Dictionary<Key, uint> _chords = new();

    public VncTab(Connection connection, ProtectedSecret? password)
    {
        InitializeComponent();
        _connection = connection;
        _password   = password;

        ViewOnlyTag.IsVisible = connection.Vnc.ViewOnly;

        if (connection.Vnc.ScaleToFit)
        {
            // centred, an Avalonia Image measures to the uniform size and stays in the middle.
            Screen.Stretch             = Stretch.Uniform;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility   = ScrollBarVisibility.Disabled;
        }

        Loaded += (_, _) =>
        {
            if (!_started) { _started = true; _ = ConnectAsync(); }
            Focus();
        };

        ContextMenu = BuildContextMenu();

        PointerPressed      += (sender, e) => { Focus(); SendPointer(sender, e); };
        PointerReleased     += SendPointer;
        PointerMoved        += SendPointer;
        PointerWheelChanged += OnWheel;
        AddHandler(KeyDownEvent,   (_, e) => SendKey(e, down: true),  RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent,     (_, e) => SendKey(e, down: false), RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
    }

    /// <summary>raised whenever this tab's state changes; the tool window keeps a
    /// count of what is live for the "sessions running" prompt on close.</summary>
    public event Action<TabStatus>? StatusChanged;

    /// <summary>ask the tool window to close this tab.</summary>
    public event Action? CloseRequested;

    /// <summary>raised when the server ends the connection.</summary>
    public event Action? Ended;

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

            _bitmap = NewBitmap(client.Width, client.Height);
            Screen.Source = _bitmap;
            SizeScreen(client.Width, client.Height);
            Redraw();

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
        // updates can arrive many times a frame; one repaint per burst is enough.
        if (Interlocked.Exchange(ref _dirty, 1) == 0)
            Dispatcher.UIThread.Post(Redraw, DispatcherPriority.Render);
    }

    private void Redraw()
    {
        Interlocked.Exchange(ref _dirty, 0);
        if (_client is null || _bitmap is null) return;

        RfbFramebuffer screen = _client.Screen;
        if (_bitmap.PixelSize.Width != screen.Width || _bitmap.PixelSize.Height != screen.Height)
        {
            _bitmap = NewBitmap(screen.Width, screen.Height);
            Screen.Source = _bitmap;
            SizeScreen(screen.Width, screen.Height);
        }

        using (ILockedFramebuffer target = _bitmap.Lock())
        {
            // a frame buffer resized meanwhile has the wrong shape; the update that follows will do.
            if (!screen.CopyTo(target.Address, target.RowBytes, target.Size.Width, target.Size.Height,
                               0, 0, screen.Width, screen.Height)) return;
        }
        Screen.InvalidateVisual();
    }

    private static WriteableBitmap NewBitmap(int width, int height) =>
        new(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);

    private void OnEnded(string? reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (reason is null) Close();
            else ShowBanner("Ligação terminada: " + reason);
            Ended?.Invoke();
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
    private (int X, int Y)? ToRemote(PointerEventArgs e)
    {
        if (_client is null || Screen.Bounds.Width <= 0 || Screen.Bounds.Height <= 0) return null;

        Point point = e.GetPosition(Screen);
        int x = (int)(point.X / Screen.Bounds.Width * _client.Width);
        int y = (int)(point.Y / Screen.Bounds.Height * _client.Height);
        return (x, y);
    }

    private void SendPointer(object? sender, PointerEventArgs e)
    {
        if (!CanSend || ToRemote(e) is not var (x, y)) return;
        _client!.SendPointer(x, y, VncKeys.ButtonMask(e.GetCurrentPoint(Screen).Properties));
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!CanSend || ToRemote(e) is not var (x, y)) return;

        int button = VncKeys.WheelButton(e.Delta.Y);
        _client!.SendPointer(x, y, button);       // press
        _client .SendPointer(x, y, 0);            // release
    }

    private void SendKey(KeyEventArgs e, bool down)
    {
        if (!CanSend) return;

        Key key = e.Key;
        uint? keysym = VncKeys.FromKey(key);
        if (keysym is null)
        {
            // with Ctrl or Alt held no text comes: the key goes as what it means without the chord.
            if (down && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt)) != 0
                && VncKeys.ForChord(key, e.KeySymbol) is { } chord)
                _chords[key] = chord;
            if (!_chords.TryGetValue(key, out uint held)) return;
            if (!down) _chords.Remove(key);
            keysym = held;
        }

        e.Handled = true;
        _client!.SendKey(keysym.Value, down);
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (!CanSend || string.IsNullOrEmpty(e.Text)) return;
        e.Handled = true;

        // text the keyboard alone would not reach — glyphs with no key of their own.
        foreach (Rune rune in e.Text.EnumerateRunes())
        {
            if (!VncKeys.IsTypeable(rune)) continue;
            uint keysym = VncKeys.FromRune(rune);
            _client!.SendKey(keysym, true);
            _client .SendKey(keysym, false);
        }
    }

    private void OnRemoteCutText(string text)
    {
        // the remote machine's clipboard arrives on the read pump; the clipboard wants the UI thread.
        Dispatcher.UIThread.Post(async () => await Services.ClipboardHelper.CopyAsync(this, text));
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
        _client!.SendKey(VncKeys.ControlLeft, true);
        _client .SendKey(VncKeys.AltLeft,     true);
        _client .SendKey(VncKeys.Delete,      true);
        _client .SendKey(VncKeys.Delete,      false);
        _client .SendKey(VncKeys.AltLeft,     false);
        _client .SendKey(VncKeys.ControlLeft, false);
    }

    private async void SendClipboard()
    {
        if (!CanSend) return;
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard
                && await clipboard.TryGetTextAsync() is { } text) _client?.SendCutText(text);
        }
        catch (Exception) { }
    }

    private void ShowBanner(string message)
    {
        Banner.IsVisible = true;
        BannerText.Text = message;
        SetStatus(TabState.Failed, message);
    }

    /// <inheritdoc />
    public void Close()
    {
        _client?.Dispose();
        _client = null;
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }
}
