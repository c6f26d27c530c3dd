using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;

namespace RenveNex.Desktop.Connections.Vnc;

/// <summary>
/// Client of the RFB protocol, the one VNC speaks.
///
/// Passwords are 8 characters of traditional DES: <see cref="VncAuthentication" /> reverses the bits of
/// each byte first.
/// </summary>
public sealed class RfbClient : IDisposable
{
    // Server-to-client message types.
    private const byte MessageFramebufferUpdate = 0;
    private const byte MessageSetColourMap = 1;
    private const byte MessageBell = 2;
    private const byte MessageCutText = 3;

    // Encodings and pseudo-encodings we ask the server for.
    private const int EncodingRaw = 0;
    private const int EncodingCopyRect = 1;
    private const int EncodingHextile = 5;
    private const int EncodingDesktopSize = -223;
    private const int EncodingCursor = -239;

    private readonly TcpClient _tcp = new();
    private readonly Lock _writeGate = new();
    private NetworkStream? _stream;
    private Stream? _input;
    private CancellationTokenSource? _reading;
    private volatile bool _closed;
    private int _bytesPerPixel = 4;
    private RfbFramebuffer _screen = null!;

    // A screen size beyond this, announced by the server, is not believed.
    private const int MaxDimension = 8192;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public string DesktopName { get; private set; } = "";

    /// <summary>The pixels of the current picture.</summary>
    public byte[] Framebuffer => _screen?.Pixels ?? [];

    /// <summary>The framebuffer itself, for drawing without a per-frame copy.</summary>
    public RfbFramebuffer Screen => _screen;

    /// <summary>x, y, width, height of what just changed.</summary>
    public event Action<int, int, int, int>? Updated;

    public event Action<string?>? Ended;

    /// <summary>Text copied on the far side, to put wherever this sits.</summary>
    public event Action<string>? RemoteCutText;

    public event Action<RemoteCursor>? CursorChanged;

    /// <summary>Ask for the server's cursor shape so it can be drawn locally.</summary>
    public bool LocalCursor { get; init; }

    public async Task ConnectAsync(string host, int port, string password, bool shared, bool lowColour, CancellationToken token)
    {
        await _tcp.ConnectAsync(host, port, token).ConfigureAwait(false);
        _tcp.NoDelay = true; // mouse moves are tiny and must not wait for company
        _stream = _tcp.GetStream();
        // The framebuffer comes in thousands of 4-byte reads; without buffering each one
        // is a separate trip through the kernel.
        _input = new BufferedStream(_stream, 65536);

        await HandshakeAsync(password, shared, token).ConfigureAwait(false);

        _bytesPerPixel = RfbFramebuffer.WireBytes(lowColour);
        await SendPixelFormatAsync(token).ConfigureAwait(false);
        await SendEncodingsAsync(token).ConfigureAwait(false);

        RequestUpdate(false);
        StartReading();
    }

