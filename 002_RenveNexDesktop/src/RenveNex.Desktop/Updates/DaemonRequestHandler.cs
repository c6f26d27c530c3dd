/*
 * Serves one connection to the service by reading one request line and answering with one response
 * line. State and Result report the installation's last outcome, and State also reports any
 * version being installed. Install runs in three steps: DaemonInstallation must accept the
 * request, an acknowledgement is sent, and the package bytes that follow on the same stream go to
 * ReceiveAsync, whose answer is the final line. I/O, cancellation and access errors are logged
 * against the caller's pid, and the connection simply ends.
 */
using System.Text;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// Uma ligação ao serviço: uma linha de pedido e a resposta. Em «instalar», a confirmação, os
/// bytes do pacote e a resposta final (<see cref="ServiceProtocol"/>).
/// </summary>
internal static class DaemonRequestHandler
{
    public static async Task HandleAsync(Stream stream, int pid, int user, DaemonInstallation installation,
        CancellationToken stop)
    {
        try
        {
            var request = ServiceProtocol.Read<ServiceRequest>(await ReadLineAsync(stream, stop).ConfigureAwait(false));
            // When Read yields null, the switch falls to the default case and the client gets the
            // unknown-request answer.
            switch (request?.Request)
            {
                case ServiceProtocol.State:
                    await AnswerAsync(stream, new ServiceResponse(true, Last: installation.Last,
                        Installing: installation.Installing), stop).ConfigureAwait(false);
                    break;
                case ServiceProtocol.Result:
                    await AnswerAsync(stream, new ServiceResponse(true, Last: installation.Last), stop).ConfigureAwait(false);
                    break;
                case ServiceProtocol.Install:
                    if (installation.Accept(request, out var entry) is { } refusal)
                    {
                        await AnswerAsync(stream, new ServiceResponse(false, refusal), stop).ConfigureAwait(false);
                        break;
                    }
                    // Accept has already reserved Installing. If the acknowledgement can't be
                    // written, the reservation is released before rethrowing, so later requests
                    // aren't refused as busy.
                    try { await AnswerAsync(stream, new ServiceResponse(true), stop).ConfigureAwait(false); }
                    catch { installation.Installing = null; throw; }
                    // The package is read from the same stream right after the request line, which
                    // is why ReadLineAsync must stop exactly at the newline.
                    var answer = await installation.ReceiveAsync(entry!, stream, pid, user, stop).ConfigureAwait(false);
                    await AnswerAsync(stream, answer, stop).ConfigureAwait(false);
                    break;
                default:
                    await AnswerAsync(stream, new ServiceResponse(false, "Pedido desconhecido."), stop).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            UpdateLog.Write("serviço: o pedido do processo " + pid + " não terminou — " + UpdateLog.Describe(ex));
        }
    }

    /// <summary>
    /// Uma linha, sem o <c>\n</c>, lida byte a byte para não tirar da ligação o que vem depois
    /// dela. Vazia no fim da ligação; cortada em <see cref="ServiceProtocol.MaximumRequest"/>.
    /// </summary>
    public static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var line = new MemoryStream();
        var one = new byte[1];
        // The loop stops at MaximumRequest bytes, at end of stream (ReadAsync returns 0) or at a
        // newline, which is consumed but not stored. The bytes are decoded together, so multi-byte
        // UTF-8 characters stay whole.
        while (line.Length < ServiceProtocol.MaximumRequest
               && await stream.ReadAsync(one, ct).ConfigureAwait(false) == 1 && one[0] != (byte)'\n')
            line.WriteByte(one[0]);
        // GetBuffer returns the internal array, which can be longer than the data, so only Length
        // bytes are decoded.
        return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
    }

    /// <summary>
    /// Each response is one line ending in a newline, the same framing ReadLineAsync uses for
    /// requests.
    /// </summary>
    private static Task AnswerAsync(Stream stream, ServiceResponse response, CancellationToken ct) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(ServiceProtocol.Line(response) + "\n"), ct).AsTask();
}
