using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenveNex.App.Connections.Sftp;

/// <summary>A remote file with its path relative to the selection root, used to rebuild folders locally.</summary>
public sealed record RemoteFileRef(RemoteEntry Entry, string RelativePath);

/// <summary>Progress while walking a tree: how many files were found and the folder being read.</summary>
public readonly record struct WalkProgress(int Files, string Folder);

/// <summary>
/// Recursive helpers built on the protocol-agnostic file system, so SFTP and FTP behave the same.
/// </summary>
public static class RemoteOperations
{
    /// <summary>
    /// Folders deeper than this below the selection are not listed, and their files are left out
    /// without an error.
    /// </summary>
    private const int MaxDepth = 40;

    /// <summary>
    /// Walks a selection and returns every regular file it contains, with its relative path.
    /// Symbolic links are skipped so a link cannot make the walk loop or escape the tree.
    /// </summary>
    public static async Task<IReadOnlyList<RemoteFileRef>> EnumerateFilesAsync(
        IRemoteFileSystem fileSystem, RemoteEntry root, CancellationToken token,
        IProgress<WalkProgress>? progress = null, int alreadyFound = 0)
    {
        List<RemoteFileRef> found = [];

        // A single file is returned under its own name, so a link to a file is kept like any file.
        if (!root.IsDirectory)
        {
            found.Add(new RemoteFileRef(root, root.Name));
            progress?.Report(new WalkProgress(alreadyFound + 1, root.FullPath));
            return found;
        }

        // Only directory links reach this check, and they give an empty list rather than being
        // followed.
        if (root.IsSymbolicLink)
            return found;

        await WalkAsync(fileSystem, root.FullPath, root.Name, found, 0, token, progress,
            alreadyFound).ConfigureAwait(false);
        return found;
    }

    private static async Task WalkAsync(
        IRemoteFileSystem fileSystem, string path, string relative,
        List<RemoteFileRef> found, int depth, CancellationToken token,
        IProgress<WalkProgress>? progress, int alreadyFound)
    {
        token.ThrowIfCancellationRequested();
        // The root is depth 0, so at most 40 levels are listed.
        if (depth >= MaxDepth)
            return;

        // Adding alreadyFound keeps the count rising across several selections walked one after
        // another.
        progress?.Report(new WalkProgress(alreadyFound + found.Count, path));
        IReadOnlyList<RemoteEntry> children = await fileSystem.ListAsync(path, token)
            .ConfigureAwait(false);

        // Files first, then folders, so the order is stable between lists.
        foreach (RemoteEntry entry in children.Where(candidate => !candidate.IsDirectory))
            found.Add(new RemoteFileRef(entry, Child(relative, entry.Name)));

        // Folders that are links are skipped here for the same reason as the root.
        foreach (RemoteEntry entry in children.Where(candidate => candidate.IsDirectory))
        {
            if (entry.IsSymbolicLink)
                continue;
            await WalkAsync(fileSystem, entry.FullPath, Child(relative, entry.Name), found,
                depth + 1, token, progress, alreadyFound).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An empty prefix gives the bare name, so paths never start with a slash, e.g. "docs" +
    /// "a.png" gives "docs/a.png".
    /// </summary>
    private static string Child(string relative, string name)
        => relative.Length == 0 ? name : relative + "/" + name;

    /// <summary>Deletes a remote file or a folder together with everything inside it.</summary>
    public static async Task DeleteRecursiveAsync(IRemoteFileSystem fileSystem, RemoteEntry entry,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (!entry.IsDirectory || entry.IsSymbolicLink)
        {
            // A link is removed as what it is, never followed down a second time.
            await fileSystem.DeleteAsync(entry.FullPath, false, token).ConfigureAwait(false);
            return;
        }

        // Children go first so the folder is empty when it is removed. An exception stops the
        // loop, and entries already deleted stay deleted.
        IReadOnlyList<RemoteEntry> children = await fileSystem.ListAsync(entry.FullPath, token)
            .ConfigureAwait(false);
        foreach (RemoteEntry child in children)
            await DeleteRecursiveAsync(fileSystem, child, token).ConfigureAwait(false);

        await fileSystem.DeleteAsync(entry.FullPath, true, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds a name that is not already used on the remote side, so a paste never overwrites a
    /// file silently. The first choice is kept when it is free.
    /// </summary>
    public static async Task<string> UniqueRemoteNameAsync(IRemoteFileSystem fileSystem,
        string directory, string name, CancellationToken token)
    {
        if (!await fileSystem.ExistsAsync(RemotePath.Combine(directory, name), token).ConfigureAwait(false))
            return name;

        (string stem, string extension) = SplitExtension(name);
        // This tries " (2)" to " (999)", one existence check per attempt, before falling back to a
        // 32-digit hex suffix.
        for (int attempt = 2; attempt < 1000; attempt++)
        {
            string candidate = $"{stem} ({attempt}){extension}";
            if (!await fileSystem.ExistsAsync(RemotePath.Combine(directory, candidate), token).ConfigureAwait(false))
                return candidate;
        }
        return $"{stem} ({Guid.NewGuid():N}){extension}";
    }

    /// <summary>
    /// Finds a free name next to a local path by appending " (2)", so downloaded copies never
    /// overwrite an existing file.
    /// </summary>
    public static string UniqueLocalPath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;

        string? directory = Path.GetDirectoryName(path);
        (string stem, string extension) = SplitExtension(Path.GetFileName(path));
        for (int attempt = 2; attempt < 1000; attempt++)
        {
            // GetDirectoryName gives null for a root path, and "" keeps Combine from failing.
            string candidate = Path.Combine(directory ?? "", $"{stem} ({attempt}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
        return Path.Combine(directory ?? "", $"{stem} ({Guid.NewGuid():N}){extension}");
    }

    /// <summary>
    /// Only the last dot counts, so "archive.tar.gz" becomes "archive.tar (2).gz". A leading dot is
    /// not an extension, so ".bashrc" becomes ".bashrc (2)".
    /// </summary>
    private static (string Stem, string Extension) SplitExtension(string name)
    {
        int dot = name.LastIndexOf('.');
        return dot > 0 ? (name[..dot], name[dot..]) : (name, "");
    }
}