    private async Task HandshakeAsync(string password, bool shared, CancellationToken token)
    {
        var version = await ReadExactlyAsync(12, token).ConfigureAwait(false);
        var greeting = System.Text.Encoding.ASCII.GetString(version);
        if (!greeting.StartsWith("RFB ", StringComparison.Ordinal))
            throw new IOException("A máquina respondeu, mas não fala VNC.");
        int minor = !int.TryParse(greeting.AsSpan(4, 3), out var major) || major > 3
            || !int.TryParse(greeting.AsSpan(8, 3), out var serverMinor) || serverMinor >= 8
            ? 8 : serverMinor == 7 ? 7 : 3;
        await WriteAsync(System.Text.Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"), token).ConfigureAwait(false);

        byte[] offered;
        if (minor == 3)
        {
            // 3.3: the server picks the security type itself.
            var chosen = BinaryPrimitives.ReadUInt32BigEndian(await ReadExactlyAsync(4, token).ConfigureAwait(false));
            if (chosen == 0)
                throw new IOException(await ReadFailureAsync(token).ConfigureAwait(false));
            offered = [(byte)Math.Min(chosen, 255u)];
        }
        else
        {
            var securityCount = (await ReadExactlyAsync(1, token).ConfigureAwait(false))[0];
            if (securityCount == 0)
                throw new IOException(await ReadFailureAsync(token).ConfigureAwait(false)); // a refusal says why

            offered = await ReadExactlyAsync(securityCount, token).ConfigureAwait(false);
        }

        bool verdictFollows = true;
        if (Array.IndexOf(offered, (byte)1) >= 0)          // none
        {
            if (minor != 3) await WriteAsync([1], token).ConfigureAwait(false);
            verdictFollows = minor >= 8; // before 3.8 no result follows "none"
        }
        else if (Array.IndexOf(offered, (byte)2) >= 0)     // VNC authentication
        {
            if (minor != 3) await WriteAsync([2], token).ConfigureAwait(false);
            await AnswerChallengeAsync(password, token).ConfigureAwait(false);
        }
        else
        {
            throw new IOException("O servidor só oferece autenticação que ainda não suportamos (tipos " +
                string.Join(", ", offered) + ").");
        }

        if (verdictFollows)
        {
            uint verdict = BinaryPrimitives.ReadUInt32BigEndian(await ReadExactlyAsync(4, token).ConfigureAwait(false));
            if (verdict != 0)
                throw new IOException(minor >= 8
                    ? await ReadFailureAsync(token).ConfigureAwait(false)
                    : "O servidor recusou a ligação sem dizer porquê.");
        }

        await WriteAsync([shared ? (byte)1 : (byte)0], token).ConfigureAwait(false); // let other viewers stay connected
        await ReadServerInitAsync(token).ConfigureAwait(false);
    }

    private async Task AnswerChallengeAsync(string password, CancellationToken token)
    {
        if (password.Length == 0)
            throw new IOException("O servidor pede palavra-passe e esta ligação não tem nenhuma guardada.");
        if (VncAuthentication.IsRefusedKey(password))
            throw new IOException("Esta palavra-passe produz uma chave DES que o .NET recusa usar. Mude-a no servidor.");

        var challenge = await ReadExactlyAsync(VncAuthentication.ChallengeLength, token).ConfigureAwait(false);
        await WriteAsync(VncAuthentication.Respond(challenge, password), token).ConfigureAwait(false);
    }

    private async Task<string> ReadFailureAsync(CancellationToken token)
    {
        try
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(await ReadExactlyAsync(4, token).ConfigureAwait(false));
            var text = await ReadExactlyAsync((int)Math.Min(length, 4096), token).ConfigureAwait(false);
            return System.Text.Encoding.UTF8.GetString(text);
        }
        catch (Exception)
        {
            return "O servidor recusou a ligação sem dizer porquê.";
        }
    }

