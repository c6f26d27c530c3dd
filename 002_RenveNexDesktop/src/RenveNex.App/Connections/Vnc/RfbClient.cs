using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace RenveNex.App.Connections.Vnc;

/// <summary>
///     A remote desktop connection over VNC (RFB 3.8), speaking the protocol directly rather than wrapping an
///     ActiveX control: RFB is small enough to hold itself in one file that can be audited and fixed here.
/// </summary>
/// <remarks>
///     <para>
///         The handshake is four steps. The server announces a 12-byte version and the client answers with 3.8.
///         The server offers its security types and the one to use is written back. A four-byte security result
///         follows. After the shared flag, the server describes its desktop.
///     </para>
///     <para>
///         The pixel format is asked for as true-colour <b>32 bits little-endian</b> (B, G, R, padding), or as
///         16-bit RGB 5-6-5 for a low-colour connection. It is decoded into a <see cref="RfbFramebuffer" />, and an
///         update that only changed a corner writes only that rectangle. Hextile, CopyRect and Raw are decoded,
///         plus DesktopSize so a resized screen is followed rather than truncated.
///     </para>
/// </remarks>
public sealed class RfbClient : IDisposable
{
    private const byte MessageFramebufferUpdate = 0;
    private const byte MessageSetColourMap = 1;
    private const byte MessageBell = 2;
    private const byte MessageCutText = 3;

    private const int EncodingRaw = 0;
    private const int EncodingCopyRect = 1;
    private const int EncodingHextile = 5;
    private const int EncodingDesktopSize = -223;

    /// <summary>
    /// This bounds both the ServerInit size and any DesktopSize resize, because either one
    /// allocates the framebuffer.
    /// </summary>
    private const int MaxDimension = 8192;

    private readonly TcpClient _tcp = new();
    private readonly object _writeGate = new();
    private NetworkStream? _stream;
    private CancellationTokenSource? _reading;
    private bool _closed;
    private RfbFramebuffer? _screen;
    private int _bytesPerPixel = 4;

    public string DesktopName { get; private set; } = "";
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>The decoded desktop, as <see cref="PixelFormats.Bgra32" /> rows of <c>Width</c> × <c>Height</c> pixels.</summary>
    public byte[] Framebuffer => _screen?.Pixels ?? Array.Empty<byte>();

    public event Action<int, int, int, int>? Updated;

    public event Action<string?>? Ended;

    public event Action<string>? RemoteCutText;

    public async Task ConnectAsync(string host, int port, string password, bool shared, bool lowColour,
        CancellationToken token)
    {
        await _tcp.ConnectAsync(host, port, token).ConfigureAwait(false);
        _stream = _tcp.GetStream();
        await HandshakeAsync(password, shared, token).ConfigureAwait(false);
        _bytesPerPixel = lowColour ? 2 : 4;
        // The pixel format and encodings must reach the server before the first update request.
        // Otherwise the first update could arrive in the server's own format or in an encoding
        // this client does not decode.
        await SendPixelFormatAsync(token).ConfigureAwait(false);
        await SendEncodingsAsync(token).ConfigureAwait(false);
        RequestUpdate(false);
        // The reader starts last because the handshake reads the same stream directly. A second
        // reader running during the handshake would take bytes the handshake expects.
        StartReading();
    }

