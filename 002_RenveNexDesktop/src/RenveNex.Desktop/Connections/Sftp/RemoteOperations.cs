namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Jobs that walk a remote tree and answer questions about it. They stay pure with respect to
/// the view, so the progress, cancellation and error reporting around them can change.
/// </summary>
public static class RemoteOperations
{
    /// <summary>
    /// How deep a recursive operation will walk. A cycle made of several directories, or
    /// Windows-style junctions, bypass the symbolic link test, so this stays as a backstop.
    /// </summary>
    private const int MaxDepth = 40;

    /// <summary>
    /// Files that would be transferred by dragging <paramref name="root"/>, each with the name
    /// it will have inside the chosen folder. A selected file is returned under its own name;
    /// a symbolic link to a directory yields nothing.
    /// </summary>
    public static async Task<IReadOnlyList<RemoteFileRef>> EnumerateFilesAsync(
        IRemoteFileSystem fileSystem,
        RemoteEntry root,
        CancellationToken token,
        IProgress<WalkProgress>? progress = null,
        int alreadyFound = 0)
    {
        var found = new List<RemoteFileRef>();
        if (root.IsDirectory)
        {
            if (root.IsSymbolicLink)
            {
                // An empty list, with no progress reported.
                return found;
            }

            await WalkAsync(fileSystem, root.FullPath, root.Name,
                found, depth: 0, token, progress, alreadyFound).ConfigureAwait(false);
            return found;
        }

        found.Add(new RemoteFileRef(root, root.Name));
        progress?.Report(new WalkProgress(alreadyFound + 1, root.FullPath));
        return found;
    }

    private static async Task WalkAsync(
        IRemoteFileSystem fileSystem,
        string path,
        string relative,
        List<RemoteFileRef> found,
        int depth,
        CancellationToken token,
        IProgress<WalkProgress>? progress,
        int alreadyFound)
    {
        token.ThrowIfCancellationRequested();
        // Directories at depth 40 or deeper are neither listed nor reported, and the walk ends
        // there silently.
        if (depth >= MaxDepth)
        {
            return;
        }

        // The count is offset by alreadyFound so progress keeps one running total across several
        // selected roots.
        progress?.Report(new WalkProgress(alreadyFound + found.Count, path));
        var listed = await fileSystem.ListAsync(path, token).ConfigureAwait(false);

        // A directory's own files are added before anything from its subdirectories.
        foreach (var entry in listed.Where(candidate => !candidate.IsDirectory))
        {
            found.Add(new RemoteFileRef(entry, Child(relative, entry.Name)));
        }

        // Symbolic links to directories are not followed: that is where a cycle hides.
        foreach (var entry in listed.Where(candidate => candidate.IsDirectory))
        {
            if (!entry.IsSymbolicLink)
            {
                await WalkAsync(fileSystem, entry.FullPath, Child(relative, entry.Name), found,
                    depth + 1, token, progress, alreadyFound).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Remote relative paths always use "/": Child("docs", "a.txt") gives "docs/a.txt". An empty
    /// prefix yields the bare name.
    /// </summary>
    private static string Child(string relative, string name) =>
        relative.Length == 0 ? name : relative + "/" + name;

    /// <summary>
    /// Removing a directory that still has contents fails on some servers, so this deletes the
    /// children first. Symbolic links are removed themselves and never followed.
    /// </summary>
    public static async Task DeleteRecursiveAsync(
        IRemoteFileSystem fileSystem,
        RemoteEntry entry,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // A link is deleted as a file even when it points to a directory, so the target's contents
        // are left alone.
        if (!entry.IsDirectory || entry.IsSymbolicLink)
        {
            await fileSystem.DeleteAsync(entry.FullPath, isDirectory: false, token).ConfigureAwait(false);
            return;
        }

        var children = await fileSystem.ListAsync(entry.FullPath, token).ConfigureAwait(false);
        foreach (var child in children)
        {
            await DeleteRecursiveAsync(fileSystem, child, token).ConfigureAwait(false);
        }
        // Runs only after every child has been deleted.
        await fileSystem.DeleteAsync(entry.FullPath, isDirectory: true, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The file's own name while it is free, otherwise with <c> (2)</c>, <c> (3)</c>... added.
    /// </summary>
    public static async Task<string> UniqueRemoteNameAsync(
        IRemoteFileSystem fileSystem,
        string directory,
        string name,
        CancellationToken token)
    {
        if (!await fileSystem.ExistsAsync(RemotePath.Combine(directory, name), token).ConfigureAwait(false))
        {
            return name;
        }

        var (stem, extension) = SplitExtension(name);
        for (var attempt = 2; attempt < 1000; attempt++)
        {
            var candidate = $"{stem} ({attempt}){extension}";
            if (!await fileSystem.ExistsAsync(RemotePath.Combine(directory, candidate), token)
                .ConfigureAwait(false))
            {
                return candidate;
            }
        }
        // Reached only after names (2) to (999) are all taken. The "N" format gives 32 hex digits
        // without hyphens.
        return $"{stem} ({Guid.NewGuid():N}){extension}";
    }

    /// <summary>
    /// The local equivalent of <see cref="UniqueRemoteNameAsync"/>, used when several downloads
    /// are issued together and would otherwise all choose the same destination.
    /// </summary>
    public static string UniqueLocalPath(string path)
    {
        // An existing directory of that name also blocks the path.
        if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
        {
            return path;
        }

        // GetDirectoryName returns null for a root path. Then Combine with "" leaves only the new
        // file name.
        var directory = System.IO.Path.GetDirectoryName(path) ?? "";
        var (stem, extension) = SplitExtension(System.IO.Path.GetFileName(path));
        for (var attempt = 2; attempt < 1000; attempt++)
        {
            var candidate = System.IO.Path.Combine(directory, $"{stem} ({attempt}){extension}");
            if (!System.IO.File.Exists(candidate) && !System.IO.Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        return System.IO.Path.Combine(directory, $"{stem} ({Guid.NewGuid():N}){extension}");
    }

    private static (string Stem, string Extension) SplitExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        // A dot at index 0 is not an extension, so ".bashrc" keeps its whole name as the stem.
        // Only the last dot splits: "a.tar.gz" becomes ("a.tar", ".gz"), so copies read "a.tar
        // (2).gz".
        return dot > 0
            ? (name[..dot], name[dot..])
            : (name, "");
    }
}
