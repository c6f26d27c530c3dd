using System.ComponentModel;
using System.Diagnostics;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// O lado do serviço numa instalação: confere o pedido com as chaves do produto, recebe o pacote,
/// confere-o pelo tamanho e pelo hash, e só então corre o instalador. O resultado fica em
/// <c>atualizacao.json</c>; uma instalação que o serviço não viu acabar fica em
/// <c>pendente.json</c> e é terminada por <see cref="FinishPendingAsync"/>.
/// </summary>
internal sealed class DaemonInstallation
{
    private sealed record Pending(string Version, int User, int Pid, DateTime Started);

    /// <summary>Quanto se espera que as cópias abertas da aplicação fechem antes de as fechar à força.</summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(30);

    private readonly string _folder;
    private readonly string? _executable;
    private readonly Version _current;
    private readonly IDaemonSystem _system;
    private readonly IReadOnlyList<string> _keys;
    private readonly object _gate = new();

    /// <param name="keys">As chaves das versões; null são as do produto.</param>
    public DaemonInstallation(string folder, string? executable, Version current, IDaemonSystem system,
        IReadOnlyList<string>? keys)
    {
        _folder = folder;
        _executable = executable;
        _current = ReleaseCheck.Normalise(current);
        _system = system;
        _keys = keys ?? UpdateFeed.ReleaseKeys;
    }

    /// <summary>Uma instalação acabou, bem ou mal.</summary>
    public event Action<InstallResult>? Completed;

    /// <summary>A versão que se está a instalar; null quando nenhuma.</summary>
    public string? Installing { get; set; }

    private string ResultFile => Path.Combine(_folder, "atualizacao.json");
    private string PendingFile => Path.Combine(_folder, "pendente.json");

    /// <summary>Como acabou a última instalação.</summary>
    public InstallResult? Last => ServiceProtocol.Read<InstallResult>(ReadOrEmpty(ResultFile));

    /// <summary>
    /// Confere o pedido e reserva a instalação. Devolve o motivo da recusa, já em português, ou
    /// null com a entrada aceite em <paramref name="entry"/>.
    /// </summary>
    public string? Accept(ServiceRequest request, out ReleaseEntry? entry)
    {
        entry = null;
        if (request.Channel != Channels.Stable && !(request.Channel == Channels.Test && _system.TestChannelAllowed()))
            return "O canal " + request.Channel + " não é aceite neste computador.";

        var validation = ReleaseCheck.Validate(request.Entry ?? string.Empty, request.Signature ?? string.Empty,
            request.Channel, _system.Platform, _current, _keys);
        if (validation.Status == ReleaseStatus.Rejected)
        {
            UpdateLog.Write("serviço: pedido recusado — " + validation.Reason);
            return "A atualização não passou na verificação de segurança.";
        }
        if (validation.Status == ReleaseStatus.UpToDate)
            return "A versão " + validation.Entry!.Version + " não é mais nova do que a instalada.";

        lock (_gate)
        {
            if (Installing is not null) return "Já está a ser instalada a versão " + Installing + ".";
            Installing = validation.Entry!.Version;
        }
        entry = validation.Entry;
        return null;
    }

