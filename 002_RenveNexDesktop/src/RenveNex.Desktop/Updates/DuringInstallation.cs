using System.ComponentModel;
using System.Diagnostics;
using RenveNex.Core.Storage;
using RenveNex.Core.Updates;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// What the app does when it opens in the middle of its own update. If the service is installing
/// the version the app asked for, the app tells the person, writes it to the update log and steps
/// aside, because the installation opens it again at the end. An update asked for longer ago than
/// <see cref="Limit"/> is not treated as one in progress, so the app carries on.
/// </summary>
internal static class DuringInstallation
{
    /// <summary>
    /// Fifteen minutes from the moment the update was asked for. A person opening the app sixteen
    /// minutes after asking is not stepped aside.
    /// </summary>
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(15);

    /// <remarks>
    /// <paramref name="launcher"/> decides whether the version that just opened may step aside at
    /// all. An opening by the service, the installation script or the previous copy is the
    /// installation's own last step, so it never does. A person's opening steps aside only while
    /// a newer version is pending, was asked for within <see cref="Limit"/>, and the service says
    /// it is installing it.
    /// </remarks>
    internal static string? VersionBeingInstalled(Launcher launcher, string pending, DateTimeOffset? since, Version current,
        DateTimeOffset now, Func<InstallationSignals> signals)
    {
        if (launcher is Launcher.Service or Launcher.Script or Launcher.Restart) return null;
        var wanted = ReleaseCheck.ParseVersion(pending);
        // The pending version must be strictly newer than the running one. If it is equal, nothing
        // newer is waiting. No parse, or no time it was asked, also means the app carries on.
        if (wanted is null || wanted <= ReleaseCheck.Normalise(current) || since is null) return null;
        // Strictly greater: an opening exactly at the limit still counts as during the
        // installation.
        if (now - since.Value > Limit) return null;

        // A running service says what it is installing, so only that makes this an installation
        // in progress.
        var signal = signals();
        // The version returned is the one the service names, not the pending one. A service that
        // is there but installing nothing gives null, and so does no service at all.
        return signal.DaemonExists ? signal.DaemonInstalling : null;
    }

    /// <summary>
    /// On macOS, an opening during an installation in progress leaves at once: the installation
    /// opens the application again when it ends.
    /// </summary>
    public static bool StepAside(string[] args)
    {
        if (!OperatingSystem.IsMacOS()) return false;
        // Set before the settings are read, because this runs ahead of the rest of start-up.
        AppPaths.ApplicationFolderName = "RenveNex";
        var settings = AppSettings.Load();
        // An assembly without a version counts as 0.0.0, so any parsed pending version is newer.
        var current = typeof(DuringInstallation).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var launcher = LaunchSource.From(args);
        var version = VersionBeingInstalled(launcher, settings.PendingUpdateVersion, settings.PendingUpdateSince,
            current, DateTimeOffset.UtcNow, Signals);
        if (version is null) return false;
        UpdateLog.FilePath = AppPaths.UpdateLogFile;
        UpdateLog.Write("app: aberta na " + ReleaseCheck.Text(current) + " (" + LaunchSource.Text(launcher)
            + ") a meio da instalação da " + version + "; sai, e a instalação volta a abri-la no fim");
        Notify(version);
        return true;
    }

    /// <remarks>
    /// The service itself says whether it is there and, if so, what it is installing.
    /// </remarks>
    static InstallationSignals Signals()
    {
        var exists = DaemonClient.DaemonState().Item1;
        // Blocks on the call. A null answer leaves the installing version null, which reads as not
        // installing.
        var installing = exists ? DaemonClient.StateAsync(default).GetAwaiter().GetResult()?.Installing : null;
        return new InstallationSignals(exists, installing);
    }

    /// <remarks>
    /// A notification stays in the notifications panel, where someone who clicks elsewhere
    /// never reads it, so the application gives a dialogue of its own. osascript rather than
    /// AppKit from C#, when one line does it.
    /// </remarks>
    static void Notify(string version)
    {
        try
        {
            // The icon of the bundle the application runs from, when there is one.
            var bundle = Environment.ProcessPath is { } executable ? MacSystem.BundleOf(executable) : null;
            var icon = bundle is null ? string.Empty : Path.Combine(bundle, "Contents", "Resources", "renvenex.icns");
            // Not waited for. Disposing the Process object releases the handle and leaves
            // osascript running after the app exits.
            using var _ = Process.Start(NoticeCommand(version, icon));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Without the notice the application still goes on.
            UpdateLog.Write("app: o aviso da instalação não apareceu — " + UpdateLog.Describe(ex));
        }
    }

    internal static ProcessStartInfo NoticeCommand(string version, string icon)
    {
        // Run directly, without a shell, so the text is never read by one.
        var start = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false };
        // argv rather than pasting the text into the script: whatever it says, it cannot break
        // the script.
        foreach (var line in new[] { "on run argv",
            // In front of whatever else is open.
            "activate",
            "try",
            "display dialog (item 1 of argv) with title \"CYMENEX Connect\" buttons {\"OK\"} default button \"OK\" giving up after 20 with icon "
            + "(POSIX file (item 2 of argv))",
            // Without the bundle's icon file, the plain note icon.
            "on error",
            "display dialog (item 1 of argv) with title \"CYMENEX Connect\" buttons {\"OK\"} default button \"OK\""
            + " giving up after 20 with icon note",
            "end try", "end run" })
        {
            // Each script line goes as its own -e pair, and osascript reads them as consecutive
            // lines.
            start.ArgumentList.Add("-e");
            start.ArgumentList.Add(line);
        }
        // Everything after the last -e pair becomes argv: item 1 is this text, item 2 the icon
        // path. An empty icon path fails the first dialog and falls to the on error branch.
        start.ArgumentList.Add(NoticeText(version));
        start.ArgumentList.Add(icon);
        return start;
    }

    internal static string NoticeText(string version) => "A CYMENEX Connect está a ser atualizada para a versão " + version
        + ".\n\nVolta a abrir sozinha dentro de momentos.";
}
