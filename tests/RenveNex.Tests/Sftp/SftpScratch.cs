using Renci.SshNet;
using RenveNex.Desktop.Connections.Sftp;

namespace RenveNex.Tests.Sftp;

/// <summary>
/// A session to the loopback sshd and a fresh folder in the test user's home, which is on this
/// machine too, so a test can look at the result on disk. Removed again on dispose.
/// </summary>
internal sealed class SftpScratch : IDisposable
{
    public SftpSession Session { get; }
    public IRemoteFileSystem Files => Session;
    public string Remote { get; }
    public string Local { get; } = Directory.CreateTempSubdirectory("sftp-local-").FullName;

    private SftpScratch(SftpSession session, string remote) => (Session, Remote) = (session, remote);

    public static async Task<SftpScratch> OpenAsync()
    {
        var session = new SftpSession(new ConnectionInfo(TestServers.Host, TestServers.Ssh, TestServers.User,
            new PasswordAuthenticationMethod(TestServers.User, TestServers.Password)));
        await session.ConnectAsync(CancellationToken.None);
        var remote = RemotePath.Combine(session.HomeDirectory, "t-" + Guid.NewGuid().ToString("N")[..8]);
        await ((IRemoteFileSystem)session).CreateDirectoryAsync(remote);
        return new SftpScratch(session, remote);
    }

    /// <summary>Writes a remote file as the test user, so the server may change it later.</summary>
    public async Task<string> PutAsync(string name, string text)
    {
        var path = RemotePath.Combine(Remote, name);
        await Files.UploadAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), path, true);
        return path;
    }

    public void Dispose()
    {
        Session.Dispose();
        Directory.Delete(Remote, true);
        Directory.Delete(Local, true);
    }
}
