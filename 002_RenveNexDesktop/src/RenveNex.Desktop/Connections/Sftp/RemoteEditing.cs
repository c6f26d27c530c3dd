using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// A file that was opened for editing and has not been put away yet.
///
/// Two kinds of record travel together because they are about different questions.
/// <see cref="AgreedHash"/> answers "is there anything here I have not sent": it is what the
/// staging folder held when the remote and it last agreed - at open, and again after a send.
/// The remote fields answer "has the server changed underneath me", which is the conflict
/// question, and the two must be separate: after a send the remote has changed on purpose.
/// </summary>
public sealed class RemoteEditEntry
{
    /// <summary>
    /// Where the file lives on the server.
    /// </summary>
    public required string Remote { get; init; }

    /// <summary>
    /// Where it was staged on this machine.
    /// </summary>
    public required string Local { get; init; }

    /// <summary>
    /// When the server reported this file as last modified, when the remote and the
    /// staging folder last agreed.
    /// </summary>
    internal DateTimeOffset RemoteStamp { get; set; }

    internal long RemoteSize { get; set; }

    internal byte[] AgreedHash { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// The permissions at the moment it was staged, restored when it is sent back,
    /// so that saving a file never is what turns its execute bit off.
    /// </summary>
    internal short Mode { get; set; }

    /// <summary>
    /// Whether there is anything on this file that has not gone back to the server.
    /// </summary>
    public bool HasUnsentChange { get; internal set; }

    /// <summary>
    /// The file's name, taken from its remote path.
    /// </summary>
    public string Name => RemotePath.Name(Remote);
}

/// <summary>
/// Lifecycle of remote files opened for editing, and the only thing that writes them back.
///
/// The manager owns the decision that a file really changed rather than that something
/// wrote to it, so no caller has to reconstruct that rule.
/// </summary>
public sealed class RemoteEditManager : IDisposable
{
    // A run of writes has to read as one change, because an editor's save is often several
    // writes. Three-quarters of a second is long enough that a save completes, and short
    // enough that the prompt that follows it does not look slow.
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(750);

    private readonly ConcurrentDictionary<string, RemoteEditEntry> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounce = new(StringComparer.OrdinalIgnoreCase);
    private readonly IRemoteFileSystem _fileSystem;
    private readonly StagingArea _staging;
    private readonly FileSystemWatcher _watcher;
    private readonly string _sessionFolder;

