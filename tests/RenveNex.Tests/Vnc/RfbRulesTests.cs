/*
 * Tests `RfbClient`'s handshake, authentication and update decoding against a scripted server. In
 * each test, `Connect` opens a loopback listener, accepts exactly one connection and runs the
 * test's script on it. It then connects an `RfbClient` and returns the client, the server task and
 * any connection error, instead of throwing. The scripts write raw protocol bytes and read the
 * client's replies with `Read`, so they also assert what the client sent. Tests await the server
 * task so that assertion failures inside a script fail the test.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using RenveNex.Desktop.Connections.Vnc;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Vnc;

/// <summary>The RFB client against a scripted server on a loopback port.</summary>
public sealed class RfbRulesTests
{
    /// <summary>
    /// Every socket operation and server task is tied to the test's cancellation token.
    /// </summary>
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    /// <summary>Runs <paramref name="script"/> as the server of one connection and connects an RfbClient to it.</summary>
    private static async Task<(RfbClient Client, Task Server, Exception? Error)> Connect(
        Func<NetworkStream, Task> script, string password = "segredo1")
    {
        // Port 0 gets a free loopback port; the listener is stopped once the single client is
        // accepted.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            var socket = await listener.AcceptTcpClientAsync(Token); // left open: a test may go on writing
            listener.Stop();
            await script(socket.GetStream());
        }, Token);
        var client = new RfbClient();
        try
        {
            // A handshake failure is caught and returned as `Error`, so refusal tests can assert
            // its message while the script keeps running.
            await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, password, true, false, Token);
            return (client, server, null);
        }
        catch (Exception ex) { return (client, server, ex); }
    }

    private static async Task<byte[]> Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        // `ReadExactlyAsync` waits for all `count` bytes, so a client that sends too few stalls
        // the script and a short stream throws.
        await stream.ReadExactlyAsync(buffer, Token);
        return buffer;
    }

    private static byte[] Failure(string reason)
    {
        var text = System.Text.Encoding.UTF8.GetBytes(reason);
        var message = new byte[4 + text.Length];
        // Length-prefixed text: «Authentication failure» is 22 UTF-8 bytes, giving a 26-byte
        // message that starts 0, 0, 0, 22.
        BinaryPrimitives.WriteUInt32BigEndian(message, (uint)text.Length);
        text.CopyTo(message, 4);
        return message;
    }

    /// <summary>ServerInit for a 32x16 screen named "t".</summary>
    private static readonly byte[] ServerInit = [0, 32, 0, 16, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0, 0, 0, 0, 1, (byte)'t'];

    [Theory]
    [InlineData("SSH-2.0-OpenSSH\n", new byte[0], "A máquina respondeu, mas não fala VNC.")]
    [InlineData("RFB 003.008\n", new byte[] { 0 }, "Demasiadas ligações")]
    [InlineData("RFB 003.008\n", new byte[] { 2, 16, 19 }, "O servidor só oferece autenticação que ainda não suportamos (tipos 16, 19).")]
    public async Task Refusals_in_the_handshake_say_why(string banner, byte[] security, string expected)
    {
        var (_, server, error) = await Connect(async stream =>
        {
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(banner), Token);
            // A non-VNC banner needs no further steps; the client must give up after reading it.
            if (security.Length == 0) return;
            // For a 3.8 server, the client answers with the same version string.
            Assert.Equal("RFB 003.008\n", System.Text.Encoding.ASCII.GetString(await Read(stream, 12)));
            await stream.WriteAsync(security, Token);
            // When the security list is empty, a length-prefixed reason follows, and that text
            // becomes the client's error message.
            if (security[0] == 0) await stream.WriteAsync(Failure("Demasiadas ligações"), Token);
            await Task.Delay(200, Token);
        });
        await server;
        Assert.Equal(expected, Assert.IsType<IOException>(error).Message);
    }

    [Fact]
    public async Task Vnc_authentication_answers_the_challenge_with_des_of_the_bit_reversed_password()
    {
        byte[] challenge = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];
        byte[]? answer = null;
        var (_, server, error) = await Connect(async stream =>
        {
            await stream.WriteAsync("RFB 003.008\n"u8.ToArray(), Token);
            await Read(stream, 12);
            await stream.WriteAsync(new byte[] { 1, 2 }, Token);
            // Of the offered types, the client picks VNC authentication.
            Assert.Equal(2, (await Read(stream, 1))[0]);
            await stream.WriteAsync(challenge, Token);
            answer = await Read(stream, 16);
            await stream.WriteAsync(new byte[] { 0, 0, 0, 1 }, Token);
            await stream.WriteAsync(Failure("Authentication failure"), Token);
        }, "segredo1-the rest is ignored");
        await server;
        // openssl enc -des-ecb -nopad -K cea6e64ea626f68c (the bits of each byte of "segredo1" reversed)
        Assert.Equal(Convert.FromHexString("fe849922b8163d541a8b5a6f19d6fd5a"), answer);
        // The server's failure reason reaches the caller unchanged as the exception message.
        Assert.Equal("Authentication failure", error?.Message);
    }

    /// <summary>
    /// The timeout stops a client stuck waiting for a security list that a 3.3 server never sends.
    /// </summary>
    [Fact(Timeout = 10_000)]
    public async Task A_version_3_3_server_chooses_the_security_itself_and_is_answered_in_3_3()
    {
        var (client, server, error) = await Connect(async stream =>
        {
            await stream.WriteAsync("RFB 003.003\n"u8.ToArray(), Token);
            // The client falls back to 3.3 to match the server.
            Assert.Equal("RFB 003.003\n", System.Text.Encoding.ASCII.GetString(await Read(stream, 12)));
            await stream.WriteAsync(new byte[] { 0, 0, 0, 2 }, Token);     // VNC authentication, no list to choose from
            // This challenge's content does not matter here; the 16-byte answer is read and
            // dropped, and success follows.
            await stream.WriteAsync(new byte[16], Token);
            await Read(stream, 16);
            await stream.WriteAsync(new byte[] { 0, 0, 0, 0 }, Token);
            // The one byte read here is the client's init message; `ServerInit` comes after it.
            await Read(stream, 1);
            await stream.WriteAsync(ServerInit, Token);
        });
        await server;
        Assert.Null(error);
        Assert.Equal(("t", 32, 16), (client.DesktopName, client.Width, client.Height));
        client.Dispose();
    }

    [Fact]
    public async Task Without_authentication_it_asks_for_its_pixel_format_and_encodings_and_decodes_them()
    {
        byte[] format = [], encodings = [], request = [];
        var (client, server, error) = await Connect(async stream =>
        {
            await stream.WriteAsync("RFB 003.008\n"u8.ToArray(), Token);
            await Read(stream, 12);
            await stream.WriteAsync(new byte[] { 2, 2, 1 }, Token);           // VNC auth and None: None is taken
            Assert.Equal(1, (await Read(stream, 1))[0]);
            await stream.WriteAsync(new byte[] { 0, 0, 0, 0 }, Token);
            Assert.Equal(1, (await Read(stream, 1))[0]);                     // shared
            await stream.WriteAsync(ServerInit, Token);
            format = await Read(stream, 20);
            // The client announces its encodings in this 4-byte header; `head[3]` holds their
            // count, and each takes 4 bytes, so 16 bytes are read here.
            var head = await Read(stream, 4);
            encodings = await Read(stream, 4 * head[3]);
            request = await Read(stream, 10);
        });
        Assert.Null(error);
        // The server task completes only after it has read every message the client sends after
        // init, so awaiting it proves they were sent.
        await server;
        Assert.Equal(32, format[4]);                       // 32 bits a pixel, depth 24, little-endian true colour
        Assert.Equal([24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0], format[5..17]);
        Assert.Equal([0, 0, 0, 5, 0, 0, 0, 1, 0, 0, 0, 0, 0xff, 0xff, 0xff, 0x21], encodings); // Hextile, CopyRect, Raw, DesktopSize
        // The first update request covers the whole 32x16 screen that `ServerInit` announced.
        Assert.Equal([3, 0, 0, 0, 0, 0, 0, 32, 0, 16], request);
        Assert.Equal(("t", 32, 16), (client.DesktopName, client.Width, client.Height));
        client.Dispose();
    }

    [Fact]
    public async Task Updates_decode_raw_copyrect_and_hextile_and_an_unrequested_encoding_ends_the_session()
    {
        NetworkStream? wire = null;
        var (client, server, error) = await Connect(async stream =>
        {
            await stream.WriteAsync("RFB 003.008\n"u8.ToArray(), Token);
            await Read(stream, 12);
            await stream.WriteAsync(new byte[] { 1, 1, 0, 0, 0, 0 }, Token);
            await Read(stream, 1);
            await stream.WriteAsync(ServerInit, Token);
            // These are the same client messages as in the previous test, sized 20, 4, 16 and 10
            // bytes. After them, the open stream is kept for the test to write updates on.
            await Read(stream, 20 + 4 + 16 + 10);
            wire = stream;
        });
        Assert.Null(error);
        await server;
        var updates = new List<(int, int, int, int)>();
        var ended = new TaskCompletionSource<string?>();
        // The events come from the client's reading thread, so the list is locked while `Ui.Until`
        // polls its count.
        client.Updated += (x, y, w, h) => { lock (updates) updates.Add((x, y, w, h)); };
        client.Ended += reason => ended.TrySetResult(reason);

        byte[] Rect(int x, int y, int w, int h, int encoding)
        {
            var r = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(0), (ushort)x);
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), (ushort)y);
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(4), (ushort)w);
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(6), (ushort)h);
            BinaryPrimitives.WriteInt32BigEndian(r.AsSpan(8), encoding);
            return r;
        }
        var update = new List<byte> { 0, 0, 0, 3 };
        update.AddRange(Rect(0, 0, 2, 1, 0));                       // raw: two BGRx pixels
        update.AddRange([10, 20, 30, 0, 40, 50, 60, 0]);
        update.AddRange(Rect(16, 0, 16, 16, 5));                     // hextile: red background, one blue 2x3 subrect at (4,5)
        update.AddRange([2 | 4 | 8, 0, 0, 200, 0, 255, 0, 0, 0, 1, 0x45, 0x12]);
        update.AddRange(Rect(0, 8, 2, 1, 1));                        // copyrect of the raw pixels
        update.AddRange([0, 0, 0, 0]);
        await wire!.WriteAsync(update.ToArray(), Token);

        // The framebuffer is 32 pixels wide at 4 bytes a pixel; `Pixel(1, 8)` reads bytes 1028 to
        // 1031, since (8 × 32 + 1) × 4 = 1028.
        byte[] Pixel(int x, int y) => client.Framebuffer.AsSpan((y * 32 + x) * 4, 4).ToArray();
        await Ui.Until(() => updates.Count > 0, 2);
        // The three rectangles produce a single `Updated` event covering the whole screen.
        Assert.Equal([(0, 0, 32, 16)], updates);
        // The raw BGRx pixel keeps its byte order, and the fourth byte is set to 255.
        Assert.Equal([40, 50, 60, 255], Pixel(1, 0));
        // Row 8 holds a copy of the raw pixels at (0, 0).
        Assert.Equal([40, 50, 60, 255], Pixel(1, 8));
        Assert.Equal([0, 0, 200, 255], Pixel(16, 0));
        // The tile starts at x 16, so the 2x3 subrect at (4, 5) covers x 20 to 21 and y 5 to 7.
        // Pixel (21, 7) is its bottom-right corner, and (22, 7) just outside it keeps the
        // background.
        Assert.Equal([255, 0, 0, 255], Pixel(21, 7));
        Assert.Equal([0, 0, 200, 255], Pixel(22, 7));

        // Encoding 7 was not in the client's list, so the session must end with a reason that
        // names it.
        await wire.WriteAsync(new byte[] { 0, 0, 0, 1 }.Concat(Rect(0, 0, 1, 1, 7)).ToArray(), Token);
        Assert.Equal("O servidor usou uma codificação que não pedimos (7).", await ended.Task.WaitAsync(TimeSpan.FromSeconds(5), Token));
        client.Dispose();
    }
}
