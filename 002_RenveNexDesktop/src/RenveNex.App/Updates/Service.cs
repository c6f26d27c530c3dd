using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using RenveNex.Core.Updates;
namespace RenveNex.App.Updates;
/// <summary>Como foi aberta — a resposta ao «instalar» deve dizer o que o executável abriu.</summary>
public static class LaunchSource
{
    public const string ServiceArgument = "--aberta-pelo-servico";
    public const string ScriptArgument = "--aberta-pelo-script";
    public const string RestartArgument = "--reiniciada";

    /// <summary>
    /// A própria cópia não se lê — o serviço diz se a abriu.
    /// </summary>
    public static Launcher From(IEnumerable<string>? args)
    {
        var list = args?.ToList() ?? [];
        if (list.Contains(ServiceArgument, StringComparer.Ordinal))
            return Launcher.Service;
        if (list.Contains(ScriptArgument, StringComparer.Ordinal))
            return Launcher.Script;
        // «Depois… reiniciei, e ele voltou a mostrar o aviso» — o serviço a deixa
        // manifestada, e sem ela a IPC diria "por uma pessoa" da própria cópia
        // que terminou a instalação.
        if (list.Contains(RestartArgument, StringComparer.Ordinal))
            return Launcher.Restart;
        return Launcher.Person;
    }

    public static string Text(Launcher launcher) => launcher switch
    {
        Launcher.Service => "pelo serviço, no fim de uma instalação",
        Launcher.Script => "pelo script de instalação, no fim de uma instalação",
        // O serviço deixa a cópia nova com o termo, para passar a instalação à
        // anterior. Tem de distinguir-se da pessoa.
        Launcher.Restart => "pela cópia anterior, para passar à versão instalada",
        _ => "pela pessoa",
    };
}
/// <summary>
/// Fala com o serviço que instala as atualizações.
/// </summary>
internal static class ServiceClient
{
    /// <summary>
    /// Quanto esperar pelo serviço durante uma instalação.
    /// </summary>
    /// <remarks>
    /// A própria instalação tem de passar por cima disto. O instalador para o
    /// serviço, e o pipe deixa de o
    /// ter; a tolerância da consulta a falhas não distingue «a instalar» de «não
    /// há serviço». Um prazo curto faz a instalação falhar por uma razão
    /// que não a desta — o alerta «não consegui contactar o serviço» aparece a
    /// quem não errou em nada. Dar o tempo de uma instalação é o inverso do
    /// engano: faz-se a instalação de que se precisou.
    /// </remarks>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(3);

    private const int ConnectTimeoutMs = 3000;

    public static async Task<ServiceResponse?> InstallAsync(
        SignedRelease signed, string channel, string installer,
        CancellationToken ct = default)
    {
        using var pipe = await ConnectAsync(ct).ConfigureAwait(false);
        if (pipe is null)
            return null;

        // A linha do pedido e só depois o instalador. As duas vias da IPC
        // trazem o que trazem em texto; só o instalador, grande, vai em
        // binário — que são ~100 MB de assinaturas e `Convert` a menos a cada
        // atualização descarregada.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(AnswerTimeout);
        try
        {
            var request = new ServiceRequest("instalar", signed.Entry, signed.Signature, channel);
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(ServiceProtocol.Line(request) + "\n"), timeout.Token)
                .ConfigureAwait(false);

            // O serviço responde antes de fazer o que se pediu.
            var early = ServiceProtocol.Read<ServiceResponse>(
                await ServiceRequestHandler.ReadLineAsync(pipe, timeout.Token).ConfigureAwait(false));
            if (early is null) return null;
            if (!early.Ok) return early;

            var source = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            await using (source.ConfigureAwait(false))
                await source.CopyToAsync(pipe, timeout.Token).ConfigureAwait(false);
            await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);

            return ServiceProtocol.Read<ServiceResponse>(
                await ServiceRequestHandler.ReadLineAsync(pipe, timeout.Token).ConfigureAwait(false));
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            UpdateLog.Write("atualizações: o serviço não respondeu — " + UpdateLog.Describe(e));
            return null;
        }
    }

    /// <summary>
    /// O resultado da última instalação, se a via é o serviço — o que ele contou
    /// na resposta a «resultado», ou <see langword="null"/> se não o sabe.
    /// </summary>
    public static async Task<InstallResult?> LastResultAsync(CancellationToken ct = default)
    {
        var response = await AskAsync("resultado", ct).ConfigureAwait(false);
        return response?.Last;
    }

    public static Task<ServiceResponse?> StateAsync(CancellationToken ct = default)
        => AskAsync("estado", ct);

    /// <summary>
    /// O estado do registo do serviço, e se está a correr. Não o bate pelo pipe,
    /// que pode estar ocupado a atender pedidos.
    /// </summary>
    public static (bool cadastrado, bool correndo)? ServiceState()
        => Win32Service.ServiceState("PrilaFenAtualizacoes");

    /// <summary>
    /// Existe o serviço, sem o ligar — e <see langword="null"/> se não se pôde
    /// consultar, para quem chama escolher o que tolerar.
    /// </summary>
    public static bool? ServiceExists()
        => ServiceState() is { } state ? state.cadastrado : null;

    private static async Task<ServiceResponse?> AskAsync(string question, CancellationToken ct)
    {
        using var pipe = await ConnectAsync(ct).ConfigureAwait(false);
        if (pipe is null) return null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(
                ServiceProtocol.Line(new ServiceRequest(question)) + "\n"), timeout.Token).ConfigureAwait(false);

            return ServiceProtocol.Read<ServiceResponse>(
                await ServiceRequestHandler.ReadLineAsync(pipe, timeout.Token).ConfigureAwait(false));
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<Stream?> ConnectAsync(CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(".", "PrilaFen.Atualizacoes",
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);

            // Não basta o nome: outro processo pode ter criado o pipe. O servidor
            // tem de estar na sessão 0 e ser o próprio processo do serviço.
            if (Win32Service.ServerSession(pipe.SafePipeHandle) != 0 ||
                Win32Service.ServiceProcess("PrilaFenAtualizacoes") is not { } serviceProcess ||
                Win32Service.ServerProcess(pipe.SafePipeHandle) != serviceProcess)
            {
                UpdateLog.Write("atualizações: o pipe do serviço não é do serviço; ignorado");
                await pipe.DisposeAsync().ConfigureAwait(false);
                return null;
            }

            return pipe;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }
}