    private async Task ReadServerInitAsync(CancellationToken token)
    {
        var init = await ReadExactlyAsync(24, token).ConfigureAwait(false);
        Width = BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(0, 2));
        Height = BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2, 2));
        if (Width <= 0 || Width > MaxDimension || Height <= 0 || Height > MaxDimension)
            throw new IOException($"O servidor anunciou um ecrã de {Width}x{Height}, que não é credível.");

        var nameLength = (int)BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(20, 4));
        var name = await ReadExactlyAsync(Math.Min(nameLength, 4096), token).ConfigureAwait(false);
        DesktopName = System.Text.Encoding.UTF8.GetString(name);

        _screen = new RfbFramebuffer(Width, Height);
        // The server describes its own pixel format; we will ask for our own instead.
    }

    private Task SendPixelFormatAsync(CancellationToken token)
    {
        static void Write16(byte[] into, int offset, ushort value) =>
            BinaryPrimitives.WriteUInt16BigEndian(into.AsSpan(offset, 2), value);

        var message = new byte[20];
        message[0] = 0; // SetPixelFormat; 3 bytes of padding follow

        if (_bytesPerPixel == 2)
        {
            // RGB565, little-endian on the wire — the shape the reader already knows.
            message[4] = 16;   // bits per pixel
            message[5] = 16;   // depth
            Write16(message, 8, 31);   // red max
            Write16(message, 10, 63);  // green max
            Write16(message, 12, 31);  // blue max
            message[14] = 11;  // red shift
            message[15] = 5;   // green shift
            message[16] = 0;   // blue shift
        }
        else
        {
            message[4] = 32;
            message[5] = 24;
            Write16(message, 8, 255);
            Write16(message, 10, 255);
            Write16(message, 12, 255);
            message[14] = 16;
            message[15] = 8;
            message[16] = 0;
        }
        message[6] = 0; // big-endian-flag: off, we read little
        message[7] = 1; // true-colour

        return WriteAsync(message, token);
    }

    private Task SendEncodingsAsync(CancellationToken token)
    {
        int[] encodings = LocalCursor
            ? [EncodingHextile, EncodingCopyRect, EncodingRaw, EncodingDesktopSize, EncodingCursor]
            : [EncodingHextile, EncodingCopyRect, EncodingRaw, EncodingDesktopSize];
        var message = new byte[4 + encodings.Length * 4];
        message[0] = 2; // SetEncodings; 1 byte of padding
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2, 2), (ushort)encodings.Length);
        for (int i = 0; i < encodings.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4 + i * 4, 4), encodings[i]);

        return WriteAsync(message, token);
    }

    /// <summary>
    /// Ask for the whole screen, or, when incremental, only for what changed since the
    /// last update.
    /// </summary>
    public void RequestUpdate(bool incremental)
    {
        var message = new byte[10];
        message[0] = 3; // FramebufferUpdateRequest
        message[1] = incremental ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6, 2), (ushort)Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8, 2), (ushort)Height);
        Send(message);
    }

    public void SendPointer(int x, int y, int buttonMask)
    {
        var message = new byte[6];
        message[0] = 5; // PointerEvent
        message[1] = (byte)buttonMask;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2, 2), (ushort)Math.Clamp(x, 0, Math.Max(Width - 1, 0)));
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4, 2), (ushort)Math.Clamp(y, 0, Math.Max(Height - 1, 0)));
        Send(message);
    }

    public void SendCutText(string text)
    {
        var payload = System.Text.Encoding.Latin1.GetBytes(
            text.Replace("\r\n", "\n").Replace('\r', '\n')); // RFB wants bare LF and Latin-1
        var message = new byte[8 + payload.Length];
        message[0] = 6; // ClientCutText
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4, 4), (uint)payload.Length);
        payload.CopyTo(message, 8);
        Send(message);
    }

    public void SendKey(uint keysym, bool down)
    {
        var message = new byte[8];
        message[0] = 4; // KeyEvent
        message[1] = down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4, 4), keysym);
        Send(message);
    }

    private void StartReading()
    {
        _reading = new CancellationTokenSource();
        var token = _reading.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var type = (await ReadExactlyAsync(1, token).ConfigureAwait(false))[0];
                    switch (type)
                    {
                        case MessageFramebufferUpdate:
                            await ReadUpdateAsync(token).ConfigureAwait(false);
                            break;

                        case MessageSetColourMap:
                            await SkipColourMapAsync(token).ConfigureAwait(false);
                            break;

                        case MessageBell:
                            break;

                        case MessageCutText:
                            await ReadCutTextAsync(token).ConfigureAwait(false);
                            break;

                        default:
                            throw new IOException($"O servidor enviou uma mensagem desconhecida ({type}).");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // shutting down
            }
            catch (Exception ex)
            {
                if (!_closed) Ended?.Invoke(ex.Message);
                return;
            }

            if (!_closed) Ended?.Invoke(null);
        }, token);
    }

    private async Task ReadUpdateAsync(CancellationToken token)
    {
        var header = await ReadExactlyAsync(3, token).ConfigureAwait(false); // padding, then rectangle count
        var count = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1, 2));

        int left = Width, top = Height, right = 0, bottom = 0;
        bool resized = false;

        for (int i = 0; i < count; i++)
        {
            var rect = await ReadExactlyAsync(12, token).ConfigureAwait(false);
            var x = (int)BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(0, 2));
            var y = (int)BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(2, 2));
            var w = BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(4, 2));
            var h = BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(6, 2));
            var encoding = BinaryPrimitives.ReadInt32BigEndian(rect.AsSpan(8, 4));

            switch (encoding)
            {
                case EncodingRaw:
                    await _screen.ReadRawAsync(_input!, x, y, w, h, _bytesPerPixel, token).ConfigureAwait(false);
                    break;
                case EncodingCopyRect:
                    await _screen.ReadCopyRectAsync(_input!, x, y, w, h, token).ConfigureAwait(false);
                    break;
                case EncodingHextile:
                    await _screen.ReadHextileAsync(_input!, x, y, w, h, _bytesPerPixel, token).ConfigureAwait(false);
                    break;
                case EncodingDesktopSize:
                    resized |= Resize(w, h);
                    continue;
                case EncodingCursor when LocalCursor:
                    var shape = await RfbFramebuffer.ReadCursorAsync(_input!, w, h, _bytesPerPixel, token).ConfigureAwait(false);
                    if (shape is not null)
                        CursorChanged?.Invoke(new RemoteCursor(
                            Math.Min(x, Math.Max(w - 1, 0)), Math.Min(y, Math.Max(h - 1, 0)), w, h, shape));
                    continue;
                default:
                    // RequestUpdate asks for nothing else; no basis to decode or to guess.
                    throw new IOException($"O servidor usou uma codificação que não pedimos ({encoding}).");
            }

            left = Math.Min(left, x);
            top = Math.Min(top, y);
            right = Math.Max(right, x + w);
            bottom = Math.Max(bottom, y + h);
        }

        if (resized)
        {
            Updated?.Invoke(0, 0, Width, Height);
            RequestUpdate(false); // a new size invalidates whatever we had
            return;
        }

        if (right > left && bottom > top)
            Updated?.Invoke(left, top, right - left, bottom - top);
        RequestUpdate(incremental: true);
    }

    private bool Resize(int width, int height)
    {
        if (width <= 0 || width > MaxDimension || height <= 0 || height > MaxDimension)
            return false;

        Width = width;
        Height = height;
        _screen.Resize(width, height);
        return true;
    }

    private async Task SkipColourMapAsync(CancellationToken token)
    {
        var head = await ReadExactlyAsync(5, token).ConfigureAwait(false);
        var colours = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(3, 2));
        await ReadExactlyAsync(colours * 6, token).ConfigureAwait(false); // we asked for a true-colour format
    }

    private async Task ReadCutTextAsync(CancellationToken token)
    {
        var head = await ReadExactlyAsync(7, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(3, 4));

        var kept = (int)Math.Min(length, 1 << 20);
        var text = await ReadExactlyAsync(kept, token).ConfigureAwait(false);

        long skipped = kept;
        while (skipped < length)
        {
            var chunk = (int)Math.Min(length - skipped, 65536);
            await ReadExactlyAsync(chunk, token).ConfigureAwait(false);
            skipped += chunk;
        }

        RemoteCutText?.Invoke(System.Text.Encoding.Latin1.GetString(text));
    }

    private void Send(byte[] message)
    {
        if (_stream is null || _closed) return;
        try
        {
            using (_writeGate.EnterScope())
            {
                _stream.Write(message, 0, message.Length);
                _stream.Flush(); // a mouse move should not sit waiting for company
            }
        }
        catch (Exception)
        {
            // A send that fails means the reader is about to announce the end too.
        }
    }

    private async Task WriteAsync(byte[] message, CancellationToken token)
    {
        await _stream!.WriteAsync(message, token).ConfigureAwait(false);
        await _stream.FlushAsync(token).ConfigureAwait(false);
    }

    private async Task<byte[]> ReadExactlyAsync(int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await ReadExactlyIntoAsync(buffer, token).ConfigureAwait(false);
        return buffer;
    }

    private async Task ReadExactlyIntoAsync(byte[] buffer, CancellationToken token)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await _input!.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
            if (n <= 0) throw new IOException("A ligação VNC terminou.");
            read += n;
        }
    }

    public void Dispose()
    {
        _closed = true;
        _reading?.Cancel();
        try { _stream?.Dispose(); _tcp.Dispose(); }
        catch (Exception) { }
    }
}