    /// <summary>
    /// Recebe os <see cref="ReleaseEntry.Size"/> bytes do pacote, confere-os e deixa a instalação a
    /// correr. A resposta diz se foi aceite; o resultado chega depois em <see cref="Last"/>.
    /// </summary>
    public async Task<ServiceResponse> ReceiveAsync(ReleaseEntry entry, Stream package, int pid, int user,
        CancellationToken ct)
    {
        try
        {
            var path = Path.Combine(_folder, entry.File);
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 * 1024];
                long left = entry.Size;
                while (left > 0)
                {
                    var read = await package.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct)
                        .ConfigureAwait(false);
                    if (read == 0) break;
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    left -= read;
                }
            }

            if (!await Updater.MatchesAsync(path, entry, ct).ConfigureAwait(false))
            {
                File.Delete(path);
                UpdateLog.Write("serviço: o pacote da " + entry.Version + " não corresponde à entrada assinada");
                Installing = null;
                return new ServiceResponse(false, "O pacote recebido não passou na verificação.");
            }

            UpdateLog.Write("serviço: a instalar a " + entry.Version + " pedida pelo processo " + pid);
            _ = Task.Run(() => InstallAsync(new PreparedInstallation(entry, path, user, pid)), CancellationToken.None);
            return new ServiceResponse(true);
        }
        catch
        {
            Installing = null;
            throw;
        }
    }

    private async Task InstallAsync(PreparedInstallation prepared)
    {
        var version = prepared.Entry.Version;
        try
        {
            // A cópia que pediu fecha-se ao receber a resposta; as que ficarem abertas fecham-se aqui.
            for (var waited = TimeSpan.Zero; _system.AppProcesses().Count > 0 && waited < CloseWait; waited += TimeSpan.FromSeconds(1))
                await _system.Delay(TimeSpan.FromSeconds(1), CancellationToken.None).ConfigureAwait(false);
            foreach (var (pid, _) in _system.AppProcesses()) _system.Kill(pid);

            using var installer = _system.Start(_system.InstallCommand(prepared.Installer, Path.Combine(_folder, "instalacao.log")));
            // Um instalador que já acabou não deixa nada pendente (e já não tem hora de início).
            try { File.WriteAllText(PendingFile, ServiceProtocol.Line(new Pending(version, prepared.Session, installer.Id, installer.StartTime))); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception && installer.HasExited) { }
            await installer.WaitForExitAsync().ConfigureAwait(false);
            Finish(version, prepared.Session, installer.ExitCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            UpdateLog.Write("serviço: a instalação da " + version + " não correu — " + UpdateLog.Describe(ex));
            Finish(version, prepared.Session, null);
        }
    }

    /// <summary>Termina a instalação que um serviço anterior deixou a correr.</summary>
    public async Task FinishPendingAsync(CancellationToken ct)
    {
        if (ServiceProtocol.Read<Pending>(ReadOrEmpty(PendingFile)) is not { } pending) return;
        Installing = pending.Version;
        while (_system.StillRunning(pending.Pid, pending.Started))
            await _system.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        Finish(pending.Version, pending.User, null);
    }

    /// <summary>
    /// Escreve o resultado, volta a abrir a aplicação na sessão de quem pediu e avisa quem ouve.
    /// Sem código, a versão instalada é a que está no disco.
    /// </summary>
    private void Finish(string version, int user, int? code)
    {
        var onDisk = _executable is null ? null : _system.VersionOf(_executable);
        var installed = code is null
            ? onDisk is not null && ReleaseCheck.Normalise(onDisk) == ReleaseCheck.ParseVersion(version)
            : code == 0;
        var result = new InstallResult(version, installed, code);
        try
        {
            File.WriteAllText(ResultFile, ServiceProtocol.Line(result));
            File.Delete(PendingFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdateLog.Write("serviço: o resultado não se escreveu — " + UpdateLog.Describe(ex));
        }
        UpdateLog.Write("serviço: a " + version + (installed ? " ficou instalada" : " não ficou instalada")
            + (code is null ? string.Empty : " (código " + code + ")"));
        Installing = null;

        if (_executable is not null)
        {
            try { _system.StartInSession(user, _executable, [LaunchSource.ServiceArgument]); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                UpdateLog.Write("serviço: a aplicação não voltou a abrir — " + UpdateLog.Describe(ex));
            }
        }

        // Um serviço que já é a versão pedida não tem de que recomeçar.
        if (ReleaseCheck.ParseVersion(version) > _current) Completed?.Invoke(result);
    }

    private static string ReadOrEmpty(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : string.Empty; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return string.Empty; }
    }
}
