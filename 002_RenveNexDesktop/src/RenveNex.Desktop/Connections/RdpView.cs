/*
 * Draws an in-process RDP session's picture and turns Avalonia input into session input. Attach
 * subscribes to an IRdpPicture's frame and cursor events, which arrive on another thread. Each
 * burst of frames posts a single Redraw to the UI thread, which copies the picture into a
 * WriteableBitmap and invalidates the control. Render stretches that bitmap over the bounds.
 * Pointer positions are scaled from the control's bounds to picture pixels. Keys go to the
 * IRdpInput as PC set 1 scan codes, or as Unicode when a key has no code. Detach drops the session
 * and clears the bitmap and cursor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace RenveNex.Desktop.Connections;

/// <summary>Where the view sends the keyboard and the pointer.</summary>
public interface IRdpInput
{
    /// <summary>
    /// A scan code below 0x100, with extended set for the E0-prefixed keys, as ScanCode produces
    /// them.
    /// </summary>
    void Key(ushort scancode, bool down, bool extended);
    void Unicode(uint codepoint, bool down);
    void MouseMove(int x, int y);
    /// <param name="button">numbered as <see cref="MouseButton"/>: 1 left, 2 right, 3 middle, 4 and 5 the side ones.</param>
    void MouseButton(int button, bool down, int x, int y);
    /// <param name="delta">120 a notch, as Windows counts it.</param>
    void MouseWheel(bool horizontal, int delta, int x, int y);
    void Focus(bool focused);
}

/// <summary>The picture the view shows, in device pixels (BGRA).</summary>
public interface IRdpPicture
{
    event Action? FrameChanged;
    event Action<RdpCursorShape>? CursorChanged;
    (int Width, int Height) Size { get; }
    /// <summary>
    /// Copies the current picture into target, one row every targetRowBytes bytes; returns false,
    /// copying nothing, when width and height are not the current size.
    /// </summary>
    bool CopyTo(nint target, int targetRowBytes, int width, int height);
}

/// <summary>
/// Shows an in-process session's picture and sends it the keyboard (as scan codes, so the session's
/// own layout decides the characters) and the pointer.
/// </summary>
public sealed class RdpView : Control
{
    private IRdpInput? _input;
    private IRdpPicture? _picture;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Set to 1 while a Redraw is posted and has not run yet; it is used only through Interlocked.
    /// </summary>
    private int _dirty;

    public RdpView()
    {
        Focusable = true;
        ClipToBounds = true;
        // Focus changes are forwarded to the session.
        GotFocus += (_, _) => _input?.Focus(true);
        LostFocus += (_, _) => _input?.Focus(false);
    }

    /// <summary>Whether the Windows (Command) keys go to the session; asked on each press.</summary>
    public Func<bool>? SendWindowsKeys { get; set; }

    /// <summary>On an ISO Mac keyboard the key left of 1 and the one beside left Shift come swapped.</summary>
    public bool IsoKeyboard { get; set; }

    public void Attach(IRdpInput input, IRdpPicture picture)
    {
        // Detaching first means re-attaching never leaves handlers subscribed to the previous
        // picture.
        Detach();
        _input = input;
        _picture = picture;
        picture.FrameChanged += OnFrameChanged;
        picture.CursorChanged += OnCursorChanged;
    }

    public void Detach()
    {
        if (_picture is { } picture)
        {
            picture.FrameChanged -= OnFrameChanged;
            picture.CursorChanged -= OnCursorChanged;
        }
        _input = null;
        _picture = null;
        // Clearing the bitmap blanks the view on the next render, and a null Cursor returns to the
        // default pointer.
        _bitmap = null;
        Cursor = null;
        InvalidateVisual();
    }

    private void OnFrameChanged()
    {
        // frames come on FreeRDP's thread, many a second; one redraw per burst.
        if (Interlocked.Exchange(ref _dirty, 1) == 0)
            Dispatcher.UIThread.Post(Redraw, DispatcherPriority.Render);
    }

    private void Redraw()
    {
        // Cleared before the copy, so a frame arriving during the copy posts one more Redraw
        // instead of being lost.
        Interlocked.Exchange(ref _dirty, 0);
        if (_picture is not { } picture) return;
        var (width, height) = picture.Size;
        if (width <= 0 || height <= 0) return;
        // The bitmap is replaced only when the picture's size changes.
        if (_bitmap is null || _bitmap.PixelSize != new PixelSize(width, height))
            _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var target = _bitmap.Lock())
            if (!picture.CopyTo(target.Address, target.RowBytes, width, height)) return;
        InvalidateVisual();
    }

    /// <summary>
    /// Runs on the UI thread. Hidden gives an empty cursor, a shape without pixels gives the
    /// default, and an image becomes a bitmap cursor with its hot spot.
    /// </summary>
    private void OnCursorChanged(RdpCursorShape shape) => Dispatcher.UIThread.Post(() =>
    {
        if (shape.Kind == RdpBridge.CursorHidden) { Cursor = new Cursor(StandardCursorType.None); return; }
        if (shape.Kind != RdpBridge.CursorImage || shape.Pixels is null) { Cursor = null; return; }
        var image = new WriteableBitmap(new PixelSize(shape.Width, shape.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using (var target = image.Lock())
            for (int row = 0; row < shape.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy(shape.Pixels, row * shape.Width * 4, target.Address + row * target.RowBytes, shape.Width * 4);
        Cursor = new Cursor(image, new PixelPoint(shape.HotX, shape.HotY));
    });

    public override void Render(DrawingContext context)
    {
        // The picture is scaled to the control's bounds, which is why ToPicture scales pointer
        // positions back.
        if (_bitmap is { } bitmap) context.DrawImage(bitmap, new Rect(Bounds.Size));
    }

    /// <summary>The pointer in the picture's pixels.</summary>
    private (int X, int Y) ToPicture(PointerEventArgs e)
    {
        var point = e.GetPosition(this);
        var (width, height) = _picture?.Size ?? (0, 0);
        // Scales by the ratio of picture size to bounds. For example, bounds 800 wide, a picture
        // 1600 wide and a pointer at x = 200 give x = 400; empty bounds give (0, 0).
        return Bounds.Width <= 0 || Bounds.Height <= 0 ? (0, 0)
            : ((int)(point.X / Bounds.Width * width), (int)(point.Y / Bounds.Height * height));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var (x, y) = ToPicture(e);
        _input?.MouseMove(x, y);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Pressing takes focus, so the keys that follow reach this view.
        Focus();
        SendButton(e, true);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        SendButton(e, false);
    }

    private void SendButton(PointerEventArgs e, bool down)
    {
        var button = e.GetCurrentPoint(this).Properties.PointerUpdateKind.GetMouseButton();
        // Changes that are not button presses or releases report None and are not sent.
        if (_input is null || button == Avalonia.Input.MouseButton.None) return;
        var (x, y) = ToPicture(e);
        // Avalonia numbers Left 1, Right 2, Middle 3 and the side buttons 4 and 5, matching
        // IRdpInput.MouseButton.
        _input.MouseButton((int)button, down, x, y);
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_input is null) return;
        var (x, y) = ToPicture(e);
        // One Avalonia wheel step of 1.0 becomes 120. Vertical and horizontal are sent as separate
        // events, so a diagonal scroll produces two.
        if (e.Delta.Y != 0) _input.MouseWheel(false, (int)(e.Delta.Y * 120), x, y);
        if (e.Delta.X != 0) _input.MouseWheel(true, (int)(e.Delta.X * 120), x, y);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e) => SendKey(e, true);

    protected override void OnKeyUp(KeyEventArgs e) => SendKey(e, false);

    private void SendKey(KeyEventArgs e, bool down)
    {
        if (_input is null) return;
        var key = e.PhysicalKey;
        // On ISO keyboards these two keys are swapped before the lookup, so the session sees the
        // key printed on the Mac.
        if (IsoKeyboard && key is PhysicalKey.Backquote or PhysicalKey.IntlBackslash)
            key = key == PhysicalKey.Backquote ? PhysicalKey.IntlBackslash : PhysicalKey.Backquote;
        // A null SendWindowsKeys does not compare equal to false, so the Command keys are then
        // sent.
        if (key is PhysicalKey.MetaLeft or PhysicalKey.MetaRight && SendWindowsKeys?.Invoke() == false) return;

        // The low byte is the scan code and bit 0x100 marks it as extended. For example, ArrowUp
        // is 0x148, which sends 0x48 as extended.
        int code = ScanCode(key);
        if (code != 0) _input.Key((ushort)(code & 0xFF), down, (code & Extended) != 0);
        else if (e.KeySymbol is { Length: > 0 } symbol) _input.Unicode((uint)char.ConvertToUtf32(symbol, 0), down);
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Sits above the eight bits a scan code uses, so the same int carries both.
    /// </summary>
    private const int Extended = 0x100;

    /// <summary>The PC (set 1) scan code of a key, with <see cref="Extended"/> for the E0 ones; 0 for none.</summary>
    internal static int ScanCode(PhysicalKey key) => key switch
    {
        PhysicalKey.Escape => 0x01,
        >= PhysicalKey.Digit1 and <= PhysicalKey.Digit9 => 0x02 + (key - PhysicalKey.Digit1),
        PhysicalKey.Digit0 => 0x0B, PhysicalKey.Minus => 0x0C, PhysicalKey.Equal => 0x0D,
        PhysicalKey.Backspace => 0x0E, PhysicalKey.Tab => 0x0F,
        PhysicalKey.Q => 0x10, PhysicalKey.W => 0x11, PhysicalKey.E => 0x12, PhysicalKey.R => 0x13,
        PhysicalKey.T => 0x14, PhysicalKey.Y => 0x15, PhysicalKey.U => 0x16, PhysicalKey.I => 0x17,
        PhysicalKey.O => 0x18, PhysicalKey.P => 0x19, PhysicalKey.BracketLeft => 0x1A, PhysicalKey.BracketRight => 0x1B,
        PhysicalKey.Enter => 0x1C, PhysicalKey.ControlLeft => 0x1D,
        PhysicalKey.A => 0x1E, PhysicalKey.S => 0x1F, PhysicalKey.D => 0x20, PhysicalKey.F => 0x21,
        PhysicalKey.G => 0x22, PhysicalKey.H => 0x23, PhysicalKey.J => 0x24, PhysicalKey.K => 0x25,
        PhysicalKey.L => 0x26, PhysicalKey.Semicolon => 0x27, PhysicalKey.Quote => 0x28, PhysicalKey.Backquote => 0x29,
        PhysicalKey.ShiftLeft => 0x2A, PhysicalKey.Backslash => 0x2B,
        PhysicalKey.Z => 0x2C, PhysicalKey.X => 0x2D, PhysicalKey.C => 0x2E, PhysicalKey.V => 0x2F,
        PhysicalKey.B => 0x30, PhysicalKey.N => 0x31, PhysicalKey.M => 0x32, PhysicalKey.Comma => 0x33,
        PhysicalKey.Period => 0x34, PhysicalKey.Slash => 0x35, PhysicalKey.ShiftRight => 0x36,
        PhysicalKey.NumPadMultiply => 0x37, PhysicalKey.AltLeft => 0x38, PhysicalKey.Space => 0x39,
        PhysicalKey.CapsLock => 0x3A,
        >= PhysicalKey.F1 and <= PhysicalKey.F10 => 0x3B + (key - PhysicalKey.F1),
        PhysicalKey.NumLock => 0x45, PhysicalKey.ScrollLock => 0x46,
        PhysicalKey.NumPad7 => 0x47, PhysicalKey.NumPad8 => 0x48, PhysicalKey.NumPad9 => 0x49,
        PhysicalKey.NumPadSubtract => 0x4A, PhysicalKey.NumPad4 => 0x4B, PhysicalKey.NumPad5 => 0x4C,
        PhysicalKey.NumPad6 => 0x4D, PhysicalKey.NumPadAdd => 0x4E, PhysicalKey.NumPad1 => 0x4F,
        PhysicalKey.NumPad2 => 0x50, PhysicalKey.NumPad3 => 0x51, PhysicalKey.NumPad0 => 0x52,
        PhysicalKey.NumPadDecimal => 0x53, PhysicalKey.IntlBackslash => 0x56,
        PhysicalKey.F11 => 0x57, PhysicalKey.F12 => 0x58,
        PhysicalKey.KanaMode => 0x70, PhysicalKey.IntlRo => 0x73, PhysicalKey.Convert => 0x79,
        PhysicalKey.NonConvert => 0x7B, PhysicalKey.IntlYen => 0x7D,
        PhysicalKey.NumPadEnter => Extended | 0x1C, PhysicalKey.ControlRight => Extended | 0x1D,
        PhysicalKey.NumPadDivide => Extended | 0x35, PhysicalKey.PrintScreen => Extended | 0x37,
        PhysicalKey.AltRight => Extended | 0x38, PhysicalKey.Home => Extended | 0x47,
        PhysicalKey.ArrowUp => Extended | 0x48, PhysicalKey.PageUp => Extended | 0x49,
        PhysicalKey.ArrowLeft => Extended | 0x4B, PhysicalKey.ArrowRight => Extended | 0x4D,
        PhysicalKey.End => Extended | 0x4F, PhysicalKey.ArrowDown => Extended | 0x50,
        PhysicalKey.PageDown => Extended | 0x51, PhysicalKey.Insert => Extended | 0x52,
        PhysicalKey.Delete => Extended | 0x53, PhysicalKey.MetaLeft => Extended | 0x5B,
        PhysicalKey.MetaRight => Extended | 0x5C, PhysicalKey.ContextMenu => Extended | 0x5D,
        _ => 0,
    };
}
