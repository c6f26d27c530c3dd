/*
 * Listens on a Unix domain socket at the given path and passes each accepted connection to
 * DaemonRequestHandler with the peer's pid and user id, both read from the connection before any
 * request is handled. ServeAsync owns the listener and a semaphore that caps concurrent handlers
 * at three. Each handler runs on the thread pool and frees its slot when it ends. The socket file
 * is deleted before binding and again when ServeAsync exits.
 */
using System.ComponentModel;
using System.Net.Sockets;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// The service's Unix domain socket. Every connection is tied to the process and the user on
/// the other end before a request is read, and only a few are handled at once.
/// </summary>
internal static class SocketServer
{
    const int AtOnce = 3;

    public static async Task ServeAsync(DaemonInstallation installation, string path, CancellationToken stop,
        Func<Socket, int>? clientPid = null, Func<Socket, int>? userOf = null)
    {
        clientPid ??= MacSystem.ClientProcess;
        userOf ??= MacSystem.UserOf;
        // A socket file left at the path would make Bind fail.
        if (File.Exists(path)) File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        // Any user's client may connect; who it is comes from the connection itself.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.OtherWrite | UnixFileMode.OtherRead
                | UnixFileMode.GroupWrite | UnixFileMode.GroupRead
                | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        listener.Listen(8);
        using var slots = new SemaphoreSlim(AtOnce);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var connection = await listener.AcceptAsync(stop).ConfigureAwait(false);
                try
                {
                    // The slot is taken after accepting, so while three handlers run the loop
                    // stops accepting and new clients queue in the backlog of 8.
                    await slots.WaitAsync(stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // No handler owns this connection yet, so it is closed here before the
                    // cancellation propagates.
                    connection.Dispose();
                    throw;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await HandleAsync(connection, installation, clientPid, userOf, stop).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Released even if handling throws, so a failing client cannot permanently
                        // hold one of the three slots.
                        slots.Release();
                    }
                }, CancellationToken.None);
            }
        }
        finally
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    static async Task HandleAsync(Socket connection, DaemonInstallation installation, Func<Socket, int> clientPid,
        Func<Socket, int> userOf, CancellationToken stop)
    {
        // ownsSocket: true makes disposing the stream close the connection, including on the early
        // return below.
        var stream = new NetworkStream(connection, ownsSocket: true);
        await using var _ = stream.ConfigureAwait(false);
        int pid, user;
        try
        {
            pid = clientPid(connection);
            user = userOf(connection);
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException or Win32Exception)
        {
            // Without a pid and user the request cannot be tied to a client, so the connection is
            // closed unanswered.
            UpdateLog.Write("serviço: ligação sem cliente — " + UpdateLog.Describe(ex));
            return;
        }
        await DaemonRequestHandler.HandleAsync(stream, pid, user, installation, stop).ConfigureAwait(false);
    }
}
