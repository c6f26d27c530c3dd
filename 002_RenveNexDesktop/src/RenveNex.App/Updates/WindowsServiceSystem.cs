/*
 * Carries out the Windows side of installing updates: reading the clock, building the silent
 * msiexec command, finding and killing other running copies of this executable, checking whether a
 * recorded process is still alive, and starting the application in a user's session. Most members
 * hand straight off to Process, the registry or Win32Service. The class keeps no state of its own,
 * so its calls need no particular order.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;

namespace RenveNex.App.Updates;

internal sealed class WindowsServiceSystem : IServiceSystem
{
    public const string MachineKey = @"Software\CYMENEX\CYMENEX Connect";

    public DateTimeOffset Now => DateTimeOffset.UtcNow;
    public string Platform => "windows-x64";

    public ProcessStartInfo InstallCommand(string installer, string appFolder, string log)
        => Msiexec(installer, appFolder, log);

    // The one place the machine-wide installation is started.
    internal static ProcessStartInfo Msiexec(string installer, string appFolder, string log)
    {
        // /qn shows no interface at all, unlike the detached script's /passive. The folder is
        // trimmed because a trailing backslash before the closing quote would escape it: "C:\App\"
        // becomes "C:\App".
        return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            $"/i \"{installer}\" /qn /norestart INSTALLFOLDER=\"{appFolder.TrimEnd('\\')}\" /l*v \"{log}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
    }

    public IReadOnlyList<(int Pid, int Session)> AppProcesses()
    {
        var self = Environment.ProcessId;
        var image = Environment.ProcessPath;
        var found = new List<(int, int)>();
        // Without its own image path nothing can be matched, so no process is reported.
        if (image == null) return found;

        // Compared by file, not by name: another product's process with the same name is not ours.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(image)))
        {
            using (process)
            {
                // The caller's own process is never listed, so it is never killed.
                if (process.Id == self) continue;
                string? path;
                try { path = process.MainModule?.FileName; }
                // A process whose image cannot be read is taken to be ours.
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { path = image; }
                if (path != null && string.Equals(path, image, StringComparison.OrdinalIgnoreCase))
                    found.Add((process.Id, process.SessionId));
            }
        }
        return found;
    }

    public void Kill(int pid)
    {
        // Tree, because a child that is still answering would make the installer meet files in use.
        try { using var process = Process.GetProcessById(pid); process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        { /* already gone */ }
    }

    public Process Start(ProcessStartInfo start)
        => Process.Start(start)!;

    public bool StillRunning(int pid, DateTime started)
    {
        // A zero pid is taken to mean there is no recorded process.
        if (pid == 0) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            // The start time must also match, so a later process that was given the same reused
            // pid does not count as still running.
            return !process.HasExited && process.StartTime == started;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    public bool InstallerBusy() => Win32Service.WindowsInstallerBusy();

    /// <summary>
    /// An empty argument list is passed as null rather than as an empty string.
    /// </summary>
    public void StartInSession(int session, string executable, IReadOnlyList<string> arguments)
        => Win32Service.StartInSession(session, executable,
            arguments.Count == 0 ? null : string.Join(' ', arguments));

    public bool TestChannelAllowed()
    {
        using var key = Registry.LocalMachine.OpenSubKey(MachineKey);
        // Only an integer value of 1 allows the test channel; a missing key, another value type or
        // any other number gives false.
        return key?.GetValue("CanalTeste") is int value && value == 1;
    }

    public Version? VersionOf(string executable)
        => Version.TryParse(FileVersionInfo.GetVersionInfo(executable).FileVersion, out var version) ? version : null;

    public Task Delay(TimeSpan time, CancellationToken ct) => Task.Delay(time, ct);
}