/// <summary>
/// A VNC picture in BGRA, which the reader decodes into and the window copies out of.
/// A resize and a copy to the window happen under a lock.
/// </summary>
public sealed class RfbFramebuffer
{
    private readonly Lock _gate = new();
    private const int TileSize = 16;

    // Subencoding bits inside a hextile tile.
    private const byte SubRaw = 1;
    private const byte SubBackground = 2;
    private const byte SubForeground = 4;
    private const byte SubAnySubrects = 8;
    private const byte SubColoured = 16;

    // Largest cursor side that is decoded; bigger shapes are skipped.
    private const int MaxCursorSide = 256;

    private byte[] _background = new byte[3]; // BGR, like the framebuffer
    private byte[] _foreground = new byte[3];

    public RfbFramebuffer(int width, int height) => Resize(width, height);

    public byte[] Pixels { get; private set; } = [];
    public int Width { get; private set; }
    public int Height { get; private set; }

    public void Resize(int width, int height)
    {
        var fresh = new byte[Math.Max(width, 1) * Math.Max(height, 1) * 4];
        using (_gate.EnterScope())
        {
            Width = Math.Max(width, 1);
            Height = Math.Max(height, 1);
            Pixels = fresh;
        }
    }

    /// <summary>
    /// Copy the area `(x,y,width,height)`, clamped to the picture, into memory of the
    /// picture's size. True when the target was the right shape and the bytes got there.
    /// </summary>
    public bool CopyTo(nint target, int targetRowBytes, int targetWidth, int targetHeight,
        int x, int y, int width, int height)
    {
        using var _ = _gate.EnterScope();

        // A target of another size would be written out of its bounds.
        if (targetWidth != Width || targetHeight != Height) return false;

        int left = Math.Clamp(x, 0, Width), top = Math.Clamp(y, 0, Height);
        int right = Math.Clamp(x + width, left, Width), bottom = Math.Clamp(y + height, top, Height);
        int rowBytes = (right - left) * 4;
        if (rowBytes == 0) return true;

        for (int row = top; row < bottom; row++)
            System.Runtime.InteropServices.Marshal.Copy(
                Pixels, (row * Width + left) * 4, target + row * targetRowBytes + left * 4, rowBytes);
        return true;
    }

