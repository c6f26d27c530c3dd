/*
 * Runs a loopback HTTP proxy on a port chosen by the system. An accept loop gives each client its
 * own task, which reads the request head and resolves the host and port through the current
 * HostOverrideSet. The task then connects to the mapped target or the original host and relays
 * bytes both ways. CONNECT requests get a 200 reply and become a raw tunnel, while other requests
 * are rewritten to origin form. Each connect attempt, whether it succeeds or fails, is reported
 * through Connected, and DisposeAsync cancels a token shared by the loop, the timeouts and the
 * relays.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenveNex.Core.Web.Proxy;

/// <summary>
/// A loopback HTTP proxy that redirects connections to operator-chosen
/// targets: a TCP relay fixed at the overridden host and port, with TLS
/// still terminating at the real peer.
/// </summary>
public sealed class ResolverProxy : IAsyncDisposable
{
    /// <summary>
    /// This is the size limit on the request head that is handed to HeadReader.
    /// </summary>
    private const int MaxHeadBytes = 65_536;

    /// <summary>
    /// Head reads, outbound connects and post-close draining each get their own budget, layered on
    /// the stopping token through linked sources.
    /// </summary>
    private static readonly TimeSpan HeadTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The field is volatile because the setter may run on another thread. Each connection reads it
    /// once, so swapping the set affects only later requests.
    /// </summary>
    private volatile HostOverrideSet _overrides;
    private TcpListener? _listener;
    private Task? _acceptLoop;
    /// <summary>
    /// The value is 0 or 1 and is switched with Interlocked.Exchange, so the body of DisposeAsync
    /// runs once.
    /// </summary>
    private int _disposed;
    private readonly CancellationTokenSource _stopping = new();

    public ResolverProxy(HostOverrideSet overrides) => _overrides = overrides;

    /// <summary>0 before <see cref="Start"/>; the bound port afterwards.</summary>
    public int Port { get; private set; }

    public HostOverrideSet Overrides
    {
        get => _overrides;
        set => _overrides = value;
    }

    /// <summary>Fires once per connection; handlers run on the connection's task.</summary>
    public event Action<ProxyConnection>? Connected;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // A second call to Start is ignored once the proxy is listening.
        if (_listener is not null)
        {
            return;
        }
        // Port 0 asks the system for a free port, and binding to loopback keeps the listener
        // unreachable from other hosts.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The loop runs on the thread pool, so Start returns right after binding.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(listener, _stopping.Token));
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Cancelling first lets the pending accept end through OperationCanceledException, and
        // Stop also breaks that accept.
        await _stopping.CancelAsync().ConfigureAwait(false);
        _listener?.Stop();
        if (_acceptLoop is not null)
        {
            try
            {
                // Awaiting the loop ensures that no new connection is accepted after DisposeAsync
                // returns.
                await _acceptLoop.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Debug.WriteLine($"[mrd] proxy accept loop failed: {exception.Message}");
            }
        }
        _stopping.Dispose();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket error on a single accept is skipped unless shutdown caused it, so the
                // loop keeps serving.
                if (stopping.IsCancellationRequested)
                {
                    break;
                }
                continue;
            }
            // One client's slow or sick handshake must not stall accept.
            _ = Task.Run(() => HandleAsync(client, stopping), CancellationToken.None);
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken stopping)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var clientStream = client.GetStream();

                (byte[] Head, byte[] Body)? request;
                // The timeout covers only reading the head, so an idle client is dropped after 10
                // seconds while a long-lived tunnel afterwards is not.
                using (var headTimeout = CancellationTokenSource.CreateLinkedTokenSource(stopping))
                {
                    headTimeout.CancelAfter(HeadTimeout);
                    request = await HeadReader
                        .ReadAsync(clientStream, MaxHeadBytes, headTimeout.Token)
                        .ConfigureAwait(false);
                }
                // A null result from HeadReader ends the connection without any reply.
                if (request is null)
                {
                    return;
                }

                var head = HttpHead.Parse(request.Value.Head);
                if (head is null)
                {
                    await WriteAsync(clientStream,
                        "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n", stopping)
                        .ConfigureAwait(false);
                    return;
                }

                // The argument is the fallback port: 443 for CONNECT and 80 otherwise.
                var (host, port) = head.Authority(head.IsConnect ? 443 : 80);

                // Example: with a mapping from host A port 443 to host B port 8443, a CONNECT to
                // A:443 reaches B on port 8443 while the client's TLS still names A, and without a
                // mapping the target and port stay as requested.
                var mapping = _overrides.Resolve(host, port);
                var target = mapping?.Target ?? host;
                var targetPort = mapping?.Port ?? port;
                var overridden = mapping is not null;

                using var server = new TcpClient { NoDelay = true };
                try
                {
                    using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                    connectTimeout.CancelAfter(ConnectTimeout);
                    await server.ConnectAsync(target, targetPort, connectTimeout.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception connectFailure) when (!stopping.IsCancellationRequested)
                {
                    Raise(new ProxyConnection(host, port, target, targetPort, overridden,
                        Error: connectFailure.Message, RemoteAddress: null));
                    await WriteAsync(clientStream,
                        "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\n\r\n", stopping)
                        .ConfigureAwait(false);
                    return;
                }

                // An IPv4 peer reached over a dual-stack socket appears as an IPv4-mapped IPv6
                // address, so it is converted back to plain IPv4 for the event.
                var remote = (server.Client.RemoteEndPoint as IPEndPoint)?.Address;
                var remoteAddress = remote is null
                    ? null
                    : (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
                Raise(new ProxyConnection(host, port, target, targetPort, overridden,
                    Error: null, RemoteAddress: remoteAddress));

                var serverStream = server.GetStream();
                // The 200 is sent only after the upstream connect succeeds, so the client never
                // starts TLS toward a target that could not be reached.
                if (head.IsConnect)
                {
                    await WriteAsync(clientStream,
                        "HTTP/1.1 200 Connection Established\r\n\r\n", stopping)
                        .ConfigureAwait(false);
                }
                else
                {
                    // 3xx redirects are left to the client, whose
                    // resolution of the URL is overridden too.
                    await serverStream.WriteAsync(head.ToOriginForm(), stopping).ConfigureAwait(false);
                }
                // Bytes that HeadReader returned beyond the head are forwarded before relaying
                // starts, so nothing the client already sent is lost.
                if (request.Value.Body.Length > 0)
                {
                    await serverStream.WriteAsync(request.Value.Body, stopping).ConfigureAwait(false);
                }

                await PumpBothWaysAsync(client, server, stopping).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any failure, including cancellation at shutdown, ends only this connection, and
                // the using blocks close both sockets.
                System.Diagnostics.Debug.WriteLine($"[mrd] proxy connection failed: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Relays both directions. When either side hits end of stream the
    /// peer gets a half-close and the other direction keeps draining, so
    /// an ordinary refresh never resets a connection another reference
    /// still holds.
    /// </summary>
    private static async Task PumpBothWaysAsync(TcpClient client, TcpClient server, CancellationToken stopping)
    {
        // Cancelling this linked source stops both pumps without touching the proxy-wide token.
        using var finished = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        var upstream = PumpAsync(client, server, finished.Token);
        var downstream = PumpAsync(server, client, finished.Token);

        // The code waits for either direction to end, then at most DrainGrace for both. For
        // example, once the server closes, the client has 2 seconds to finish sending before both
        // pumps are cancelled.
        await Task.WhenAny(upstream, downstream).ConfigureAwait(false);
        try
        {
            await Task.WhenAll(upstream, downstream)
                .WaitAsync(DrainGrace, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            await finished.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// When copying ends for any reason, the receiving socket gets a send shutdown, so its peer
    /// sees end of stream for this direction only.
    /// </summary>
    private static async Task PumpAsync(TcpClient from, TcpClient to, CancellationToken cancellationToken)
    {
        try
        {
            await from.GetStream().CopyToAsync(to.GetStream(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Debug.WriteLine($"[mrd] proxy relay ended: {exception.Message}");
        }
        try
        {
            to.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Debug.WriteLine($"[mrd] proxy half-close failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Latin-1 maps each character of these ASCII status lines to one byte.
    /// </summary>
    private static Task WriteAsync(Stream stream, string text, CancellationToken cancellationToken) =>
        stream.WriteAsync(Encoding.Latin1.GetBytes(text), cancellationToken).AsTask();

    /// <summary>
    /// Observer exceptions are logged and swallowed, so a handler that throws cannot abort the
    /// connection.
    /// </summary>
    private void Raise(ProxyConnection connection)
    {
        try
        {
            Connected?.Invoke(connection);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Debug.WriteLine($"[mrd] proxy connect observer failed: {exception.Message}");
        }
    }
}
