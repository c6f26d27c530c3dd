using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using RenveNex.Core.Updates;
using System.ComponentModel;

namespace RenveNex.App.Updates;

/// <summary>
/// Serves the application's requests over a named pipe, a few clients at a time.
/// </summary>
internal static class PipeServer
{
    /// <summary>
    /// One client at a time would keep the others waiting for as long as its request takes.
    /// </summary>
    private const int AtOnce = 3;

    /// <summary>
    /// SYSTEM and administrators run everything. Signed-in users may send a request, which the
    /// service checks once more from the identity the pipe reports: nobody else may ask it to
    /// change what is installed or to restart it. Remote clients have no access.
    /// </summary>
    public static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public static async Task ServeAsync(ServiceInstallation installation, string name,
        CancellationToken stop, PipeSecurity? security = null)
    {
        security ??= Security();
        var slots = new SemaphoreSlim(AtOnce, AtOnce);
        while (!stop.IsCancellationRequested)
        {
            await slots.WaitAsync(stop).ConfigureAwait(false);
            NamedPipeServerStream? pipe = null;
            try
            {
                var stream = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, AtOnce,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                pipe = stream;
                await stream.WaitForConnectionAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                pipe?.Dispose();
                slots.Release();
                return;
            }
            catch (Win32Exception ex)
            {
                UpdateLog.Write("serviço: não foi possível receber pedidos (" + UpdateLog.Describe(ex) + ")");
                pipe?.Dispose();
                slots.Release();
                await Task.Delay(TimeSpan.FromSeconds(5), stop).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
                continue;
            }
            catch (IOException ex)
            {
                UpdateLog.Write("serviço: não foi possível receber pedidos (" + ex.Message + ")");
                pipe?.Dispose();
                slots.Release();
                await Task.Delay(TimeSpan.FromSeconds(5), stop).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
                continue;
            }

            var connected = pipe!;
            // From here the client is known, so the slot is released when it is done with,
            // not when this loop goes round again.
            _ = Task.Run(async () =>
            {
                try
                {
                    await HandleAsync(connected, installation, stop).ConfigureAwait(false);
                }
                finally
                {
                    slots.Release();
                }
            });
        }
    }

    private static async Task HandleAsync(NamedPipeServerStream pipe, ServiceInstallation installation,
        CancellationToken stop)
    {
        await using (pipe.ConfigureAwait(false))
        {
            int pid, session;
            try
            {
                pid = Win32Service.ClientProcess(pipe.SafePipeHandle);
                session = Win32Service.ProcessSession(pid);
            }
            catch (Win32Exception ex)
            {
                // The connection may already be gone.
                UpdateLog.Write("serviço: ligação sem cliente — " + UpdateLog.Describe(ex));
                return;
            }

            await ServiceRequestHandler.HandleAsync(pipe, pid, session, installation, stop).ConfigureAwait(false);
        }
    }
}
