using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using RenveNex.App.Services;
using RenveNex.Core.Platform;
using RenveNex.Core.Storage;
using RenveNex.Core.Updates;

namespace RenveNex.App.Updates;

/// <summary>
/// The Windows service of CYMENEX Connect, running as SYSTEM. It takes installation requests from the
/// program over a named pipe and installs the update, and finishes any installation left pending.
/// </summary>
internal sealed class UpdateService : ServiceBase
{
    public const string Name = "PrilaFenAtualizacoes";
    public const string DisplayName = "CYMENEX Connect Atualizações";

    /// <summary>The command-line argument that runs the program as the service.</summary>
    public const string Argument = "--servico";

    /// <summary>The command-line argument that makes sure the service is in place.</summary>
    public const string EnsureArgument = "--garantir-servico";

    private CancellationTokenSource? _stop;
    private Task? _work;

    public UpdateService()
    {
        ServiceName = Name;
        CanStop = true;
    }

    public static string Folder =>
        Path.Combine(AppContext.BaseDirectory, "servico");

    public static int RunService()
    {
        Run(new UpdateService());
        return 0;
    }

    protected override void OnStart(string[] args)
    {
        _stop = new CancellationTokenSource();
        var stop = _stop.Token;
        // The token is also passed to Task.Run, so a stop that comes before the work starts
        // cancels it without running it.
        _work = Task.Run(() => WorkAsync(stop), stop);
    }

    protected override void OnStop()
    {
        _stop?.Cancel();
        // Waits at most 10 seconds, so a stuck installation cannot hold up the stop. A cancelled
        // or faulted task throws AggregateException here, which is ignored because the service is
        // stopping anyway.
        try { _work?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
    }

    private static async Task WorkAsync(CancellationToken stop)
    {
        try
        {
            ProtectedFolder.Prepare(Folder);
            // The log path is set only after the folder is prepared, so log writes land in that
            // folder.
            UpdateLog.FilePath = Path.Combine(Folder, "servico.log");

            var programPath = Environment.ProcessPath!;

            // The service runs what is in the program's folder, so that folder is locked down.
            ProtectedFolder.LockAppFolder(Path.GetDirectoryName(programPath)!);

            // Falls back to 0.0.0 when the assembly carries no version.
            var version = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            UpdateLog.Write($"serviço: a correr na {ReleaseCheck.Text(version)}");

            var installation = new ServiceInstallation(Folder, programPath, version, new WindowsServiceSystem());

            // A pending installation is finished while the pipe is served, and awaited after it.
            var pending = installation.FinishPendingAsync(stop);

            await PipeServer.ServeAsync(installation, "PrilaFen.Atualizacoes", stop);
            await pending;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            UpdateLog.Write($"serviço: parou com um erro — {UpdateLog.Describe(ex)}");
            // Ends the process with exit code 1 rather than returning, so the service does not
            // stay reported as running with no work behind it.
            Environment.Exit(1);
        }
    }

    private static void RunTool(string program, params string[] arguments)
    {
        var psi = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);

        using var process = Process.Start(psi);
        process?.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds);
    }
}