    /// <summary>Bytes per pixel on the wire for the pixel format we chose.</summary>
    public static int WireBytes(bool lowColour) => lowColour ? 2 : 4;

    public async Task ReadRawAsync(Stream source, int x, int y, int width, int height, int wireBytes, CancellationToken token)
    {
        if (width <= 0 || height <= 0) return;
        var row = new byte[width * wireBytes];
        for (int line = 0; line < height; line++)
        {
            await ReadExactlyAsync(source, row, token).ConfigureAwait(false);
            PutRow(row, wireBytes, x, y + line, width);
        }
    }

    private void PutRow(byte[] row, int wireBytes, int x, int y, int width)
    {
        var screen = Pixels;
        if (wireBytes == 4 && x >= 0 && y >= 0 && y < Height && x + width <= Width
            && (y * Width + x + width) * 4 <= screen.Length)
        {
            // One copy instead of four byte stores per pixel. The wire is BGRx and the
            // screen wants Bgra8888, so only the alpha byte has to be made right after.
            var destination = screen.AsSpan((y * Width + x) * 4, width * 4);
            row.AsSpan(0, width * 4).CopyTo(destination);
            for (int i = 3; i < destination.Length; i += 4) destination[i] = 255;
            return;
        }

        for (int i = 0; i < width; i++)
        {
            Decode(row.AsSpan(i * wireBytes, wireBytes), wireBytes, out var blue, out var green, out var red);
            Put(x + i, y, blue, green, red);
        }
    }

    public async Task ReadCopyRectAsync(Stream source, int x, int y, int width, int height, CancellationToken token)
    {
        var header = new byte[4];
        await ReadExactlyAsync(source, header, token).ConfigureAwait(false);
        var sourceX = (header[0] << 8) | header[1];
        var sourceY = (header[2] << 8) | header[3];
        CopyRect(x, y, width, height, sourceX, sourceY);
    }

    public void CopyRect(int x, int y, int width, int height, int sourceX, int sourceY)
    {
        // A window dragged over itself is where this earns its name: copy the wrong way
        // and every row copies onto the one below's source.
        bool backwards = sourceY < y;
        for (int line = 0; line < height; line++)
        {
            var from = backwards ? height - 1 - line : line;
            var source = ((sourceY + from) * Width + sourceX) * 4;
            var destination = ((y + from) * Width + x) * 4;
            if (source < 0 || destination < 0 || source + width * 4 > Pixels.Length || destination + width * 4 > Pixels.Length) continue;
            Array.Copy(Pixels, source, Pixels, destination, width * 4);
        }
    }

