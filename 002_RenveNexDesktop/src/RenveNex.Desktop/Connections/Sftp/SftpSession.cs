using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// One SSH/SFTP session to a host. Wraps SSH.NET, a managed implementation, so the password
/// never goes through an interpreter or the command line.
///
/// Not safe to share between concurrent operations: SFTP's packet protocol is sequential.
/// </summary>
public sealed class SftpSession : IRemoteFileSystem
{
    private readonly SftpClient _client;

    private string _home = "/";

    public SftpSession(ConnectionInfo info, TimeSpan? keepAlive = null)
    {
        _client = new SftpClient(info);

        // Stops NAT devices and strict firewalls dropping an idle session mid-way through a
        // long transfer.
        if (keepAlive is { } interval)
        {
            _client.KeepAliveInterval = interval;
        }
    }

    /// <summary>
    /// Fires while connecting with the server's key, so the caller can show it and decide
    /// whether to trust it.
    /// </summary>
    public event EventHandler<HostKeyEventArgs> HostKeyReceived
    {
        add => _client.HostKeyReceived += value;
        remove => _client.HostKeyReceived -= value;
    }

    public string HomeDirectory => _home;

    public bool IsConnected => _client.IsConnected;

    public async Task ConnectAsync(CancellationToken token)
    {
        await _client.ConnectAsync(token).ConfigureAwait(false);

        // Resolve the login directory once: the file list needs somewhere to open.
        _home = RemotePath.Normalise(_client.WorkingDirectory);
    }

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token)
    {
        var entries = new List<RemoteEntry>();
        await foreach (var file in _client.ListDirectoryAsync(path, token).ConfigureAwait(false))
        {
            if (file.Name is "." or "..")
            {
                continue;
            }

            entries.Add(ToEntry(file));
        }

        // Directories first and each group by name, which is how a file listing is expected to
        // read.
        entries.Sort((left, right) =>
        {
            if (left.IsDirectory != right.IsDirectory)
            {
                return right.IsDirectory.CompareTo(left.IsDirectory);
            }

            return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        });

        return entries;
    }

    public async Task<RemoteEntry?> StatAsync(string path, CancellationToken token)
    {
        try
        {
            return ToEntry(await _client.GetAsync(path, token).ConfigureAwait(false));
        }
        catch (SftpPathNotFoundException)
        {
            return null;
        }
    }

    public Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken token)
    {
        IProgress<DownloadFileProgressReport>? relay = progress is null
            ? null
            : new Relay<DownloadFileProgressReport>(report => progress.Report((long)report.TotalBytesDownloaded));

        return _client.DownloadFileAsync(remotePath, destination, relay, token);
    }

    public Task UploadAsync(Stream source, string remotePath, bool overwrite, IProgress<long>? progress, CancellationToken token)
    {
        IProgress<UploadFileProgressReport>? relay = progress is null
            ? null
            : new Relay<UploadFileProgressReport>(report => progress.Report((long)report.TotalBytesUploaded));

        return _client.UploadFileAsync(source, remotePath, overwrite, relay, token);
    }

    public Task CreateDirectoryAsync(string path, CancellationToken token)
        => _client.CreateDirectoryAsync(path, token);

    public Task RenameAsync(string from, string to, CancellationToken token)
        => _client.RenameFileAsync(from, to, token);

    public Task DeleteAsync(string path, bool isDirectory, CancellationToken token)
        => isDirectory ? _client.DeleteDirectoryAsync(path, token) : _client.DeleteFileAsync(path, token);

    public async Task ChangePermissionsAsync(string path, short mode, CancellationToken token)
    {
        // SSH.NET's SetPermissions takes the mode written as octal digits, so hand it the
        // permission bits alone in that form.
        ISftpFile file = await _client.GetAsync(path, token).ConfigureAwait(false);
        short chmod = ToOctalDigits(mode);
        await Task.Run(() => file.SetPermissions(chmod), token).ConfigureAwait(false);
    }

    private static short ToOctalDigits(short mode)
    {
        // rw- r-- --- as 640: the permission bits written in octal, then read back as if
        // the digits were a decimal number.
        string digits = Convert.ToString(mode & 0b111111111, 8);
        return short.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
    }

    public Task<bool> ExistsAsync(string path, CancellationToken token)
        => _client.ExistsAsync(path, token);

    public void Dispose()
    {
        try
        {
            _client.Dispose();
        }
        catch (Exception)
        {
            // Already gone — a session can be severed by either end before we close it, and
            // there is nothing useful left to do with the failure.
        }
    }

    private static RemoteEntry ToEntry(ISftpFile file) => new(
        Name: file.Name,
        FullPath: RemotePath.Normalise(file.FullName),
        IsDirectory: file.IsDirectory,
        Size: file.Length,
        Modified: new DateTimeOffset(DateTime.SpecifyKind(file.LastWriteTimeUtc, DateTimeKind.Utc)),
        Permissions: RemoteEntry.PackPermissions(
            file.OwnerCanRead, file.OwnerCanWrite, file.OwnerCanExecute,
            file.GroupCanRead, file.GroupCanWrite, file.GroupCanExecute,
            file.OthersCanRead, file.OthersCanWrite, file.OthersCanExecute))
    {
        IsSymbolicLink = file.IsSymbolicLink,
    };

    /// <summary>
    /// Turns an exception from the SFTP layer into something a person can act on.
    /// </summary>
    public static string Describe(Exception exception) => exception switch
    {
        SftpPermissionDeniedException => "Sem permissão para esta operação no servidor.",
        SftpPathNotFoundException => "O caminho já não existe no servidor.",
        SshAuthenticationException => "As credenciais foram recusadas na ligação SFTP.",
        SshConnectionException => "A ligação SFTP caiu.",
        SshOperationTimeoutException => "O servidor não respondeu a tempo.",
        System.Net.Sockets.SocketException => "Não foi possível contactar o servidor.",
        OperationCanceledException => "Operação cancelada.",
        UnauthorizedAccessException => "Sem permissão para escrever no disco local.",
        IOException io => "Erro de ficheiro: " + io.Message,
        _ => exception.Message,
    };

    private sealed class Relay<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public Relay(Action<T> handler) => _handler = handler;

        public void Report(T value) => _handler(value);
    }
}
