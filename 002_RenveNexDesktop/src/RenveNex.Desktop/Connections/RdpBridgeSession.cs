/*
 * Wraps one native RDP session created through RdpBridge. The constructor marshals the options
 * into Settings and Callbacks, passes a GCHandle to itself as the callback context, and frees
 * every string it allocated once the native call returns. Connect runs the blocking native connect
 * on a background thread, and the input and resize calls forward to the native handle while it is
 * nonzero. The static callbacks turn the context back into this object and raise its events on
 * FreeRDP's thread. OnFrame keeps a copy of the picture under a lock, and Size and CopyTo read
 * that copy from another thread. Dispose disconnects, then frees the native session and the
 * handle, and does so only once.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// One in-process RDP session through the bridge (macOS). The bridge calls back on FreeRDP's own
/// thread with a handle to this object; the picture it draws is kept here for <see cref="RdpView"/>.
/// </summary>
public sealed unsafe class RdpBridgeSession : IDisposable, IRdpInput, IRdpPicture
{
    /// <summary>
    /// Guards _pixels, _width and _height, which OnFrame writes on FreeRDP's thread while Size and
    /// CopyTo read them on the UI thread.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Its IntPtr is the context the bridge hands back to every callback, so it must stay allocated
    /// for as long as the native session can call.
    /// </summary>
    private GCHandle _self;
    /// <summary>
    /// Zero before creation and after Dispose; every forwarding method checks it, so calls after
    /// Dispose do nothing.
    /// </summary>
    private nint _native;
    /// <summary>
    /// Tightly packed BGRA, width * height * 4 bytes, rows with no padding, whatever stride the
    /// bridge uses.
    /// </summary>
    private byte[] _pixels = [];
    private int _width, _height;

    public RdpBridgeSession(RdpBridgeOptions options)
    {
        var api = RdpBridge.Native;
        _self = GCHandle.Alloc(this);
        var strings = new List<nint>();
        byte[]? password = null;
        nint passwordCopy = 0;
        // Records each allocation in strings so the finally block frees all of them, including on
        // an exception partway through.
        nint Utf8(string text)
        {
            nint pointer = Marshal.StringToCoTaskMemUTF8(text);
            strings.Add(pointer);
            return pointer;
        }
        try
        {
            // Size carries the managed struct's size, the same size Load checks against
            // SettingsSize; the drive is redirected only when DrivePath is non-empty.
            var settings = new RdpBridge.Settings
            {
                Size = (uint)sizeof(RdpBridge.Settings),
                Host = Utf8(options.Host), Port = options.Port,
                Username = Utf8(options.Username), Domain = Utf8(options.Domain),
                Gateway = Utf8(options.Gateway),
                Width = options.Width, Height = options.Height, ColorDepth = options.ColorDepth,
                DesktopScale = options.DesktopScale, DeviceScale = options.DeviceScale,
                KeyboardLayout = (int)options.KeyboardLayout,
                RedirectClipboard = options.RedirectClipboard ? 1 : 0,
                RedirectDrive = options.DrivePath.Length > 0 ? 1 : 0,
                DrivePath = Utf8(options.DrivePath), DriveName = Utf8(options.DriveName),
                RedirectPrinters = options.RedirectPrinters ? 1 : 0,
                AudioPlayback = options.AudioPlayback ? 1 : 0,
                CertificateMode = options.TrustOnFirstUse ? RdpBridge.CertificateTrustOnFirstUse : RdpBridge.CertificateAsk,
                ConfigPath = Utf8(options.ConfigPath),
            };
            // The password is copied into unmanaged memory by hand rather than through Utf8, so
            // the plaintext bytes can be wiped before that memory is freed.
            if (options.Password is { } secret)
            {
                password = secret.RevealUtf8();
                // One extra byte for the terminating zero written at the end, because the bridge
                // receives a C string.
                settings.Password = passwordCopy = Marshal.AllocCoTaskMem(password.Length + 1);
                strings.Add(passwordCopy);
                Marshal.Copy(password, 0, passwordCopy, password.Length);
                Marshal.WriteByte(passwordCopy, password.Length, 0);
            }
            // Function pointers to the static UnmanagedCallersOnly methods below.
            var callbacks = new RdpBridge.Callbacks
            {
                Size = (uint)sizeof(RdpBridge.Callbacks),
                State = &OnState, Frame = &OnFrame, Cursor = &OnCursor,
                Clipboard = &OnClipboard, Certificate = &OnCertificate, Log = &OnLog,
            };
            // After this call returns, the finally block frees every string in the settings, so
            // the library must not keep those pointers past New.
            _native = api.New(&settings, &callbacks, GCHandle.ToIntPtr(_self));
            if (_native == 0) throw new InvalidOperationException("A biblioteca RDP não criou a sessão.");
        }
        catch
        {
            // Without this, a failed construction would leave a handle that keeps the object alive
            // forever.
            _self.Free();
            throw;
        }
        finally
        {
            if (password != null) CryptographicOperations.ZeroMemory(password);
            // Runs before the FreeCoTaskMem loop below, so the copy is wiped while it is still
            // owned; a nonzero passwordCopy implies password was set.
            if (passwordCopy != 0) new Span<byte>((void*)passwordCopy, password!.Length).Clear();
            foreach (nint pointer in strings) Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>
    /// These events are raised from the callbacks, so on FreeRDP's thread; handlers that touch the
    /// UI have to post to it, as RdpView does.
    /// </summary>
    public event Action<RdpBridgeState>? StateChanged;
    public event Action<string>? ClipboardText;
    public event Action<int, string>? Log;
    public event Action? FrameChanged;
    public event Action<RdpCursorShape>? CursorChanged;

    /// <summary>Asked on FreeRDP's thread about a new or changed certificate; true to go on.</summary>
    public Func<RdpCertificate, bool>? VerifyCertificate { get; set; }

    /// <summary>Connects on a thread of its own: FreeRDP blocks while it connects and asks questions.</summary>
    public void Connect()
    {
        // The handle is captured before the thread starts, so the thread never reads the field
        // that Dispose zeroes.
        nint native = _native;
        new Thread(() => RdpBridge.Native.Connect(native)) { IsBackground = true, Name = "RDP" }.Start();
    }

    public void SetClipboardText(string text)
    {
        if (_native == 0) return;
        // The appended "\0" makes the pinned bytes a C string.
        byte[] utf8 = Encoding.UTF8.GetBytes(text + "\0");
        fixed (byte* p = utf8) RdpBridge.Native.SetClipboardText(_native, p);
    }

    public void Resize(int width, int height, int desktopScale, int deviceScale)
    {
        if (_native != 0) RdpBridge.Native.Resize(_native, width, height, desktopScale, deviceScale);
    }

    // IRdpInput
    public void Key(ushort scancode, bool down, bool extended)
    {
        if (_native != 0) RdpBridge.Native.Key(_native, scancode, down ? 1 : 0, extended ? 1 : 0);
    }

    public void Unicode(uint codepoint, bool down)
    {
        if (_native != 0) RdpBridge.Native.Unicode(_native, codepoint, down ? 1 : 0);
    }

    public void MouseMove(int x, int y)
    {
        if (_native != 0) RdpBridge.Native.MouseMove(_native, x, y);
    }

    public void MouseButton(int button, bool down, int x, int y)
    {
        if (_native != 0) RdpBridge.Native.MouseButton(_native, button, down ? 1 : 0, x, y);
    }

    public void MouseWheel(bool horizontal, int delta, int x, int y)
    {
        if (_native != 0) RdpBridge.Native.MouseWheel(_native, horizontal ? 1 : 0, delta, x, y);
    }

    public void Focus(bool focused)
    {
        if (_native != 0) RdpBridge.Native.Focus(_native, focused ? 1 : 0);
    }

    // IRdpPicture
    public (int Width, int Height) Size
    {
        // Read under the gate so a width and height from the same frame are returned together.
        get { using (_gate.EnterScope()) return (_width, _height); }
    }

    public bool CopyTo(nint target, int targetRowBytes, int width, int height)
    {
        using var _ = _gate.EnterScope();
        // The caller must ask for the current size. If the session has just resized, for example
        // from 1920x1080 to 1280x720, nothing is copied, and the caller retries on the next frame.
        if (width != _width || height != _height) return false;
        for (int row = 0; row < height; row++)
            Marshal.Copy(_pixels, row * width * 4, target + row * targetRowBytes, width * 4);
        return true;
    }

    public void Dispose()
    {
        // The exchange makes a second Dispose, or one racing the first, return without freeing
        // anything twice.
        nint native = Interlocked.Exchange(ref _native, 0);
        if (native == 0) return;
        RdpBridge.Native.Disconnect(native);
        RdpBridge.Native.Free(native);
        _self.Free();
    }

    /// <summary>
    /// Zero yields null, so callbacks made without a context are ignored.
    /// </summary>
    private static RdpBridgeSession? From(nint context) =>
        context == 0 ? null : GCHandle.FromIntPtr(context).Target as RdpBridgeSession;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnState(nint context, int state, uint error, uint errorInfo) =>
        From(context)?.StateChanged?.Invoke(new RdpBridgeState((RdpBridgeStateKind)state, error, errorInfo));

    /// <summary>The whole picture (BGRA, <paramref name="stride"/> bytes a row) after a change in x, y, w, h.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnFrame(nint context, byte* data, int width, int height, int stride, int x, int y, int w, int h)
    {
        // Empty or missing pictures are dropped before the lock is taken.
        if (From(context) is not { } session || data == null || width <= 0 || height <= 0) return;
        using (session._gate.EnterScope())
        {
            if (session._width != width || session._height != height)
            {
                // A new buffer starts empty, so the changed region is widened to the whole picture
                // and the full frame is copied in.
                session._pixels = new byte[width * height * 4];
                (session._width, session._height, x, y, w, h) = (width, height, 0, 0, width, height);
            }
            // Clamping keeps the copy inside both buffers. For example, x = -10, w = 30 and width
            // = 100 give left 0 and right 20, and right can never fall below left.
            int left = Math.Clamp(x, 0, width), top = Math.Clamp(y, 0, height);
            int right = Math.Clamp(x + w, left, width), bottom = Math.Clamp(y + h, top, height);
            for (int row = top; row < bottom; row++)
                Marshal.Copy((nint)(data + row * stride + left * 4), session._pixels, (row * width + left) * 4, (right - left) * 4);
        }
        // Raised after the gate is released, so subscribers that call Size or CopyTo are not run
        // while this thread holds it.
        session.FrameChanged?.Invoke();
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnCursor(nint context, int kind, byte* pixels, int width, int height, int hotX, int hotY)
    {
        if (From(context) is not { } session) return;
        // Only CursorImage carries pixels, which are copied into a managed array; hidden and
        // default shapes get null.
        byte[]? image = kind == RdpBridge.CursorImage && pixels != null && width > 0 && height > 0
            ? new ReadOnlySpan<byte>(pixels, width * height * 4).ToArray() : null;
        session.CursorChanged?.Invoke(new RdpCursorShape(kind, image, width, height, hotX, hotY));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnClipboard(nint context, nint utf8) =>
        From(context)?.ClipboardText?.Invoke(RdpBridge.Text(utf8));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint OnCertificate(nint context, nint host, int port, nint commonName, nint subject,
        nint issuer, nint fingerprint, nint oldFingerprint, uint flags)
    {
        // With no session or no VerifyCertificate handler, the certificate is rejected.
        if (From(context) is not { VerifyCertificate: { } verify }) return RdpBridge.CertificateReject;
        // The old fingerprint is read only when the changed flag is set; otherwise null is passed
        // on.
        string? old = (flags & RdpBridge.CertificateFlagChanged) != 0 ? RdpBridge.Text(oldFingerprint) : null;
        var certificate = new RdpCertificate(RdpBridge.Text(host), port, RdpBridge.Text(commonName),
            RdpBridge.Text(subject), RdpBridge.Text(issuer), RdpBridge.Text(fingerprint), old!);
        try { return verify(certificate) ? RdpBridge.CertificateAcceptAndStore : RdpBridge.CertificateReject; }
        catch (Exception) { return RdpBridge.CertificateReject; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnLog(nint context, int level, nint text) =>
        From(context)?.Log?.Invoke(level, RdpBridge.Text(text));
}

/// <summary>A pointer shape from the session: <see cref="RdpBridge.CursorImage"/> with BGRA pixels, hidden or the default.</summary>
public sealed record RdpCursorShape(int Kind, byte[]? Pixels, int Width, int Height, int HotX, int HotY);