    private async Task HandshakeAsync(string password, bool shared, CancellationToken token)
    {
        var banner = await ReadExactlyAsync(12, token).ConfigureAwait(false);
        if (!Encoding.ASCII.GetString(banner).StartsWith("RFB ", StringComparison.Ordinal))
            throw new IOException("A máquina respondeu, mas não fala VNC.");
        await WriteAsync(Encoding.ASCII.GetBytes("RFB 003.008\n"), token).ConfigureAwait(false);

        var typeCount = (await ReadExactlyAsync(1, token).ConfigureAwait(false))[0];
        if (typeCount == 0)
            throw new IOException(await ReadFailureAsync(token).ConfigureAwait(false));
        var types = await ReadExactlyAsync(typeCount, token).ConfigureAwait(false);

        // When the server offers both, None wins over VNC authentication, and then the stored
        // password is never used.
        if (Array.IndexOf(types, (byte)1) >= 0) // None
        {
            await WriteAsync([1], token).ConfigureAwait(false);
        }
        else if (Array.IndexOf(types, (byte)2) >= 0) // VNC authentication
        {
            await WriteAsync([2], token).ConfigureAwait(false);
            await AnswerChallengeAsync(password, token).ConfigureAwait(false);
        }
        else
        {
            throw new IOException("O servidor só oferece autenticação que ainda não suportamos (tipos " +
                                  string.Join(", ", types) + ").");
        }

        // A non-zero security result is followed by a reason string in 3.8. It is read as the
        // exception text.
        var result = BinaryPrimitives.ReadUInt32BigEndian(
            await ReadExactlyAsync(4, token).ConfigureAwait(false));
        if (result != 0)
            throw new IOException(await ReadFailureAsync(token).ConfigureAwait(false));

        await WriteAsync([(byte)(shared ? 1 : 0)], token).ConfigureAwait(false);
        await ReadServerInitAsync(token).ConfigureAwait(false);
    }

    private async Task AnswerChallengeAsync(string password, CancellationToken token)
    {
        // An empty password is refused before the challenge is read, so no key is built from
        // nothing.
        if (password.Length == 0)
            throw new IOException("O servidor pede palavra-passe e esta ligação não tem nenhuma guardada.");
        if (VncAuthentication.IsRefusedKey(password))
            throw new IOException(
                "Esta palavra-passe produz uma chave DES que o Windows recusa usar. Mude-a no servidor.");

        var challenge = await ReadExactlyAsync(VncAuthentication.ChallengeLength, token).ConfigureAwait(false);
        await WriteAsync(VncAuthentication.Respond(challenge, password), token).ConfigureAwait(false);
    }

