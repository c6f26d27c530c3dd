using System.Net.Sockets;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// O cliente do serviço privilegiado. Só ele inicia uma instalação — a UI não guarda nada privilegiado:
/// ela só pede "instalar", e o processo root decide por conta própria.
/// </summary>
internal static class DaemonClient
{
    private const int ConnectTimeoutMs = 3000;

    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Pede ao serviço para baixar e instalar a release, e segue a instalação até o sinal verde.
    /// O <paramref name="signed"/> é o envelope como veio do servidor — o serviço é quem o confere, não a UI.
    /// </summary>
    public static async Task<ServiceResponse?> InstallAsync(
        SignedRelease signed, string channel, string installer, CancellationToken ct = default)
    {
        await using var stream = await ConnectAsync(ct).ConfigureAwait(false);
        if (stream is null) return null;

        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One three-minute deadline covers the whole exchange: request, acknowledgement,
            // package copy and final answer. An installer that runs longer is cancelled and
            // reported as null.
            linked.CancelAfter(AnswerTimeout);

            // O pedido: o envelope vai completo. Não um link (falsificável) — ele é a prova.
            var request = new ServiceRequest("instalar", signed.Entry, signed.Signature, channel);
            // The newline ends the request; the service reads one line per message.
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(ServiceProtocol.Line(request) + "\n"), linked.Token)
                .ConfigureAwait(false);

            // A confirmação vem já: "vou instalar" ou "não".
            var acknowledgement = ServiceProtocol.Read<ServiceResponse>(
                await DaemonRequestHandler.ReadLineAsync(stream, linked.Token).ConfigureAwait(false));
            if (acknowledgement is null) return null;
            // A refusal is returned as is so the caller can show the service's reason; the package
            // is never sent in that case.
            if (!acknowledgement.Ok) return acknowledgement;

            // O pacote segue pelo próprio soquete, lido do arquivo aberto por este processo.
            await using (var package = new FileStream(
                             installer, FileMode.Open, FileAccess.Read, FileShare.Read,
                             bufferSize: 80 * 1024, FileOptions.Asynchronous))
            {
                // The package bytes follow the request line on the same socket, and only after the
                // service has accepted.
                await package.CopyToAsync(stream, linked.Token).ConfigureAwait(false);
            }
            await stream.FlushAsync(linked.Token).ConfigureAwait(false);

            // O serviço só responde quando o instalador termina.
            var answer = ServiceProtocol.Read<ServiceResponse>(
                await DaemonRequestHandler.ReadLineAsync(stream, linked.Token).ConfigureAwait(false));
            return answer;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException
                                        or SocketException)
        {
            // The caller's own cancellation is also caught here, so it yields null instead of an
            // exception.
            UpdateLog.Write($"atualizações: o serviço não respondeu — {UpdateLog.Describe(ex)}");
            return null;
        }
    }

    /// <summary>O que o serviço registrou por último, caso o orquestrador tenha morrido no meio.</summary>
    public static async Task<InstallResult?> LastResultAsync(CancellationToken ct = default) =>
        (await AskAsync("resultado", ct).ConfigureAwait(false))?.Last;

    /// <summary>O estado do serviço.</summary>
    public static Task<ServiceResponse?> StateAsync(CancellationToken ct = default) =>
        AskAsync("estado", ct);

    /// <summary>
    /// Existe o <i>arquivo</i> do serviço, e existe o <i>soquete</i> dele — os dois, separados.
    /// </summary>
    public static (bool Installed, bool Responding) DaemonState() =>
        (File.Exists(MacSystem.Plist), File.Exists(ServiceProtocol.MacSocket));

    /// <summary>Se o arquivo do serviço existe; fora do macOS, sempre falso.</summary>
    public static bool? DaemonExists() =>
        OperatingSystem.IsMacOS() && DaemonState().Installed;

    private static async Task<ServiceResponse?> AskAsync(string question, CancellationToken ct)
    {
        await using var stream = await ConnectAsync(ct).ConfigureAwait(false);
        if (stream is null) return null;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));   // consulta é instantânea; instalar não

            await stream.WriteAsync(
                    System.Text.Encoding.UTF8.GetBytes(ServiceProtocol.Line(new ServiceRequest(question, null, null, null)) + "\n"),
                    timeout.Token)
                .ConfigureAwait(false);

            return ServiceProtocol.Read<ServiceResponse>(
                await DaemonRequestHandler.ReadLineAsync(stream, timeout.Token).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException
                                        or SocketException)
        {
            // Queries fail silently, without a log entry, unlike an installation.
            return null;
        }
    }

    /// <summary>
    /// Conecta ao soquete — mas antes confere <b>quem o controla</b>: o soquete e a pasta do serviço
    /// têm de pertencer ao root. Fora do macOS não há serviço.
    /// </summary>
    private static async Task<Stream?> ConnectAsync(CancellationToken ct)
    {
        var socketPath = ServiceProtocol.MacSocket;
        if (!OperatingSystem.IsMacOS() || !File.Exists(socketPath)) return null;
        var sock = MacSystem.OwnerOf(socketPath);
        var ident = MacSystem.OwnerOf(ServiceProtocol.MacFolder);
        // Both the socket and the service folder must report owner 0 (root); any other value
        // refuses the connection, and callers treat the resulting null like an absent service.
        if (sock is not 0 || ident is not 0)
        {
            return null;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ConnectTimeoutMs);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), timeout.Token).ConfigureAwait(false);
            // The stream owns the socket, so disposing it in the callers closes the connection.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            // Here no stream owns the socket yet, so it must be disposed by hand.
            socket.Dispose();
            return null;
        }
    }
}