    /// <summary>
    /// Starts watching the staging area for saves.
    /// </summary>
    /// <param name="fileSystem">The remote the files come from and go back to.</param>
    /// <param name="staging">The staging area files are downloaded into.</param>
    public RemoteEditManager(IRemoteFileSystem fileSystem, StagingArea staging)
    {
        _fileSystem = fileSystem;
        _staging = staging;
        _sessionFolder = Path.GetFileName(staging.Root.TrimEnd(Path.DirectorySeparatorChar));
        _watcher = new FileSystemWatcher(staging.Root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _watcher.Changed += OnTouched;
        _watcher.Created += OnTouched;
        _watcher.Renamed += OnTouched;
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Opens one staged file, and tells whether something took it.
    /// </summary>
    public Func<string, bool> Launch { get; init; } = Launcher;

    /// <summary>
    /// Opens a staged file in one named application.
    /// </summary>
    public Func<string, string, bool> LaunchWith { get; init; } = SystemOpener.OpenWith;

    /// <summary>
    /// Raised when a staged file has settled with content the remote does not have.
    /// </summary>
    public event Action<RemoteEditEntry>? ChangeDetected;

    /// <summary>
    /// The files with changes the remote does not have.
    /// </summary>
    public IReadOnlyCollection<RemoteEditEntry> Unsent =>
        _open.Values.Where(entry => entry.HasUnsentChange).ToArray();

    /// <summary>
    /// Downloads one file into the staging area, opens it, and watches it.
    /// </summary>
    /// <param name="file">What to fetch.</param>
    /// <param name="token">Cancellation.</param>
    /// <param name="application">The application to open the staged file with, or <c>null</c> for the system's choice.</param>
    /// <returns>The new entry, and whether something opened the file.</returns>
    public async Task<(RemoteEditEntry Entry, bool Launched)> OpenAsync(RemoteEntry file, CancellationToken token, string? application = null)
    {
        var local = _staging.PathFor(file.FullPath);
        await using (var destination = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None))
            await _fileSystem.DownloadAsync(file.FullPath, destination, cancellationToken: token).ConfigureAwait(false);

        var entry = new RemoteEditEntry { Remote = file.FullPath, Local = local };
        Agree(entry, file);
        _open[Key(local)] = entry;

        return (entry, application is null ? Launch(local) : LaunchWith(local, application));
    }

    /// <summary>
    /// Opens an already-open staged file in another application, without changing what we send
    /// back or creating another entry for the same remote file.
    /// </summary>
    public bool OpenWith(RemoteEditEntry entry, string application) =>
        LaunchWith(entry.Local, application);

    /// <summary>
    /// Sends one file back.
    /// </summary>
    /// <param name="entry">What to send.</param>
    /// <param name="confirmOverwrite">Asked only when the remote changed since it and the staged file last agreed. <c>false</c> gives up quietly.</param>
    /// <param name="token">Cancellation.</param>
    /// <returns>True when something was sent.</returns>
    public async Task<bool> UploadAsync(RemoteEditEntry entry, Func<Task<bool>> confirmOverwrite, CancellationToken token)
    {
        var current = await _fileSystem.StatAsync(entry.Remote, token).ConfigureAwait(false);
        if (current is not null && (current.Modified != entry.RemoteStamp || current.Size != entry.RemoteSize)
            && !await confirmOverwrite().ConfigureAwait(false))
            return false;

        await using (var source = new FileStream(entry.Local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            await _fileSystem.UploadAsync(source, entry.Remote, overwrite: true, cancellationToken: token).ConfigureAwait(false);

        if (entry.Mode != 0)
            try { await _fileSystem.ChangePermissionsAsync(entry.Remote, entry.Mode, token).ConfigureAwait(false); } catch (Exception) { }

        var after = await _fileSystem.StatAsync(entry.Remote, token).ConfigureAwait(false);
        if (after is not null)
            Agree(entry, after);

        entry.HasUnsentChange = false;
        return true;
    }

    /// <summary>
    /// Stops tracking one file, dropping whatever it had not sent.
    /// </summary>
    /// <param name="entry">What to forget.</param>
    public void Forget(RemoteEditEntry entry)
    {
        entry.HasUnsentChange = false;
        _open.TryRemove(Key(entry.Local), out _);
    }

    /// <summary>
    /// Releases the file watcher when the UI is torn down.
    /// </summary>
    public void Dispose()
    {
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        foreach (var cancellation in _debounce.Values)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }

        _debounce.Clear();
    }

    private string Key(string path)
    {
        var marker = Path.DirectorySeparatorChar + _sessionFolder + Path.DirectorySeparatorChar;
        var at = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // Outside the session's staging folder: use the path as given.
        return at < 0 ? path : path[(at + 1)..];
    }

    private static void Agree(RemoteEditEntry entry, RemoteEntry remote)
    {
        entry.AgreedHash = Hash(entry.Local);
        entry.RemoteStamp = remote.Modified;
        entry.RemoteSize = remote.Size;
        entry.Mode = remote.Permissions;
    }

    private void OnTouched(object sender, FileSystemEventArgs e)
    {
        var key = Key(e.FullPath);
        if (!_open.ContainsKey(key))
            return;

        var settle = new CancellationTokenSource();
        if (_debounce.TryRemove(key, out var previous))
        {
            previous.Cancel();
            previous.Dispose();
        }

        _debounce[key] = settle;
        _ = SettleAsync(key, settle.Token);
    }

    private async Task SettleAsync(string key, CancellationToken token)
    {
        try
        {
            await Task.Delay(Debounce, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!_open.TryGetValue(key, out var entry))
            return;

        // Settled, so this is the saved file and not the editor half-way through it. A file
        // that cannot be read hashes to nothing, and that is not taken for a change.
        var held = Hash(entry.Local);
        if (held.Length == 0 || held.SequenceEqual(entry.AgreedHash))
            return;

        entry.HasUnsentChange = true;
        ChangeDetected?.Invoke(entry);
    }

    /// <summary>
    /// Hashes a staged file.
    ///
    /// Several times, holding off in between, because an editor may still hold the file.
    /// Empty when it cannot be read.
    /// </summary>
    /// <param name="path">The file to hash.</param>
    private static byte[] Hash(string path)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                return SHA256.HashData(stream);
            }
            catch (IOException)
            {
                Thread.Sleep(120);
            }
            catch (Exception)
            {
                break;
            }
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Opens one staged file: the platform's handler first, then a text application.
    ///
    /// A file whose own type has no opener on a machine should still open as text.
    /// </summary>
    /// <param name="path">The file to open.</param>
    private static bool Launcher(string path) =>
        SystemOpener.Open(path) || SystemOpener.OpenAsText(path);
}
