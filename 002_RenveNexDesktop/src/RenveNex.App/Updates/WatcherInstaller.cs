using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using RenveNex.Core.Updates;

namespace RenveNex.App.Updates;

/// <summary>
/// Installs the downloaded version once this process has closed, by a small script the
/// watcher writes next to the installer and runs detached: it outlives this process, stays
/// hidden, and starts the application again when it is done.
///
/// It waits for this process to end before handing the installer the files. Installing while
/// the application is still open would fail, because Windows Installer will not replace a
/// file that is being used; and the application would restart itself from files the
/// installation is rewriting at that moment.
/// </summary>
public static class WatcherInstaller
{
    public const string Log = "instalacao.log";
    public const string Result = "instalacao-resultado.txt";

    public const string Script =
@"@echo off
rem CYMENEX Connect: installs the downloaded version once the application has closed, then opens it again.
rem Every path arrives in an environment variable, so this file stays ASCII whatever the folders are called.
setlocal
set /a rounds=0
set /a waits=0
:wait
tasklist /fi ""PID eq %RENVENEX_PID%"" /fo csv /nh 2>nul | find """"""%RENVENEX_PID%"""""" >nul
if errorlevel 1 goto install
set /a rounds+=1
if %rounds% geq 120 goto close
ping -n 2 127.0.0.1 >nul
goto wait
:close
rem Two minutes and still open: closed by force, so the installer never meets its files in use.
taskkill /f /pid %RENVENEX_PID% >nul 2>&1
ping -n 3 127.0.0.1 >nul
:install
start """" /b /wait ""%RENVENEX_MSIEXEC%"" /i ""%RENVENEX_INSTALLER%"" /passive /norestart INSTALLFOLDER=""%RENVENEX_FOLDER%"" /l*v ""%RENVENEX_LOG%""
set code=%errorlevel%
rem 1618: another installation is under way. Waited for, two minutes at most, rather than given up at once.
if not ""%code%""==""1618"" goto done
set /a waits+=1
if %waits% geq 24 goto done
ping -n 6 127.0.0.1 >nul
goto install
:done
>""%RENVENEX_RESULT%"" echo %code%
start """" /b ""%RENVENEX_EXE%"" --aberta-pelo-script
";

    /// <summary>True when this copy lives above Program Files, so an installation overrides it.</summary>
    public static bool CanInstall(string? executable = null)
    {
        executable ??= Environment.ProcessPath;
        if (executable == null)
            return false;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return programFiles.Length > 0
            && executable.StartsWith(programFiles.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <returns>False if the script could not be started.</returns>
    [SuppressMessage("Design", "CA1031", Justification = "Whatever went wrong is down to the next update cycle retrying, so nothing here may take down the process doing the downloading.")]
    public static bool Start(string installer)
    {
        try
        {
            var folder = Path.GetDirectoryName(installer)!;
            var exe = Environment.ProcessPath;
            if (exe == null)
                return false;
            File.Delete(Path.Combine(folder, Result));
            using var process = Process.Start(Command(installer, folder, exe));
            UpdateLog.Write("atualizações: a instalar " + Path.GetFileName(installer) + " depois de fechar");
            return process != null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            UpdateLog.Write("atualizações: não foi possível lançar o instalador (" + ex.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>
    /// Another Windows Installer transaction is already under way (a service or policy install):
    /// starting ours now would fail at once, so it is left until that one has finished.
    /// </summary>
    public static bool SystemBusy() => Win32Service.WindowsInstallerBusy();

    /// <summary>
    /// The version of the copy actually on disk, which is what the next start will run: the
    /// installation replaces only these files, while the running copy stays the one it
    /// started as.
    /// </summary>
    [SuppressMessage("Design", "CA1031", Justification = "Missing or unreadable is the answer; it never keeps the application from running.")]
    public static Version? VersionOnDisk()
    {
        var assembly = Path.Combine(AppContext.BaseDirectory, "RenveNex.dll");
        try
        {
            return File.Exists(assembly)
                   && Version.TryParse(FileVersionInfo.GetVersionInfo(assembly).FileVersion, out var version)
                ? version
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <returns>The installer's exit code, or null while the script has not finished with it.</returns>
    [SuppressMessage("Design", "CA1031", Justification = "Absent or unreadable is the answer; it never keeps the application from running.")]
    public static int? ReadResult(string folder)
    {
        try
        {
            var file = Path.Combine(folder, Result);
            return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var code)
                ? code : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static ProcessStartInfo Command(string installer, string folder, string exe)
    {
        var script = Path.Combine(folder, "instalar.cmd");
        File.WriteAllText(script, Script.ReplaceLineEndings("\r\n"), Encoding.ASCII);
        var start = new ProcessStartInfo("cmd.exe", "/d /s /c \"\"" + script + "\"\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder,
        };
        start.Environment["RENVENEX_PID"] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        start.Environment["RENVENEX_INSTALLER"] = installer;
        start.Environment["RENVENEX_LOG"] = Path.Combine(folder, Log);
        start.Environment["RENVENEX_RESULT"] = Path.Combine(folder, Result);
        start.Environment["RENVENEX_FOLDER"] = Path.GetDirectoryName(exe)!.TrimEnd('\\');
        start.Environment["RENVENEX_EXE"] = exe;
        start.Environment["RENVENEX_MSIEXEC"] = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        return start;
    }
}
