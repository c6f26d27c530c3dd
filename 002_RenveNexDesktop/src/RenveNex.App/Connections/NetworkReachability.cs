using System.Net.Sockets;

namespace RenveNex.App.Connections;

public sealed record Reachability(bool Reachable, string Detail);

// Whether something is listening on a host and port.
public static class NetworkReachability
{
    public static async Task<Reachability> CanReachAsync(string host, int port, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(host))
            return new Reachability(false, "Nenhum endereço configurado.");

        using var client = new TcpClient();
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            await client.ConnectAsync(host, port, cancellation.Token);
            return new Reachability(true, "");
        }
        catch (OperationCanceledException)
        {
            return new Reachability(false, $"A ligação expirou após {timeout.TotalSeconds:0} segundos.");
        }
        catch (SocketException ex)
        {
            return new Reachability(false, Describe(ex));
        }
        catch (Exception ex)
        {
            return new Reachability(false, ex.Message);
        }
    }

    // Most common socket failures in words the person can act on. Anything
    // that is not one of these keeps its own text.
    private static string Describe(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "Nada está à escuta nessa porta.",
        SocketError.HostNotFound => "Não foi possível resolver o endereço.",
        SocketError.TimedOut => "A ligação expirou.",
        SocketError.NetworkUnreachable => "A rede está inacessível.",
        SocketError.HostUnreachable => "O servidor está inacessível.",
        _ => ex.Message,
    };
}
