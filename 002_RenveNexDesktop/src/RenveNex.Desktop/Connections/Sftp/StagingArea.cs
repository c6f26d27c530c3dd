using System.IO;
using RenveNex.Core.Storage;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Where remote files are held while their window is open. Fresh for each app session, so it
/// can be emptied when the session ends.
/// </summary>
public sealed class StagingArea : IDisposable
{
    private const string LockFileName = "session.lock";
    private const string SessionPrefix = "s-";

    private readonly string _root;

    // Held for the life of the session so other instances know not to sweep this folder, and
    // can tell it from one a crashed session left behind.
    private FileStream? _lock;

    private StagingArea(string root, FileStream sessionLock)
    {
        _root = root;
        _lock = sessionLock;
    }

    public string Root => _root;

    public static StagingArea Create() => CreateUnder(AppPaths.StagingDirectory);

    /// <summary>
    /// Separated out for tests, which use a scratch directory rather than the user's.
    /// </summary>
    public static StagingArea CreateUnder(string stagingRoot)
    {
        Directory.CreateDirectory(stagingRoot);

        string root = Path.Combine(stagingRoot, SessionPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);

        // The one thing that proves this folder belongs to a live session. Other instances can
        // still open it for reading, and the file goes away when the handle is closed.
        FileStream sessionLock = new(
            Path.Combine(root, LockFileName),
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.Read | FileShare.Delete,
            bufferSize: 1,
            FileOptions.DeleteOnClose);

        return new StagingArea(root, sessionLock);
    }

    /// <summary>
    /// Puts the remote file's name under a folder of its own, rather than flattening
    /// /etc/nginx/nginx.conf and /var/log/nginx/nginx.conf onto the same path.
    /// </summary>
    public string PathFor(string remotePath)
    {
        string folder = RemotePath.Parent(remotePath);
        string hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folder)))
            .ToLowerInvariant()[..12];

        string safe = RemotePath.ToSafeLocalName(RemotePath.Name(remotePath));

        string full = Path.GetFullPath(Path.Combine(_root, hash, safe));
        string prefix = Path.GetFullPath(_root) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"O nome remoto '{remotePath}' tentou sair da pasta de trabalho.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        return full;
    }

    /// <summary>
    /// Overwrites each file with random bytes before deleting it, so nothing is left for
    /// undelete to find. An SSD rarely writes in place, so this isn't a guarantee against a
    /// disk forensics tool.
    /// </summary>
    public void Wipe()
    {
        _lock?.Dispose();
        _lock = null;

        WipeDirectory(_root);
    }

    public void Dispose() => Wipe();

    /// <summary>
    /// Removes sessions left behind by another instance that crashed instead of closing.
    /// Live sessions hold their lock file open, which is what this checks.
    /// </summary>
    public static int SweepOrphans() => SweepOrphansUnder(AppPaths.StagingDirectory);

    public static int SweepOrphansUnder(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot))
        {
            return 0;
        }

        int removed = 0;
        foreach (string directory in Directory.EnumerateDirectories(stagingRoot, SessionPrefix + "*"))
        {
            if (IsOrphan(directory))
            {
                WipeDirectory(directory);
                removed++;
            }
        }

        return removed;
    }

    private static bool IsOrphan(string folder)
    {
        string lockFile = Path.Combine(folder, LockFileName);
        if (!File.Exists(lockFile))
        {
            // Created with the folder, so this is a partial creation or unrelated — safe to take.
            return true;
        }

        try
        {
            using FileStream probe = new(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true; // We could take it exclusively, so nothing is running this session.
        }
        catch (IOException)
        {
            return false; // Locked — a live session owns it.
        }
        catch (UnauthorizedAccessException)
        {
            return false; // Can't tell; leave it alone rather than guess.
        }
    }

    private static void WipeDirectory(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            Scrub(file);
        }

        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception)
        {
            // Best effort: another process may briefly hold a file in it (an indexer, a preview
            // handler). Whatever's left has been overwritten above, and the orphan sweep mops
            // it up on a later run.
        }
    }

    private static void Scrub(string path)
    {
        try
        {
            FileInfo info = new(path);
            if (info.IsReadOnly)
            {
                info.IsReadOnly = false;
            }

            long length = info.Length;
            if (length > 0)
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.None);
                byte[] noise = new byte[Math.Min(length, 64 * 1024)];
                long written = length;

                while (written > 0)
                {
                    int chunk = (int)Math.Min(written, noise.Length);
                    System.Security.Cryptography.RandomNumberGenerator.Fill(noise.AsSpan(0, chunk));
                    stream.Write(noise, 0, chunk);
                    written -= chunk;
                }

                stream.Flush(flushToDisk: true);
                stream.SetLength(0);
            }

            File.Delete(path);
        }
        catch (Exception)
        {
            // Best effort: another process may briefly hold the file; the folder delete and the
            // orphan sweep try again.
        }
    }
}
