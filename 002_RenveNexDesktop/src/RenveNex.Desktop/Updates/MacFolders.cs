using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// macOS has no operator touching these folders, and the risk is the opposite: somebody
/// planting a symbolic link where a root process is going to write. So both folders are made
/// here, as root, and a folder somebody else made, or a link where a folder should be, is
/// discarded rather than used.
/// </summary>
internal static class MacFolders
{
    public static string Prepare()
    {
        var root = "/Library/Application Support/CYMENEX Connect";
        Ensure(root, UnixFileMode.OtherExecute | UnixFileMode.OtherRead
            | UnixFileMode.GroupExecute | UnixFileMode.GroupRead
            | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        var folder = Path.Combine(root, "servico");
        // Only root may enter it.
        Ensure(folder, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        return folder;
    }

    static void Ensure(string folder, UnixFileMode mode)
    {
        var existing = new DirectoryInfo(folder);
        // A stat that fails gives null, which is not 0, so the folder is set aside as well.
        if (existing.Exists && (existing.LinkTarget is not null || MacSystem.OwnerOf(folder) != 0))
        {
            UpdateLog.Write("serviço: " + folder + " não era do root; posta de parte");
            // Moved, not deleted, with a unique suffix, so repeated rejections never collide.
            existing.MoveTo(folder + ".rejeitada-" + Guid.NewGuid().ToString("N"));
        }
        // Windows has no Unix modes to set.
        if (OperatingSystem.IsWindows()) { Directory.CreateDirectory(folder); return; }
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder, mode);
        // Set even when the folder already existed. A new folder's mode is reduced by the umask,
        // and an old one keeps whatever it had.
        File.SetUnixFileMode(folder, mode);
    }
}