    public async Task ReadHextileAsync(Stream source, int x, int y, int width, int height, int wireBytes, CancellationToken token)
    {
        var pixel = new byte[wireBytes];
        var one = new byte[1];
        for (int tileY = 0; tileY < height; tileY += TileSize)
        {
            var tileHeight = Math.Min(TileSize, height - tileY);
            for (int tileX = 0; tileX < width; tileX += TileSize)
            {
                var tileWidth = Math.Min(TileSize, width - tileX);

                await ReadExactlyAsync(source, one, token).ConfigureAwait(false);
                var subencoding = one[0];

                if ((subencoding & SubRaw) != 0)
                {
                    await ReadRawAsync(source, x + tileX, y + tileY, tileWidth, tileHeight, wireBytes, token).ConfigureAwait(false);
                    continue;
                }

                if ((subencoding & SubBackground) != 0)
                {
                    await ReadExactlyAsync(source, pixel, token).ConfigureAwait(false);
                    Decode(pixel, wireBytes, out var b, out var g, out var r);
                    _background = [b, g, r];
                }
                if ((subencoding & SubForeground) != 0)
                {
                    await ReadExactlyAsync(source, pixel, token).ConfigureAwait(false);
                    Decode(pixel, wireBytes, out var b, out var g, out var r);
                    _foreground = [b, g, r];
                }

                Fill(x + tileX, y + tileY, tileWidth, tileHeight, _background[0], _background[1], _background[2]);

                if ((subencoding & SubAnySubrects) == 0) continue;

                await ReadExactlyAsync(source, one, token).ConfigureAwait(false);
                var count = one[0];
                bool coloured = (subencoding & SubColoured) != 0;

                var position = new byte[2];
                for (int i = 0; i < count; i++)
                {
                    byte blue = _foreground[0], green = _foreground[1], red = _foreground[2];
                    if (coloured)
                    {
                        await ReadExactlyAsync(source, pixel, token).ConfigureAwait(false);
                        Decode(pixel, wireBytes, out blue, out green, out red);
                    }

                    await ReadExactlyAsync(source, position, token).ConfigureAwait(false);
                    var subX = position[0] >> 4;
                    var subY = position[0] & 0x0F;
                    var subWidth = (position[1] >> 4) + 1;
                    var subHeight = (position[1] & 0x0F) + 1;

                    Fill(x + tileX + subX, y + tileY + subY, subWidth, subHeight, blue, green, red);
                }
            }
        }
    }

    /// <summary>Paint a rectangle; pixels outside the picture are left out.</summary>
    public void Fill(int x, int y, int width, int height, byte blue, byte green, byte red)
    {
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                Put(x + column, y + row, blue, green, red);
    }

    private void Put(int x, int y, byte blue, byte green, byte red)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;

        var screen = Pixels; // a resize elsewhere may swap the field; keep to the array we read from
        int offset = (y * Width + x) * 4;
        if (offset + 3 >= screen.Length) return;

