/*
 * Runs the update service on macOS from start to stop. It prepares the root-only folder and its
 * log, builds a DaemonInstallation, starts any pending work and serves requests on the Unix socket
 * until the stop token is cancelled. A SIGTERM and a completed installation both cancel that same
 * token. Only the installation sets the restart flag, so only then does the service ask launchd to
 * start it again as the new version.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// The update service on macOS: the same program, started with <see cref="Argument"/>.
/// </summary>
internal static class MacDaemon
{
    public const string Argument = "--servico";

    public static int Run()
    {
        using var stop = new CancellationTokenSource();
        // Captured by the Completed handler and read after cancellation, to tell a restart from a
        // plain stop.
        var restart = false;
        using var close = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Cancelling the default handling keeps the runtime from ending the process at once,
            // so the server can unwind through its own cleanup.
            context.Cancel = true;
            stop.Cancel();
        });
        try
        {
            var folder = MacFolders.Prepare();
            UpdateLog.FilePath = Path.Combine(folder, "servico.log");
            var executable = Environment.ProcessPath;
            var current = typeof(MacDaemon).Assembly.GetName().Version ?? new Version(0, 0, 0);
            UpdateLog.Write("serviço: a correr na " + ReleaseCheck.Text(current));
            var installation = new DaemonInstallation(folder, executable, current, new MacSystem(), null);
            installation.Completed += result =>
            {
                if (!result.Installed) return;
                UpdateLog.Write("serviço: a recomeçar na " + result.Version);
                restart = true;
                // Stopping the listener ends the run, which then asks launchd for the restart.
                stop.Cancel();
            };
            // Started before serving and awaited only after the server returns, so the leftover
            // work runs alongside the listener.
            var pending = installation.FinishPendingAsync(stop.Token);
            // Blocks until the stop token is cancelled. The cancellation surfaces here as
            // OperationCanceledException.
            SocketServer.ServeAsync(installation, "/Library/Application Support/CYMENEX Connect/atualizacoes.sock", stop.Token)
                .GetAwaiter().GetResult();
            pending.GetAwaiter().GetResult();
            return 0;
        }
        catch (OperationCanceledException)
        {
            // After a SIGTERM the flag is still false, so only a finished installation leads to a
            // restart request.
            if (restart) AskForRestart();
            return 0;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and gives exit code 1, while a stop gives 0.
            UpdateLog.Write("serviço: parou com um erro — " + UpdateLog.Describe(ex));
            return 1;
        }
    }

    /// <remarks>
    /// Through launchd, so the service comes back as the version just installed.
    /// </remarks>
    static void AskForRestart()
    {
        try
        {
            using var _ = Process.Start(MacSystem.RestartCommand());
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            UpdateLog.Write("serviço: não foi possível pedir ao launchd que recomece — " + UpdateLog.Describe(ex));
        }
    }
}
