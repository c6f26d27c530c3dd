namespace RenveNex.App.Updates;

using System.Diagnostics;

/// <summary>
/// Everything the elevated side does that only Windows does, so the decisions
/// above can be driven with an invented one in a test of the whole contract.
/// </summary>
interface IServiceSystem {
    string Platform { get; }

    /// <summary>The invisible installer, with the log it writes.</summary>
    ProcessStartInfo InstallCommand(string installer, string appFolder, string log);

    /// <summary>Every process running from the application folder.</summary>
    IReadOnlyList<(int Pid, int Session)> AppProcesses();
    void Kill(int pid);
    Process? Start(ProcessStartInfo start);

    /// <summary>Whether a process is running now.</summary>
    bool StillRunning(int pid, DateTime started);
    bool InstallerBusy();
    void StartInSession(int session, string executable, IReadOnlyList<string> arguments);

    /// <summary>The file version of an executable; throws when it cannot be read.</summary>
    Version VersionOf(string executable);

    bool TestChannelAllowed();

    /// <summary>The clock the handover is timed against.</summary>
    DateTimeOffset Now { get; }

    Task Delay(TimeSpan time, CancellationToken ct);
}
