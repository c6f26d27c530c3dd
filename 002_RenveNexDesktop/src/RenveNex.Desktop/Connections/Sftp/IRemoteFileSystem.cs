namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// The part of SFTP that the window needs, on its own so the window can be
/// driven by a stand-in in design time and so the wrappers around SSH.NET do not
/// reach the UI.
/// </summary>
public interface IRemoteFileSystem {
    /// <summary>The directory the login starts in.</summary>
    string HomeDirectory { get; }

    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token);
    Task<RemoteEntry?> StatAsync(string path, CancellationToken token = default);
    Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
    Task UploadAsync(Stream source, string remotePath, bool overwrite, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
    Task CreateDirectoryAsync(string path, CancellationToken token = default);
    Task RenameAsync(string from, string to, CancellationToken token = default);
    Task DeleteAsync(string path, bool isDirectory, CancellationToken token = default);
    Task ChangePermissionsAsync(string path, short mode, CancellationToken token = default);
    Task<bool> ExistsAsync(string path, CancellationToken token);
}
