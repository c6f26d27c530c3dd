using System.Diagnostics;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// O que o <see cref="DaemonInstallation"/> pede ao sistema; o <see cref="MacSystem"/> responde
/// como o macOS.
/// </summary>
internal interface IDaemonSystem
{
    string Platform { get; }

    /// <summary>O instalador do pacote, com a saída em <paramref name="log"/>.</summary>
    ProcessStartInfo InstallCommand(string installer, string log);

    /// <summary>Os outros processos deste executável, com o utilizador de cada um.</summary>
    IReadOnlyList<(int pid, int user)> AppProcesses();
    void Kill(int pid);
    Process Start(ProcessStartInfo start);
    bool StillRunning(int pid, DateTime started);
    void StartInSession(int session, string executable, IReadOnlyList<string> arguments);
    Version? VersionOf(string executable);
    bool TestChannelAllowed();
    Task Delay(TimeSpan time, CancellationToken ct);
}
