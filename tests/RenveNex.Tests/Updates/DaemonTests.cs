/*
 * Tests the update service's install path end to end. A `DaemonInstallation` is built over a fake
 * system and a trusted key list, and `SocketServer` serves it on a Unix socket in a temporary
 * folder. `AskAsync` plays the desktop client on that socket. First, one request goes straight to
 * `DaemonRequestHandler` from a client that has already gone, and it must not start an install.
 * Then three requests arrive in turn: one signed with a stranger's key, one with a package altered
 * after signing, and one correct. The test waits for the `Completed` event and finishes with a
 * state query.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using RenveNex.Core.Updates;
using RenveNex.Desktop.Updates;

namespace RenveNex.Tests.Updates;

public sealed class DaemonTests
{
    /// <summary>The system as the service sees it, with an installer that always succeeds.</summary>
    private sealed class FakeSystem : IDaemonSystem
    {
        /// <summary>
        /// Every installer path the service asks to run, in order; the final check expects only the
        /// verified package here.
        /// </summary>
        public List<string> Installed { get; } = [];
        public List<(int Session, IReadOnlyList<string> Arguments)> Reopened { get; } = [];
        public string Platform => Platforms.MacArm64;
        /// <summary>
        /// Records the installer, then hands back a shell that exits 0, so every install the
        /// service runs succeeds without touching the machine.
        /// </summary>
        public ProcessStartInfo InstallCommand(string installer, string log)
        {
            Installed.Add(installer);
            return new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "exit 0" } };
        }
        /// <summary>
        /// No running app processes are reported, so there is nothing to kill before installing.
        /// </summary>
        public IReadOnlyList<(int pid, int user)> AppProcesses() => [];
        public void Kill(int pid) { }
        public Process Start(ProcessStartInfo start) => Process.Start(start)!;
        public bool StillRunning(int pid, DateTime started) => false;
        /// <summary>
        /// Records which session the app is reopened in, and with what arguments, for the
        /// assertions after the install.
        /// </summary>
        public void StartInSession(int session, string executable, IReadOnlyList<string> arguments) =>
            Reopened.Add((session, arguments));
        public Version? VersionOf(string executable) => null;
        public bool TestChannelAllowed() => false;
        public Task Delay(TimeSpan time, CancellationToken ct) => Task.Delay(time, ct);
    }

    /// <summary>A client that sent its line and went: reading gives the line, every answer fails.</summary>
    private sealed class GoneClient(string line) : MemoryStream(Encoding.UTF8.GetBytes(line + "\n"))
    {
        /// <summary>
        /// Any answer the service writes fails as it would on a closed socket, while the request
        /// line can still be read from the memory stream.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) =>
            ValueTask.FromException(new IOException("Broken pipe"));
    }

    [Fact]
    public async Task Install_RefusesAForgedEntryAndAWrongPackage_ThenInstallsTheVerifiedOne()
    {
        using var feed = new LoopbackFeed();
        var folder = Directory.CreateTempSubdirectory("daemon-").FullName;
        var socket = Path.Combine(folder, "s.sock");
        var system = new FakeSystem();
        var installation = new DaemonInstallation(folder, "/Applications/C.app/Contents/MacOS/C", new Version(1, 0, 0),
            system, [ReleaseSignature.PublicKey(feed.Key)]);
        var completed = new TaskCompletionSource<InstallResult>();
        installation.Completed += completed.SetResult;
        using var stop = new CancellationTokenSource();
        // The second lambda's value, 501, is the session the reopen check below expects.
        var server = SocketServer.ServeAsync(installation, socket, stop.Token, _ => 42, _ => 501);

        var entry = LoopbackFeed.Entry("1.2.0", feed.Package);
        // Handled without the socket: the request line reads fine but the acknowledgement cannot
        // be written, and nothing may be left installing after that.
        await DaemonRequestHandler.HandleAsync(new GoneClient(InstallLine(entry, feed.Key)), 42, 501, installation, default);
        Assert.Null(installation.Installing);
        using var other = ReleaseSignature.NewKey();
        // Signed with a key the installation does not trust, so the service refuses at the line
        // and `AskAsync` never sends the package.
        var forged = await AskAsync(socket, entry, other, feed.Package);
        var wrong = (byte[])feed.Package.Clone();
        // Flipping the last bit keeps the size but changes the SHA-256, so the line is accepted
        // and the package that follows is refused.
        wrong[^1] ^= 1;
        var badPackage = await AskAsync(socket, entry, feed.Key, wrong);
        var good = await AskAsync(socket, entry, feed.Key, feed.Package);
        // The install runs in the background after the good answer; this waits up to 20 seconds
        // for its `Completed` result.
        var result = await completed.Task.WaitAsync(TimeSpan.FromSeconds(20), TestContext.Current.CancellationToken);
        var state = await AskAsync(socket, null, null, null);
        stop.Cancel();
        // Cancelling the token ends the serving loop; `ThrowsAnyAsync` also accepts derived types
        // such as `TaskCanceledException`.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server);

        Assert.Equal("A atualização não passou na verificação de segurança.", forged.Reason);
        Assert.False(forged.Ok);
        Assert.Equal("O pacote recebido não passou na verificação.", badPackage.Reason);
        Assert.True(good.Ok);
        // Only the good request reached the installer, and it installed the copy stored in the
        // service's folder under the entry's file name.
        Assert.Equal([Path.Combine(folder, entry.File)], system.Installed);
        Assert.Equal(new InstallResult("1.2.0", true, 0), result);
        Assert.Equal((501, LaunchSource.ServiceArgument), (system.Reopened[0].Session, system.Reopened[0].Arguments[0]));
        Assert.Equal((null, result), (state.Installing, state.Last));
        Directory.Delete(folder, true);
    }

    /// <summary>The client's side of one request: the line, and for «instalar» the package after the acknowledgement.</summary>
    private static async Task<ServiceResponse> AskAsync(string path, ReleaseEntry? entry, System.Security.Cryptography.ECDsa? key,
        byte[]? package)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(path));
        await using var stream = new NetworkStream(socket);
        var line = entry is null ? ServiceProtocol.Line(new ServiceRequest(ServiceProtocol.State)) : InstallLine(entry, key!);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        var answer = ServiceProtocol.Read<ServiceResponse>(await DaemonRequestHandler.ReadLineAsync(stream, default))!;
        // A refusal or a state query ends after one answer; an accepted «instalar» expects the
        // package bytes next and answers a second time.
        if (package is null || !answer.Ok) return answer;
        await stream.WriteAsync(package);
        return ServiceProtocol.Read<ServiceResponse>(await DaemonRequestHandler.ReadLineAsync(stream, default))!;
    }

    /// <summary>An «instalar» request for the entry, signed with the key.</summary>
    private static string InstallLine(ReleaseEntry entry, System.Security.Cryptography.ECDsa key)
    {
        // The signature is made over this exact JSON text, and the same text goes into the
        // request, so the service can verify the bytes it received.
        var text = entry.ToJson();
        return ServiceProtocol.Line(new ServiceRequest(ServiceProtocol.Install, text, ReleaseSignature.Sign(text, key), Channels.Stable));
    }
}
