namespace RenveNex.App.Connections.Sftp;

/// <summary>
/// The part of SFTP that the window needs, on its own so the window can be
/// driven by a stand-in in design time and so the wrappers around SSH.NET do not
/// reach the UI.
/// </summary>
public interface IRemoteFileSystem {
    /// <summary>The directory the login starts in.</summary>
    string HomeDirectory { get; }

    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token);
    Task<RemoteEntry> StatAsync(string path, CancellationToken token);
    Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken token);
    Task UploadAsync(Stream source, string remotePath, bool overwrite, IProgress<long>? progress, CancellationToken token);
    Task CreateDirectoryAsync(string path, CancellationToken token);
    Task RenameAsync(string from, string to, CancellationToken token);
    Task DeleteAsync(string path, bool isDirectory, CancellationToken token);
    Task ChangePermissionsAsync(string path, short mode, CancellationToken token);
    Task<bool> ExistsAsync(string path, CancellationToken token);
}