        screen[offset] = blue;
        screen[offset + 1] = green;
        screen[offset + 2] = red;
        screen[offset + 3] = 255;
    }

    public static void Decode(ReadOnlySpan<byte> source, int wireBytes, out byte blue, out byte green, out byte red)
    {
        if (wireBytes == 4) { blue = source[0]; green = source[1]; red = source[2]; return; }

        var value = (ushort)(source[0] | (source[1] << 8)); // little-endian on the wire
        blue = (byte)((value & 0x1F) * 255 / 31);
        green = (byte)(((value >> 5) & 0x3F) * 255 / 63);
        red = (byte)(((value >> 11) & 0x1F) * 255 / 31);
    }

    /// <summary>
    /// The server's cursor: colours followed by a one-bit mask, so one bit decides
    /// whether a pixel's colour counts at all. Returned as BGRA with the masked-out
    /// pixels left transparent, or null when the shape is too large to keep.
    /// </summary>
    public static async Task<byte[]?> ReadCursorAsync(Stream source, int width, int height, int wireBytes, CancellationToken token)
    {
        int stride = (width + 7) / 8;

        // A server-supplied size is not allocated as it comes. Whatever the shape is, the
        // bytes it stands for still have to be drained, or the stream is left mid-shape
        // and misreads from there on.
        if (width > MaxCursorSide || height > MaxCursorSide)
        {
            await SkipAsync(source, (long)width * height * wireBytes + (long)stride * height, token).ConfigureAwait(false);
            return null;
        }

        var pixels = new byte[width * height * wireBytes];
        var mask = new byte[stride * height];
        await ReadExactlyAsync(source, pixels, token).ConfigureAwait(false);
        await ReadExactlyAsync(source, mask, token).ConfigureAwait(false);

        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if ((mask[y * stride + x / 8] & (0x80 >> (x % 8))) == 0) continue;
                int pixel = y * width + x;
                Decode(pixels.AsSpan(pixel * wireBytes, wireBytes), wireBytes, out var blue, out var green, out var red);
                bgra[pixel * 4] = blue;
                bgra[pixel * 4 + 1] = green;
                bgra[pixel * 4 + 2] = red;
                bgra[pixel * 4 + 3] = 255;
            }

        return bgra;
    }

    private static async Task SkipAsync(Stream source, long count, CancellationToken token)
    {
        var buffer = new byte[65536];
        while (count > 0)
        {
            var chunk = (int)Math.Min(count, buffer.Length);
            await ReadExactlyAsync(source, buffer.AsMemory(0, chunk), token).ConfigureAwait(false);
            count -= chunk;
        }
    }

    private static Task ReadExactlyAsync(Stream source, byte[] buffer, CancellationToken token) =>
        ReadExactlyAsync(source, buffer.AsMemory(), token);

    private static async Task ReadExactlyAsync(Stream source, Memory<byte> buffer, CancellationToken token)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await source.ReadAsync(buffer.Slice(read), token).ConfigureAwait(false);
            if (n <= 0) throw new IOException("A ligação VNC terminou a meio de um rectângulo.");
            read += n;
        }
    }
}

/// <summary>
/// VNC authentication: the password is never sent. The server sends a 16-byte challenge
/// and the response is that challenge encrypted with DES, the password being the key.
///
/// A VNC password is at most 8 characters, and each character's BITS ARE REVERSED before
/// it becomes a DES key byte. Do not "fix" this: servers do exactly this, and a response
/// computed any other way is always the wrong one.
/// </summary>
public static class VncAuthentication
{
    public const int ChallengeLength = 16;

    /// <summary>Encrypt the challenge with the password-derived key. ECB, 16 bytes: two blocks.</summary>
    public static byte[] Respond(ReadOnlySpan<byte> challenge, string password)
    {
        if (challenge.Length != ChallengeLength)
            throw new ArgumentException($"O desafio VNC tem de ter {ChallengeLength} bytes.", nameof(challenge));

        using var des = System.Security.Cryptography.DES.Create();
        des.Mode = System.Security.Cryptography.CipherMode.ECB;
        des.Padding = System.Security.Cryptography.PaddingMode.None; // two whole blocks already
        des.Key = BuildKey(password);

        using var encryptor = des.CreateEncryptor();
        var response = new byte[ChallengeLength];
        encryptor.TransformBlock(challenge.ToArray(), 0, ChallengeLength, response, 0);
        return response;
    }

    /// <summary>
    /// The password as DES key bytes: first 8 characters, each one with its bits reversed.
    /// Shorter passwords are padded with zeros — which is why a VNC password is really 8
    /// characters and everything after them is ignored.
    /// </summary>
    public static byte[] BuildKey(string password)
    {
        var key = new byte[8];
        var bytes = System.Text.Encoding.Latin1.GetBytes(password ?? "");
        for (int i = 0; i < key.Length && i < bytes.Length; i++)
            key[i] = ReverseBits(bytes[i]);
        return key;
    }

    private static byte ReverseBits(byte value)
    {
        int reversed = 0;
        for (int bit = 0; bit < 8; bit++)
            reversed |= ((value >> bit) & 1) << (7 - bit);
        return (byte)reversed;
    }

    /// <summary>
    /// .NET refuses keys DES considers weak or semi-weak and throws, so probe before connecting.
    /// </summary>
    public static bool IsRefusedKey(string password)
    {
        var key = BuildKey(password);
        return System.Security.Cryptography.DES.IsWeakKey(key) || System.Security.Cryptography.DES.IsSemiWeakKey(key);
    }
}
