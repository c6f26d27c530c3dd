/*
 * Runs a ResolverProxy on loopback with one rule that sends "*.intranet.test" to a local
 * TcpListener acting as the origin. The tests speak raw HTTP over TCP to both sides. In each test,
 * ServeOnceAsync first waits for one origin connection, then AskAsync sends a request through the
 * proxy and reads until the proxy closes. The proxy's Connected events are queued, so tests can
 * check the host, port, endpoint and error it reported. DisposeAsync stops the proxy before the
 * origin.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenveNex.Core.Model;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;

namespace RenveNex.Tests.Core;

public sealed class ResolverProxyTests : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port. The rule is then built with the port actually
    /// given.
    /// </summary>
    private readonly TcpListener _origin = new(IPAddress.Loopback, 0);
    private readonly ResolverProxy _proxy;
    private readonly ConcurrentQueue<ProxyConnection> _events = new();

    public ResolverProxyTests()
    {
        // The listener must be started before LocalEndpoint is read, since the chosen port is only
        // known once it listens.
        _origin.Start();
        _proxy = new ResolverProxy(Rules(((IPEndPoint)_origin.LocalEndpoint).Port));
        // Subscribing before Start means no connection can go unreported. A concurrent queue is
        // used because the proxy may raise Connected off the test's thread.
        _proxy.Connected += _events.Enqueue;
        _proxy.Start();
    }

    public async ValueTask DisposeAsync()
    {
        await _proxy.DisposeAsync();
        _origin.Stop();
    }

    private static HostOverrideSet Rules(int port) =>
        new([new HostOverride { Pattern = "*.intranet.test", Target = "127.0.0.1", Port = port }]);

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    /// <summary>Sends <paramref name="request"/> through the proxy and returns all it answers.</summary>
    private async Task<string> AskAsync(string request, Func<Stream, Task>? afterHead = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _proxy.Port, Token);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request), Token);
        if (afterHead is not null) await afterHead(stream);
        // ReadToEndAsync returns only when the proxy closes the connection, so each exchange must
        // end in a close.
        return await new StreamReader(stream).ReadToEndAsync(Token);
    }

    /// <summary>The origin server: takes one connection, reads the head, answers and closes.</summary>
    private async Task<string> ServeOnceAsync(Func<string, string> answer)
    {
        using var server = await _origin.AcceptTcpClientAsync(Token);
        var stream = server.GetStream();
        var received = new StringBuilder();
        var buffer = new byte[4096];
        // Reads until the blank line that ends the head. Any body is left unread.
        while (!received.ToString().Contains("\r\n\r\n"))
            received.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer, Token)));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(answer(received.ToString())), Token);
        return received.ToString();
    }

    [Fact]
    public async Task A_GET_goes_to_the_override_in_origin_form_without_proxy_headers()
    {
        // The server task is started before the request, so the origin is accepting when the proxy
        // dials it.
        var origin = ServeOnceAsync(_ => "HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");

        var answer = await AskAsync("GET http://app.intranet.test/painel?x=1 HTTP/1.1\r\nHost: app.intranet.test\r\n"
            + "Proxy-Connection: keep-alive\r\n\r\n");

        Assert.EndsWith("\r\n\r\nok", answer);
        // The absolute URL became origin form, Proxy-Connection was dropped, and Host was kept.
        Assert.Equal("GET /painel?x=1 HTTP/1.1\r\nHost: app.intranet.test\r\n\r\n", await origin);
        var connection = Assert.Single(_events);
        // Port 80 comes from the http URL's default. Endpoint is the rule's target with the
        // origin's real port.
        Assert.Equal(("app.intranet.test", 80, true, $"127.0.0.1:{((IPEndPoint)_origin.LocalEndpoint).Port}"),
            (connection.Host, connection.Port, connection.Overridden, connection.Endpoint));
    }

    [Fact]
    public async Task A_CONNECT_is_answered_then_relayed_both_ways()
    {
        var origin = ServeOnceAsync(received => received.StartsWith("ping") ? "pong" : "?");

        // "ping" goes out after the CONNECT head. Its trailing blank line is what ends the
        // origin's head loop.
        var answer = await AskAsync("CONNECT app.intranet.test:443 HTTP/1.1\r\nHost: app.intranet.test:443\r\n\r\n",
            stream => stream.WriteAsync("ping\r\n\r\n"u8.ToArray(), Token).AsTask());

        // The proxy's own 200 comes first, followed by the origin's "pong" relayed through the
        // tunnel.
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\npong", answer);
        Assert.Equal(443, Assert.Single(_events).Port);
        await origin;
    }

    [Fact]
    public async Task Garbage_gets_400_and_a_refused_target_gets_502_with_the_error()
    {
        // A line that is not an HTTP request gets a 400 and raises no Connected event.
        Assert.StartsWith("HTTP/1.1 400 ", await AskAsync("olá mundo\r\n\r\n"));
        Assert.Empty(_events);

        // With the origin stopped, the proxy's dial is refused. The event still fires, matched to
        // the rule, with no remote address and an error text.
        _origin.Stop();
        Assert.StartsWith("HTTP/1.1 502 ", await AskAsync("GET / HTTP/1.1\r\nHost: app.intranet.test\r\n\r\n"));
        var connection = Assert.Single(_events);
        Assert.True(connection is { Overridden: true, RemoteAddress: null, Error.Length: > 0 });
    }
}
