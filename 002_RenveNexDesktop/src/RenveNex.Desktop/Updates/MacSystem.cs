using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;
using System.Text;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// What <see cref="DaemonInstallation"/> asks of the system, as macOS answers it. The logic above
/// it is the same.
/// </summary>
internal sealed class MacSystem : IDaemonSystem
{
    public const string Plist = "/Library/LaunchDaemons/com.cymenex.renvenex.atualizacoes.plist";
    public static readonly string TestChannelFile = Path.Combine("/Library/Application Support/CYMENEX Connect", "canal-teste");

    public DateTimeOffset Now => DateTimeOffset.UtcNow;
    public string Platform => Platforms.Current ?? "macos-arm64";

    public ProcessStartInfo InstallCommand(string installer, string log) => Installer(installer, log);

    /// <summary>
    /// The installer's output goes to the log file. <c>exec</c> keeps the process identity the
    /// service waits on.
    /// </summary>
    internal static ProcessStartInfo Installer(string installer, string log) => new("/bin/sh")
    {
        UseShellExecute = false,
        ArgumentList = { "-c", "exec /usr/sbin/installer -pkg \"$1\" -target / >\"$2\" 2>&1", "sh", installer, log }
    };

    public IReadOnlyList<(int pid, int user)> AppProcesses()
    {
        var self = Environment.ProcessId;
        var exe = Environment.ProcessPath?.Normalize(NormalizationForm.FormC);
        var members = new List<(int, int)>();
        if (exe is null) return members;
        foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (candidate)
            {
                if (candidate.Id == self) continue;
                // MainModule throws for a process that is gone or out of reach; its name already
                // matched, so it is counted as this executable.
                string? path;
                try { path = candidate.MainModule?.FileName?.Normalize(NormalizationForm.FormC); }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { path = exe; }
                if (path is null || path != exe) continue;
                var user = UserOrNull(candidate.Id);
                if (user is not null) members.Add((candidate.Id, user.Value));
            }
        }
        return members;
    }

    public void Kill(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // already gone
        }
    }

    public Process Start(ProcessStartInfo start) => Process.Start(start)!;
    public bool StillRunning(int pid, DateTime started)
    {
        if (pid == 0) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && process.StartTime == started;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <remarks>
    /// <c>open -a</c> as root does not cross to another user's graphical session.
    /// <c>launchctl asuser</c> runs inside that session's own bootstrap, and sudo runs the
    /// command as that user.
    /// </remarks>
    public void StartInSession(int session, string executable, IReadOnlyList<string> arguments)
    {
        var bundle = MacSystem.BundleOf(executable) ?? throw new InvalidOperationException("sem .app à volta de " + executable);
        var start = new ProcessStartInfo("/bin/launchctl") { UseShellExecute = false };
        foreach (var item in ReopenCommand(session, bundle, arguments)) start.ArgumentList.Add(item);
        using var open = Process.Start(start) ?? throw new InvalidOperationException("launchctl não arrancou");
        open.WaitForExit(30_000);
    }

    internal static IReadOnlyList<string> ReopenCommand(int user, string bundle, IReadOnlyList<string> arguments)
    {
        var id = user.ToString(CultureInfo.InvariantCulture);
        var list = new List<string> { "asuser", id, "/usr/bin/sudo", "-u", "#" + id, "/usr/bin/open", "-a", bundle };
        if (arguments.Count > 0) { list.Add("--args"); list.AddRange(arguments); }
        return list;
    }

    /// <remarks>
    /// Detached, because this process is the one being stopped: the shell waits two seconds
    /// before asking launchd to start the service again.
    /// </remarks>
    internal static ProcessStartInfo RestartCommand() => new("/bin/sh")
    {
        UseShellExecute = false,
        ArgumentList = { "-c", "sleep 2; exec /bin/launchctl kickstart \"system/$1\"", "sh", "com.cymenex.renvenex.atualizacoes" }
    };

    /// <remarks>
    /// Read from the file version of the .dll beside the executable.
    /// </remarks>
    public Version? VersionOf(string executable) => VersionBeside(executable);

    internal static Version? VersionBeside(string executable)
    {
        var dll = Path.ChangeExtension(executable, ".dll");
        try
        {
            return File.Exists(dll)
                ? FileVersionInfo.GetVersionInfo(dll).FileVersion is { } text && Version.TryParse(text, out var v) ? v : null
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public bool TestChannelAllowed() => File.Exists(TestChannelFile);
    public Task Delay(TimeSpan time, CancellationToken ct) => Task.Delay(time, ct);

    /// <summary>The .app that holds the executable in Contents/MacOS, or null outside one.</summary>
    internal static string? BundleOf(string executable)
    {
        var macOs = Path.GetDirectoryName(executable);
        var contents = Path.GetDirectoryName(macOs);
        var bundle = Path.GetDirectoryName(contents);
        return Path.GetFileName(macOs) == "MacOS" && Path.GetFileName(contents) == "Contents"
            && bundle is not null && bundle.EndsWith(".app", StringComparison.Ordinal) ? bundle : null;
    }

    // macOS headers: SOL_LOCAL 0, LOCAL_PEERPID 2. A managed Socket over a Unix domain socket
    // keeps its native descriptor.
    const int SolLocal = 0, LocalPeerPid = 2;

    [DllImport("libc", SetLastError = true)]
    static extern int getsockopt(int socket, int level, int option, ref int value, ref int size);

    internal static int ClientProcess(Socket connection)
    {
        var pid = 0;
        var size = sizeof(int);
        if (getsockopt((int)connection.Handle, SolLocal, LocalPeerPid, ref pid, ref size) != 0)
            throw new SocketException(Marshal.GetLastPInvokeError());
        return pid;
    }

    [DllImport("libc", SetLastError = true)]
    static extern int getpeereid(int socket, out int user, out int group);

    // The user is the connection's own credential, not a later look-up of a pid that may be reused.
    internal static int UserOf(Socket connection)
    {
        if (getpeereid((int)connection.Handle, out var user, out _) != 0)
            throw new SocketException(Marshal.GetLastPInvokeError());
        return user;
    }

    // ps prints nothing a number can be read from when there is no such process: the parse is
    // the check.
    static int? UserOrNull(int pid) => int.TryParse(Output("/bin/ps", "-o", "uid=", "-p", pid.ToString(CultureInfo.InvariantCulture)),
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    internal static int? OwnerOf(string path) => int.TryParse(Output("/usr/bin/stat", "-f", "%u", path),
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    static string Output(string program, params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var item in arguments) start.ArgumentList.Add(item);
            using var process = Process.Start(start);
            if (process is null) return string.Empty;
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10_000);
            return text.Trim();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return string.Empty; }
    }
}