    private async Task<string> ReadFailureAsync(CancellationToken token)
    {
        try
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(
                await ReadExactlyAsync(4, token).ConfigureAwait(false));
            // The reason is capped at 4096 bytes. Any failure while reading it falls back to a
            // fixed message, so the caller still gets an IOException.
            var reason = await ReadExactlyAsync((int)Math.Min(length, 4096), token).ConfigureAwait(false);
            return Encoding.UTF8.GetString(reason);
        }
        catch (Exception)
        {
            return "O servidor recusou a ligação sem dizer porquê.";
        }
    }

    private async Task ReadServerInitAsync(CancellationToken token)
    {
        // ServerInit is width(2), height(2), a 16-byte pixel format that is not used here, and a
        // four-byte name length: 24 bytes in all.
        var header = await ReadExactlyAsync(24, token).ConfigureAwait(false);
        Width = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(0, 2));
        Height = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2, 2));
        // The sizes are unsigned 16-bit, so only zero and anything above MaxDimension are
        // rejected. 8192 × 8192 × 4 bounds the framebuffer at 256 MiB.
        if (Width is <= 0 or > MaxDimension || Height is <= 0 or > MaxDimension)
            throw new IOException($"O servidor anunciou um ecrã de {Width}x{Height}, que não é credível.");

        var nameLength = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20, 4));
        var name = await ReadExactlyAsync(Math.Min(nameLength, 4096), token).ConfigureAwait(false);
        DesktopName = Encoding.UTF8.GetString(name);
        _screen = new RfbFramebuffer(Width, Height);
    }

    private Task SendPixelFormatAsync(CancellationToken token)
    {
        static void Write16(byte[] into, int offset, ushort value) =>
            BinaryPrimitives.WriteUInt16BigEndian(into.AsSpan(offset, 2), value);

        // The SetPixelFormat layout is type, three padding bytes, bpp, depth, big-endian flag,
        // true-colour flag, three 16-bit maxima, three shifts and three padding bytes.
        var message = new byte[20];
        message[0] = 0; // SetPixelFormat
        if (_bytesPerPixel == 2)
        {
            message[4] = 16;
            message[5] = 16; // depth
            Write16(message, 8, 31);
            Write16(message, 10, 63);
            Write16(message, 12, 31); // RGB 5‑6‑5
            // With shifts 11, 5 and 0 and maxima 31, 63 and 31, red sits in the top five bits and
            // blue in the bottom five.
            message[14] = 11;
            message[15] = 5;
            message[16] = 0; // red, green, blue shifts
        }
        else
        {
            message[4] = 32;
            message[5] = 24; // depth
            Write16(message, 8, 255);
            Write16(message, 10, 255);
            Write16(message, 12, 255);
            // With shifts 16, 8 and 0 in a little-endian 32-bit pixel, the wire bytes are B, G, R,
            // padding. Decode copies them straight across.
            message[14] = 16;
            message[15] = 8;
            message[16] = 0; // Windows' own Format32bppRgb layout
        }

        message[6] = 0;
        message[7] = 1; // little-endian, true colour
        return WriteAsync(message, token);
    }

    /// <summary>Hextile first, then CopyRect and Raw, then DesktopSize so a resized screen is followed.</summary>
    private Task SendEncodingsAsync(CancellationToken token)
    {
        // Encodings are listed in order of preference. DesktopSize is a pseudo-encoding that asks
        // the server to announce resizes.
        var encodings = new[] { EncodingHextile, EncodingCopyRect, EncodingRaw, EncodingDesktopSize };
        var message = new byte[4 + encodings.Length * 4];
        message[0] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2, 2), (ushort)encodings.Length);
        for (var i = 0; i < encodings.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4 + i * 4, 4), encodings[i]);
        return WriteAsync(message, token);
    }

    public void RequestUpdate(bool incremental)
    {
        var message = new byte[10];
        message[0] = 3;
        message[1] = (byte)(incremental ? 1 : 0);
        // The request always covers the whole desktop from (0,0), at the current Width and Height.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6, 2), (ushort)Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8, 2), (ushort)Height);
        Send(message);
    }

    public void SendPointer(int x, int y, int buttonMask)
    {
        var message = new byte[6];
        message[0] = 5;
        message[1] = (byte)buttonMask;
        // The clamp keeps coordinates on the screen. Math.Max keeps the upper bound at zero while
        // Width or Height is still 0 before ServerInit.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2, 2),
            (ushort)Math.Clamp(x, 0, Math.Max(Width - 1, 0)));
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4, 2),
            (ushort)Math.Clamp(y, 0, Math.Max(Height - 1, 0)));
        Send(message);
    }

    /// <summary>
    ///     Puts text on the remote clipboard (ClientCutText). Latin‑1 is the whole of what RFB 3.x defines here,
    ///     so anything beyond it is lost on the wire. Line endings are written the way most sessions expect: bare LF.
    /// </summary>
    public void SendCutText(string text)
    {
        // CRLF is replaced before lone CR. Doing it the other way round would turn each CRLF into
        // two line feeds.
        var payload = Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n").Replace('\r', '\n'));
        var message = new byte[8 + payload.Length];
        message[0] = 6;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4, 4), (uint)payload.Length);
        payload.CopyTo(message, 8);
        Send(message);
    }

    /// <summary>Sends a key press or release (KeyEvent) for a keysym.</summary>
    public void SendKey(uint keysym, bool down)
    {
        var message = new byte[8];
        message[0] = 4;
        message[1] = (byte)(down ? 1 : 0);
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
            }
            catch (Exception ex)
            {
                // A failed read or an unknown message ends the loop and reports its message. Ended
                // carries null only when the loop stops without an error.
                if (!_closed) Ended?.Invoke(ex.Message);
                return;
            }

            if (!_closed) Ended?.Invoke(null);
        }, token);
    }

    private async Task ReadUpdateAsync(CancellationToken token)
    {
        // This reads one padding byte and the rectangle count; the type byte was read by the loop.
        var header = await ReadExactlyAsync(3, token).ConfigureAwait(false);
        var count = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1, 2));

        // These start inverted so that an update with no drawn rectangles leaves right ≤ left and
        // raises no Updated. For example, rectangles (0,0,10,10) and (100,50,20,20) give one
        // Updated of (0,0,120,70).
        var left = Width;
        var top = Height;
        var right = 0;
        var bottom = 0;
        for (var i = 0; i < count; i++)
        {
            var rect = await ReadExactlyAsync(12, token).ConfigureAwait(false);
            var x = BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(0, 2));
            var y = BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(2, 2));
            var w = BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(4, 2));
            var h = BinaryPrimitives.ReadUInt16BigEndian(rect.AsSpan(6, 2));
            var encoding = BinaryPrimitives.ReadInt32BigEndian(rect.AsSpan(8, 4));

            switch (encoding)
            {
                // A desktop-size rectangle ends the update here. The remaining rectangles are not
                // read, no Updated is raised, and a full, non-incremental update of the new size
                // is requested instead.
                case EncodingDesktopSize:
                    Resize(w, h);
                    // RequestUpdate reads Width and Height, so Resize must run first for the
                    // request to cover the new screen.
                    RequestUpdate(false);
                    return;
                case EncodingRaw:
                    await _screen!.ReadRawAsync(_stream!, x, y, w, h, _bytesPerPixel, token).ConfigureAwait(false);
                    break;
                case EncodingCopyRect:
                    await _screen!.ReadCopyRectAsync(_stream!, x, y, w, h, token).ConfigureAwait(false);
                    break;
                case EncodingHextile:
                    await _screen!.ReadHextileAsync(_stream!, x, y, w, h, _bytesPerPixel, token)
                        .ConfigureAwait(false);
                    break;
                default:
                    throw new IOException($"O servidor usou uma codificação que não pedimos ({encoding}).");
            }

            left = Math.Min(left, x);
            top = Math.Min(top, y);
            right = Math.Max(right, x + w);
            bottom = Math.Max(bottom, y + h);
        }

        if (right > left && bottom > top)
            Updated?.Invoke(left, top, right - left, bottom - top);
        RequestUpdate(true);
    }

    /// <summary>A desktop-size update that does not make sense is ignored rather than trusted — it sizes a framebuffer.</summary>
    private void Resize(int width, int height)
    {
        if (width is <= 0 or > MaxDimension || height is <= 0 or > MaxDimension) return;
        Width = width;
        Height = height;
        _screen!.Resize(width, height);
    }

    /// <summary>A colour-map update is read and discarded: only true colour is requested, so there is no map to keep.</summary>
    private async Task SkipColourMapAsync(CancellationToken token)
    {
        // This reads padding, the first colour and the colour count. Each entry is three 16-bit
        // values, 6 bytes, and up to 65535 entries are skipped.
        var header = await ReadExactlyAsync(5, token).ConfigureAwait(false);
        var colours = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(3, 2));
        await ReadExactlyAsync(colours * 6, token).ConfigureAwait(false);
    }

    private async Task ReadCutTextAsync(CancellationToken token)
    {
        // This reads three padding bytes, then the 32-bit length; the message type was already
        // consumed by the loop.
        var header = await ReadExactlyAsync(7, token).ConfigureAwait(false);
        var total = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(3, 4));
        var length = (int)Math.Min(total, 1 << 20);
        var text = await ReadExactlyAsync(length, token).ConfigureAwait(false);
        // The text beyond 1 MiB is read and discarded in 64 KiB pieces so the stream stays aligned
        // on the next message. A 3 MiB text keeps 1 MiB and skips the other 2 MiB in 32 reads.
        for (var rest = total - (uint)length; rest > 0;)
        {
            var skip = (int)Math.Min(rest, 1 << 16);
            await ReadExactlyAsync(skip, token).ConfigureAwait(false);
            rest -= (uint)skip;
        }
        RemoteCutText?.Invoke(Encoding.Latin1.GetString(text));
    }

    private void Send(byte[] message)
    {
        // Writes before the stream exists or after disposal are dropped silently.
        if (_stream is null || _closed) return;
        try
        {
            lock (_writeGate) // writes must not interleave: a pointer update in the middle of a key strands the server
            {
                _stream.Write(message, 0, message.Length);
                _stream.Flush();
            }
        }
        catch (Exception)
        {
            // the receive loop will report a dead socket; nothing to do from here
        }
    }

    /// <summary>
    /// This takes no lock. It is only called from the ConnectAsync steps that run before the
    /// receive loop starts.
    /// </summary>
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
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream!.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
            if (n <= 0) throw new IOException("A ligação VNC terminou.");
            read += n;
        }
    }

    public void Dispose()
    {
        // _closed is set before the reader is cancelled and the stream is disposed. The receive
        // loop's failure from the closing socket then finds _closed already true and raises no
        // Ended for a disposal.
        _closed = true;
        _reading?.Cancel();
        try
        {
            _stream?.Dispose();
            _tcp.Dispose();
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
///     The desktop, kept as one buffer rather than as a window. Keeping the whole framebuffer is what makes CopyRect
///     correct: the source of the copy is generally <i>not</i> part of the rectangles that arrived with the same
///     update, so it has to be read back out of the buffer, and it has to still hold last frame's contents at the
///     moment the copy runs.
/// </summary>
public sealed class RfbFramebuffer
{
    /// <summary>Hextile's tile is always sixteen pixels; only the right and bottom edges are smaller.</summary>
    private const int TileSize = 16;

    private const byte SubRaw = 0x01;
    private const byte SubBackground = 0x02;
    private const byte SubForeground = 0x04;
    private const byte SubAnySubrects = 0x08;
    private const byte SubColoured = 0x10;

    /// <summary>
    /// These live outside the loop, so a tile that does not specify a background or foreground
    /// reuses the last one decoded.
    /// </summary>
    private byte[] _background = new byte[3];
    private byte[] _foreground = new byte[3];

    public RfbFramebuffer(int width, int height) => Resize(width, height);

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary><c>Width</c> × <c>Height</c> pixels, 4 bytes each, as <see cref="PixelFormats.Bgra32" />.</summary>
    public byte[] Pixels { get; private set; } = Array.Empty<byte>();

    public void Resize(int width, int height)
    {
        // A size below 1 is raised to 1. The new buffer starts zeroed, so earlier contents are not
        // kept across a resize.
        Width = Math.Max(width, 1);
        Height = Math.Max(height, 1);
        Pixels = new byte[Width * Height * 4];
    }

    /// <summary>Bytes one pixel occupies on the wire.</summary>
    public static int WireBytes(bool lowColour) => lowColour ? 2 : 4;

    /// <summary>Raw rectangles arrive row by row with no padding between them, so a bare read stream is exact.</summary>
    public async Task ReadRawAsync(Stream source, int x, int y, int width, int height, int wireBytes,
        CancellationToken token)
    {
        if (width <= 0 || height <= 0) return;
        var row = new byte[width * wireBytes];
        for (var line = 0; line < height; line++)
        {
            await ReadExactlyAsync(source, row, token).ConfigureAwait(false);
            for (var column = 0; column < width; column++)
            {
                Decode(row.AsSpan(column * wireBytes, wireBytes), wireBytes, out var blue, out var green, out var red);
                Put(x + column, y + line, blue, green, red);
            }
        }
    }

    /// <summary>
    ///     CopyRect is a move within the framebuffer. Overlapping rectangles are why the order of the rows is chosen:
    ///     copying the wrong way scrolls garbage down the screen.
    /// </summary>
    public async Task ReadCopyRectAsync(Stream source, int x, int y, int width, int height,
        CancellationToken token)
    {
        var header = new byte[4];
        await ReadExactlyAsync(source, header, token).ConfigureAwait(false);
        var sourceX = (header[0] << 8) | header[1];
        var sourceY = (header[2] << 8) | header[3];
        CopyRect(x, y, width, height, sourceX, sourceY);
    }

    public void CopyRect(int x, int y, int width, int height, int sourceX, int sourceY)
    {
        // Rows are copied bottom-up when the source lies above the destination, and top-down
        // otherwise. Each source row is then read before the copy overwrites it. Within a single
        // row, Array.Copy behaves as if the source were saved first, so horizontal overlap needs
        // no special order.
        var upward = sourceY < y;
        for (var line = 0; line < height; line++)
        {
            var source = upward ? height - 1 - line : line;
            var from = ((sourceY + source) * Width + sourceX) * 4;
            var to = ((y + source) * Width + x) * 4;
            // A row whose source or destination falls outside the buffer is skipped, not clamped,
            // so the rest of the rectangle still copies.
            if (from < 0 || to < 0 || from + width * 4 > Pixels.Length || to + width * 4 > Pixels.Length) continue;
            Array.Copy(Pixels, from, Pixels, to, width * 4);
        }
    }

    /// <summary>
    ///     Hextile cuts the rectangle into sixteen-pixel tiles. Each tile is either sent raw or is a background,
    ///     kept from the tile before unless it names a new one, with some subrectangles painted over it. A
    ///     subrectangle is a coloured pixel (when <c>SubColoured</c> is set) and then two bytes of position, the
    ///     second encoding ((width&#8201;-&#8201;1)&#8201;&lt;&lt;&#8201;4) | (height&#8201;-&#8201;1) with the x/y in the high and low nibbles of the first.
    /// </summary>
    public async Task ReadHextileAsync(Stream source, int x, int y, int width, int height, int wireBytes,
        CancellationToken token)
    {
        var pixel = new byte[wireBytes];
        var one = new byte[1];
        for (var tileY = 0; tileY < height; tileY += TileSize)
        {
            // The last row and column of tiles are cut to what remains. A height of 40 gives tiles
            // of 16, 16 and 8 rows.
            var tileHeight = Math.Min(TileSize, height - tileY);
            for (var tileX = 0; tileX < width; tileX += TileSize)
            {
                var tileWidth = Math.Min(TileSize, width - tileX);
                await ReadExactlyAsync(source, one, token).ConfigureAwait(false);
                var subencoding = one[0];

                // A raw tile ignores every other bit of its subencoding byte.
                if ((subencoding & SubRaw) != 0)
                {
                    await ReadRawAsync(source, x + tileX, y + tileY, tileWidth, tileHeight, wireBytes, token)
                        .ConfigureAwait(false);
                    continue;
                }

                if ((subencoding & SubBackground) != 0)
                {
                    await ReadExactlyAsync(source, pixel, token).ConfigureAwait(false);
                    Decode(pixel, wireBytes, out var blue, out var green, out var red);
                    _background = [blue, green, red];
                }

                if ((subencoding & SubForeground) != 0)
                {
                    await ReadExactlyAsync(source, pixel, token).ConfigureAwait(false);
                    Decode(pixel, wireBytes, out var blue, out var green, out var red);
                    _foreground = [blue, green, red];
                }

                // Every non-raw tile is first painted with the background, even one with no
                // subrectangles.
                Fill(x + tileX, y + tileY, tileWidth, tileHeight, _background[0], _background[1], _background[2]);

                if ((subencoding & SubAnySubrects) == 0) continue;

                await ReadExactlyAsync(source, one, token).ConfigureAwait(false);
                var count = one[0];
                var coloured = (subencoding & SubColoured) != 0;
                var position = new byte[2];
                for (var i = 0; i < count; i++)
                {
                    var blue = _foreground[0];
                    var green = _foreground[1];
                    var red = _foreground[2];
                    if (coloured)
                    {
                        await ReadExactlyAsync(source, pixel, token).ConfigureAwait(false);
                        Decode(pixel, wireBytes, out blue, out green, out red);
                    }

                    await ReadExactlyAsync(source, position, token).ConfigureAwait(false);
                    // For example, bytes 0x35, 0x70 give a subrectangle at (3,5), 8 wide and 1
                    // high, relative to the tile.
                    var sx = position[0] >> 4;
                    var sy = position[0] & 0x0F;
                    var w = (position[1] >> 4) + 1;
                    var h = (position[1] & 0x0F) + 1;
                    Fill(x + tileX + sx, y + tileY + sy, w, h, blue, green, red);
                }
            }
        }
    }

    public void Fill(int x, int y, int width, int height, byte blue, byte green, byte red)
    {
        for (var line = 0; line < height; line++)
            for (var column = 0; column < width; column++)
                Put(x + column, y + line, blue, green, red);
    }

    private void Put(int x, int y, byte blue, byte green, byte red)
    {
        // Pixels outside the buffer are dropped one by one, so a subrectangle that overhangs the
        // screen is clipped rather than rejected.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        var offset = (y * Width + x) * 4;
        Pixels[offset] = blue;
        Pixels[offset + 1] = green;
        Pixels[offset + 2] = red;
        // Alpha is always opaque, whatever the wire's padding byte held.
        Pixels[offset + 3] = 0xFF;
    }

    /// <summary>
    ///     Decodes one pixel to Bgra. For the 16-bit form these are the standard pixel format's own channel widths —
    ///     5 bits of red and blue, 6 of green — scaled by the maximum on each side so 0x1F reads back as 0xFF and not 0xF8.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> source, int wireBytes, out byte blue, out byte green, out byte red)
    {
        if (wireBytes == 4)
        {
            blue = source[0];
            green = source[1];
            red = source[2];
            return;
        }

        var pixel = (ushort)(source[0] | (source[1] << 8)); // little-endian, as the pixel format says
        // For example, 0xF800 decodes to red 255, green 0, blue 0, and a green field of 16 gives
        // 16 × 255 / 63 = 64.
        blue = (byte)((pixel & 0x1F) * 255 / 31);
        green = (byte)(((pixel >> 5) & 0x3F) * 255 / 63);
        red = (byte)(((pixel >> 11) & 0x1F) * 255 / 31);
    }

    private static async Task ReadExactlyAsync(Stream source, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await source.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
            if (n <= 0) throw new IOException("A ligação VNC terminou a meio de um rectângulo.");
            read += n;
        }
    }
}

/// <summary>
///     RFB's VNC authentication: the server sends a 16-byte challenge and the answer is the same challenge encrypted
///     with DES — as two separate 8-byte blocks, in ECB, with no padding and no chaining.
///     <para>
///         Two details are easy to miss, both of them historical quirks rather than anything this side could choose:
///         the key is the password truncated or zero-padded to 8 bytes, and each byte of that key has its <b>bits</b>
///         reversed. The password itself is ignored past eight characters.
///     </para>
///     <para>
///         Windows' DES refuses to use a handful of "weak" and "semi-weak" keys and throws
///         <see cref="System.Security.Cryptography.CryptographicException" />; <see cref="IsRefusedKey" /> lets the
///         caller say so plainly instead of surfacing that.
///     </para>
/// </summary>
public static class VncAuthentication
{
    public const int ChallengeLength = 16;

    /// <summary>The 16-byte answer to <paramref name="challenge" /> for <paramref name="password" />.</summary>
    public static byte[] Respond(ReadOnlySpan<byte> challenge, string password)
    {
        if (challenge.Length != ChallengeLength)
            throw new ArgumentException($"O desafio VNC tem de ter {ChallengeLength} bytes.", nameof(challenge));

        using var des = System.Security.Cryptography.DES.Create();
        des.Mode = System.Security.Cryptography.CipherMode.ECB;
        des.Padding = System.Security.Cryptography.PaddingMode.None;
        // Setting a weak or semi-weak key throws here. AnswerChallengeAsync checks IsRefusedKey
        // first so that case is reported by name.
        des.Key = BuildKey(password);

        using var encryptor = des.CreateEncryptor();
        var answer = new byte[ChallengeLength];
        // One TransformBlock over 16 bytes in ECB mode encrypts the two 8-byte halves
        // independently.
        encryptor.TransformBlock(challenge.ToArray(), 0, ChallengeLength, answer, 0);
        return answer;
    }

    /// <summary>The eight-byte DES key for a password: first eight bytes, each bit-reversed, zero-padded.</summary>
    public static byte[] BuildKey(string password)
    {
        var key = new byte[8];
        // Latin-1 maps one byte per character. Characters outside it are replaced before they
        // reach the key.
        var bytes = Encoding.Latin1.GetBytes(password ?? "");
        for (var i = 0; i < key.Length && i < bytes.Length; i++)
            key[i] = ReverseBits(bytes[i]);
        return key;
    }

    private static byte ReverseBits(byte value)
    {
        var reversed = 0;
        for (var bit = 0; bit < 8; bit++)
            reversed |= ((value >> bit) & 1) << (7 - bit);
        return (byte)reversed;
    }

    /// <summary>Whether Windows' DES will reject a key built this way.</summary>
    public static bool IsRefusedKey(string password)
    {
        var key = BuildKey(password);
        return System.Security.Cryptography.DES.IsWeakKey(key) || System.Security.Cryptography.DES.IsSemiWeakKey(key);
    }
}

/// <summary>
///     Windows keys to RFB keysyms. A KeySym names a <i>symbol</i> (<c>0x00DC</c> for &#220;), not the key that produced
///     it, which is why text is sent with <c>TextInput</c> while only these non-character keys go through
///     <c>KeyDown</c>/<c>KeyUp</c>.
/// </summary>
public static class VncKeys
{
    /// <summary>A Unicode character as a keysym: Latin-1 characters plain, everything else offset by 0x01000000.</summary>
    public static uint FromChar(char character) =>
        character >= 0x0100 ? 0x01000000u + character : character;

    /// <summary>The keysym for a key that does not type text, or null when it has none.</summary>
    public static uint? FromKey(System.Windows.Input.Key key) => key switch
    {
        System.Windows.Input.Key.Back => 0xFF08,
        System.Windows.Input.Key.Tab => 0xFF09,
        System.Windows.Input.Key.Enter => 0xFF0D,
        System.Windows.Input.Key.Escape => 0xFF1B,
        System.Windows.Input.Key.Delete => 0xFFFF,
        System.Windows.Input.Key.Insert => 0xFF63,
        System.Windows.Input.Key.Home => 0xFF50,
        System.Windows.Input.Key.End => 0xFF57,
        System.Windows.Input.Key.PageUp => 0xFF55,
        System.Windows.Input.Key.PageDown => 0xFF56,
        System.Windows.Input.Key.Left => 0xFF51,
        System.Windows.Input.Key.Up => 0xFF52,
        System.Windows.Input.Key.Right => 0xFF53,
        System.Windows.Input.Key.Down => 0xFF54,
        System.Windows.Input.Key.NumLock => 0xFF7F,
        System.Windows.Input.Key.CapsLock => 0xFFE5,
        System.Windows.Input.Key.Scroll => 0xFF14,
        System.Windows.Input.Key.Pause => 0xFF13,
        System.Windows.Input.Key.PrintScreen => 0xFF61,
        System.Windows.Input.Key.Apps => 0xFF67,
        System.Windows.Input.Key.LeftShift => 0xFFE1,
        System.Windows.Input.Key.RightShift => 0xFFE2,
        System.Windows.Input.Key.LeftCtrl => 0xFFE3,
        System.Windows.Input.Key.RightCtrl => 0xFFE4,
        System.Windows.Input.Key.LeftAlt => 0xFFE9,
        System.Windows.Input.Key.RightAlt => 0xFF7E,
        System.Windows.Input.Key.LWin => 0xFFEB,
        System.Windows.Input.Key.RWin => 0xFFEC,

        >= System.Windows.Input.Key.F1 and <= System.Windows.Input.Key.F12 =>
            0xFFBE + (uint)(key - System.Windows.Input.Key.F1),

        _ => null,
    };

    /// <summary>
    ///     RFB has no wheel message; the conventional mapping is a button‑4/button‑5 click for each notch, which is
    ///     what every VNC server expects from a client that lacks a native wheel.
    /// </summary>
    public static int WheelButton(int delta) => delta > 0 ? 0x08 : 0x10;

    /// <summary>
    /// Bit 0 is left, bit 1 middle and bit 2 right, the low bits of PointerEvent's button mask.
    /// </summary>
    public static int ButtonMask(System.Windows.Input.MouseButtonState left,
        System.Windows.Input.MouseButtonState middle, System.Windows.Input.MouseButtonState right)
    {
        var mask = 0;
        if (left == System.Windows.Input.MouseButtonState.Pressed) mask |= 0x01;
        if (middle == System.Windows.Input.MouseButtonState.Pressed) mask |= 0x02;
        if (right == System.Windows.Input.MouseButtonState.Pressed) mask |= 0x04;
        return mask;
    }
}
