using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// On macOS an installation needs an administrator's password. The application hands the work
/// to a script that is no longer the application: it waits for the application to close, asks
/// for the password, installs the package and opens the application again.
/// </summary>
public static class PasswordInstaller
{
    public const string Log = "instalacao.log";
    public const string Result = "instalacao-resultado.txt";
    /// <summary>
    /// Waits at most 120 one-second rounds. The result file holds osascript's exit status. The app
    /// is reopened whatever that status, with the argument that marks it as the script's opening,
    /// so it never steps aside.
    /// </summary>
    public const string Script = """
        #!/bin/sh
        # CYMENEX Connect: installs the downloaded version once the application has closed, then opens it again.
        rounds=0
        while kill -0 "$RENVENEX_PID" 2>/dev/null && [ "$rounds" -lt 120 ]; do
            sleep 1
            rounds=$((rounds + 1))
        done
        # Two minutes and still open: closed by force, so Installer never meets it running.
        if kill -0 "$RENVENEX_PID" 2>/dev/null; then
            kill -9 "$RENVENEX_PID" 2>/dev/null
            sleep 2
        fi
        /usr/bin/osascript \
            -e 'on run argv' \
            -e 'do shell script "/usr/sbin/installer -pkg " & quoted form of (item 1 of argv) & " -target / > " & quoted form of (item 2 of argv) & " 2>&1" with prompt (item 3 of argv) with administrator privileges' \
            -e 'end run' \
            "$RENVENEX_INSTALLER" "$RENVENEX_LOG" "$RENVENEX_REASON"
        echo $? > "$RENVENEX_RESULT"
        /usr/bin/open "$RENVENEX_APP" --args --aberta-pelo-script

        """;

    /// <summary>
    /// Only from a copy that really lives in the Applications folder.
    /// </summary>
    public static bool CanInstall(string? executable = null)
        => OperatingSystem.IsMacOS()
           && MacSystem.BundleOf(executable ?? Environment.ProcessPath) is { } bundle
           && bundle.StartsWith("/Applications/", StringComparison.Ordinal);

    /// <returns>True when the script is running. False keeps the application as it is, because
    /// closing the application without arranging the install would strand the operator.</returns>
    public static bool Start(string installer)
    {
        try
        {
            // The script reopens the .app, so there has to be one.
            var bundle = MacSystem.BundleOf(Environment.ProcessPath!);
            if (bundle is null) return false;
            // The installer's folder also holds the script, its log and its result.
            var folder = Path.GetDirectoryName(installer)!;
            // A result left by the run before this one is never read back.
            File.Delete(Path.Combine(folder, Result));
            // Not waited for: the script has to outlive this process.
            using var started = Process.Start(Command(installer, folder, bundle));
            UpdateLog.Write("atualizações: a instalar " + Path.GetFileName(installer) + " depois de fechar");
            // True only when a process actually started.
            return started is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            UpdateLog.Write("atualizações: não foi possível lançar o instalador ("
                + ex.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>
    /// The version of the copy that was just installed, read where it now lives.
    /// </summary>
    public static Version? VersionOnDisk()
        => Environment.ProcessPath is { } executable ? MacSystem.VersionBeside(executable) : null;

    /// <summary>What the script reported about the installation, in the folder that was passed to it.</summary>
    public static int? ReadResult(string folder)
    {
        try
        {
            var file = Path.Combine(folder, Result);
            // A missing or unreadable result gives null, which stays apart from an exit status of
            // 0.
            return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <remarks>
    /// As a file, not a command line, so the script stays readable in its own folder.
    /// </remarks>
    internal static ProcessStartInfo Command(string installer, string folder, string bundle)
    {
        // Rewritten on every start, so an older script is never run.
        var script = Path.Combine(folder, "instalar.sh");
        // A UTF-8 byte order mark would stand in front of the shebang.
        File.WriteAllText(script, Script.ReplaceLineEndings("\n"), System.Text.Encoding.ASCII);
        // Only what the script reads goes in its environment.
        return new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
            ArgumentList = { script },
            Environment =
            {
                ["RENVENEX_PID"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                ["RENVENEX_INSTALLER"] = installer,
                ["RENVENEX_LOG"] = Path.Combine(folder, Log),
                ["RENVENEX_RESULT"] = Path.Combine(folder, Result),
                ["RENVENEX_APP"] = bundle,
                ["RENVENEX_REASON"] = "A CYMENEX Connect precisa de autorização para instalar a versão nova."
            }
        };
    }
}
