/*
 * Adapts a FluentFTP async client to IRemoteFileSystem, so the same panel can drive FTP and SFTP.
 * The constructor maps the stored connection settings onto the client's config, port and user
 * name, and hooks up logging and certificate checks. Each public operation runs through
 * AloneAsync, which holds a one-slot semaphore so only one command is on the wire at a time, and
 * normalises remote paths before handing them to the client. A listing that comes back empty is
 * retried with other parsers and then as a bare name list, and each item becomes a RemoteEntry
 * with packed permission bits. Static helpers turn exceptions into messages for the user and into
 * retry verdicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using FluentFTP.Streams;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Connections.Sftp;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>FTP behind the same interface as SFTP, so one panel drives both.</summary>
/// <remarks>
/// A client is not safe for concurrent commands, so every operation holds the
/// semaphore. Transfers use the stream overloads; the caller opens the local file.
/// </remarks>
public sealed class FtpFileSystem : IRemoteFileSystem
{
    private readonly AsyncFtpClient _client;
    /// <summary>
    /// True only for FtpSecurity.Auto; ConnectAsync then either picks implicit TLS from the port or
    /// lets the library probe for a working profile.
    /// </summary>
    private readonly bool _autoDetect;
    private readonly int _port;
    /// <summary>
    /// Host and port joined as "host:port" form the key for remembered certificates, so the same
    /// host on another port is tracked as a different server.
    /// </summary>
    private readonly string _address;
    private readonly string _host;
    private readonly bool _missingGnuTls;
    private readonly FtpSessionLog? _log;
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);
    /// <summary>
    /// Holds "/" until ConnectAsync reads the server's working directory and stores its normalised
    /// form here.
    /// </summary>
    private string _home = "/";

    /// <summary>Whether the system store accepted this server, consulted only under GnuTLS.</summary>
    /// <remarks>
    /// GnuTLS consults only its own store, so a certificate the rest of the
    /// system accepts can reach the validation handler as untrusted.
    /// </remarks>
    public Func<X509Certificate2, string, bool> TrustedBySystem { get; init; }
        = static (certificate, host) => CertificateTrust.IsTrustedBySystem(certificate, host);

    /// <summary>
    /// Remembered certificate fingerprints, keyed by _address; init lets a caller substitute a
    /// different store.
    /// </summary>
    public KnownHosts Known { get; init; } = new(AppPaths.KnownCertificatesFile);

    public FtpFileSystem(RenveNex.Core.Model.Connection connection, string password,
        FtpSessionLog? log = null)
    {
        FtpSettings ftp = connection.Ftp;
        _autoDetect = ftp.Security == FtpSecurity.Auto;

        FtpConfig config = new()
        {
            EncryptionMode = ftp.Security switch
            {
                FtpSecurity.Explicit => FtpEncryptionMode.Explicit,
                FtpSecurity.Implicit => FtpEncryptionMode.Implicit,
                FtpSecurity.None => FtpEncryptionMode.None,
                _ => FtpEncryptionMode.Auto,
            },
            DataConnectionType = ftp.DataMode == FtpDataMode.Passive
                ? FtpDataConnectionType.AutoPassive
                : FtpDataConnectionType.AutoActive,
            ValidateAnyCertificate = ftp.IgnoreCertificateErrors,
            DownloadDataType = ftp.TransferMode == FtpTransferMode.Ascii
                ? FtpDataType.ASCII : FtpDataType.Binary,
            UploadDataType = ftp.TransferMode == FtpTransferMode.Ascii
                ? FtpDataType.ASCII : FtpDataType.Binary,
            ConnectTimeout = 20_000,
            ReadTimeout = 30_000,
        };

        // When encryption is off there is no TLS session to resume, so the warning below is only
        // raised for encrypted sessions that ask for resumption.
        if (config.EncryptionMode != FtpEncryptionMode.None && ftp.TlsResumption)
        {
            // The GnuTLS stream lets the data connection resume the control
            // connection's TLS session, which some servers demand before they
            // allow a transfer. Without the library the default stream is used.
            // FluentFTP.GnuTLS is not available to this build: always that path.
            _missingGnuTls = true;
        }

        // A port of zero or less means none was entered, so the default for the chosen security is
        // used instead.
        _port = connection.Port > 0
            ? connection.Port
            : ProtocolDefaults.FtpPort(ftp.Security);
        // An empty user name logs in as "anonymous", with whatever password was given.
        string user = connection.Username.Length > 0
            ? connection.Username
            : "anonymous";

        _client = new AsyncFtpClient(connection.Host, user, password, _port, config);
        _address = $"{connection.Host}:{_port}";
        _host = connection.Host;
        _log = log;
        if (_missingGnuTls)
        {
            log?.Append(LogKind.Warning,
                "O GnuTLS não está disponível neste computador: a retoma da sessão TLS " +
                "fica desligada e um servidor que a exija recusa as transferências.");
        }

        if (log != null)
        {
            // Recorder forwards the client's own log entries; without a session log the client
            // keeps its default logging.
            _client.Logger = new Recorder(log);
        }

        // When certificate errors are ignored the library accepts any certificate through
        // ValidateAnyCertificate, so the handler is not attached at all.
        if (!ftp.IgnoreCertificateErrors)
        {
            _client.ValidateCertificate += OnValidateCertificate;
        }
    }

    /// <summary>Whether the GnuTLS backend is actually in use for this session.</summary>
    public bool UsesGnuTls { get; }

    private void Note(string line)
    {
        _log?.Append(LogKind.Status, line);
    }

    /// <summary>Asked, on the client's listener thread, about a certificate outside the store.</summary>
    public Func<CertificateQuestion, bool>? ConfirmCertificate { get; set; }

    /// <summary>
    /// Setting e.Accept accepts the certificate; each early return that leaves it unset lets the
    /// client reject the connection. Checks go from cheapest to most intrusive: a clean policy
    /// result, then the system store, then remembered fingerprints, and only then the user.
    /// </summary>
    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        if (e.PolicyErrors == SslPolicyErrors.None)
        {
            e.Accept = true;
            return;
        }

        // Without a certificate there is nothing to fingerprint or show, so the connection is left
        // to fail.
        if (e.Certificate == null)
        {
            return;
        }

        X509Certificate2 certificate = new(e.Certificate);

        // GnuTLS renders its verdict from nothing but its own store, so a
        // certificate that verifies against the rest of the system can still
        // fail here. Such a certificate is accepted without asking and
        // without being remembered.
        if (UsesGnuTls && TrustedBySystem(certificate, _host))
        {
            e.Accept = true;
            return;
        }

        // The SHA-256 hash comes back as 64 hex characters, which is both the key stored in Known
        // and, once formatted, what the user is shown.
        string fingerprint = certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);

        // Known means this exact fingerprint was trusted earlier for this address; Changed means a
        // different one was stored, which the question below carries so the user can be warned.
        KnownHostDecision decision = Known.Evaluate(_address, fingerprint);
        if (decision == KnownHostDecision.Known)
        {
            e.Accept = true;
            return;
        }

        if (ConfirmCertificate == null)
        {
            // Nobody to ask: the client then reports the original error.
            return;
        }

        // The policy error text falls back to the enum name, e.g. "RemoteCertificateNameMismatch",
        // when the library gives no message.
        CertificateQuestion question = new(
            _address,
            certificate.Subject,
            certificate.Issuer,
            Format(fingerprint),
            certificate.NotAfter,
            string.IsNullOrEmpty(e.PolicyErrorMessage) ? e.PolicyErrors.ToString() : e.PolicyErrorMessage,
            decision == KnownHostDecision.Changed);

        if (!ConfirmCertificate(question))
        {
            return;
        }

        // Only a certificate the user confirmed is remembered, so the next connection to the same
        // address is accepted at the Known step without asking.
        Known.Trust(_address, fingerprint);
        e.Accept = true;
    }

    /// <summary>
    /// Splits the hex fingerprint into pairs joined by colons: "A1B2C3" becomes "A1:B2:C3". With an
    /// odd length the last character is dropped by the integer division.
    /// </summary>
    private static string Format(string fingerprint) =>
        string.Join(':', Enumerable.Range(0, fingerprint.Length / 2)
            .Select(i => fingerprint.Substring(i * 2, 2)));

    public string HomeDirectory => _home;

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// The wait sits outside the try, so a cancelled wait throws before the slot is taken and
    /// Release runs only for a slot actually acquired.
    /// </summary>
    private async Task<T> AloneAsync<T>(Func<Task<T>> operation, CancellationToken token)
    {
        await _oneAtATime.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    private async Task AloneAsync(Func<Task> operation, CancellationToken token)
    {
        await _oneAtATime.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await operation().ConfigureAwait(false);
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    public Task ConnectAsync(CancellationToken token)
    {
        return AloneAsync(async () =>
        {
            // In Auto mode a connection to the implicit-TLS default port skips the probing and
            // connects with implicit TLS straight away.
            if (_autoDetect && _port == ProtocolDefaults.FtpPort(FtpSecurity.Implicit))
            {
                // A dedicated TLS port leaves nothing to negotiate.
                _client.Config.EncryptionMode = FtpEncryptionMode.Implicit;
                await _client.Connect(token).ConfigureAwait(false);
            }
            else if (_autoDetect)
            {
                // AutoConnect tries connection profiles in turn and returns null when none works,
                // which is turned into an error asking the user to choose the security mode.
                FtpProfile? profile = await _client.AutoConnect(token).ConfigureAwait(false);
                if (profile == null)
                {
                    throw new FtpException(
                        "Não foi possível detectar automaticamente como ligar a este servidor. " +
                        "Escolha a protecção (implícita, explícita ou nenhuma) na ligação.");
                }
            }
            else
            {
                await _client.Connect(token).ConfigureAwait(false);
            }

            string working = await _client.GetWorkingDirectory(token).ConfigureAwait(false);
            // A blank reply from the server falls back to the root, so HomeDirectory is never
            // empty.
            _home = RemotePath.Normalise(string.IsNullOrWhiteSpace(working) ? "/" : working);
        }, token);
    }

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token)
    {
        // The listing, including any fallbacks, runs while the semaphore is held, so fallback
        // commands cannot interleave with other operations.
        return AloneAsync(() => ListOnTheWireAsync(path, token), token);
    }

    /// <summary>One listing, or several tried in turn when it comes back empty.</summary>
    /// <remarks>
    /// An empty result is the only sign that the listing should be tried
    /// again another way.
    /// </remarks>
    private async Task<IReadOnlyList<RemoteEntry>> ListOnTheWireAsync(string path, CancellationToken token)
    {
        string target = RemotePath.Normalise(path);
        FtpListItem[] items = await _client.GetListing(target, token).ConfigureAwait(false);
        if (items.Length == 0)
        {
            items = await ListTheHardWayAsync(target, token).ConfigureAwait(false);
        }

        List<RemoteEntry> result = new(items.Length);
        foreach (FtpListItem item in items)
        {
            // The entries "." and ".." are dropped so the panel shows only real children.
            if (item.Name is "." or "..")
            {
                continue;
            }

            result.Add(ToEntry(item));
        }

        // Directories sort before files, then names ascending ignoring case. For a directory left
        // and a file right, false.CompareTo(true) gives -1, so the directory comes first.
        result.Sort((left, right) =>
        {
            if (left.IsDirectory != right.IsDirectory)
            {
                return right.IsDirectory.CompareTo(left.IsDirectory);
            }

            return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        });

        return result;
    }

    /// <summary>Tries the other parsers, then a listing without paths, until something answers.</summary>
    /// <remarks>
    /// Each parser other than the one in use is tried in turn; when none of
    /// them finds anything, one more listing is asked for without paths.
    /// Any failure yields an empty listing.
    /// </remarks>
    private async Task<FtpListItem[]> ListTheHardWayAsync(string target, CancellationToken token)
    {
        // The parser in use on entry; restored in finally, unless a fallback parser succeeded and
        // replaced it here.
        FtpParser original = _client.Config.ListingParser;
        try
        {
            // Only the Unix and Windows parsers are tried, skipping whichever is already set;
            // ForceList makes each attempt a LIST command.
            foreach (FtpParser parser in new[] { FtpParser.Unix, FtpParser.Windows })
            {
                if (parser == original)
                {
                    continue;
                }

                _client.Config.ListingParser = parser;
                FtpListItem[] found = await _client
                    .GetListing(target, FtpListOption.ForceList, token)
                    .ConfigureAwait(false);
                if (found.Length != 0)
                {
                    Note($"Listagem vazia com o analisador {original}; " +
                         $"{parser} + LIST devolveu {found.Length} entradas.");
                    // The parser that worked stays in use for the rest of the
                    // session, so later listings do not come back empty first.
                    original = parser;
                    return found;
                }
            }

            // NLST returns names only, so these items reach ToEntry without sizes, dates or modes
            // and get the defaults there.
            FtpListItem[] bare = await _client
                .GetListing(target, FtpListOption.ForceList | FtpListOption.NameList, token)
                .ConfigureAwait(false);
            if (bare.Length != 0)
            {
                Note($"Só o NLST devolveu resultados em {target}: " +
                     $"{bare.Length} nomes, sem tamanhos nem datas.");
            }

            return bare;
        }
        catch (Exception exception)
        {
            // Any exception here is logged and becomes an empty array, so ListAsync returns an
            // empty listing rather than failing.
            Note("Os recuos de listagem falharam em " + target + ": " + exception.Message);
            return Array.Empty<FtpListItem>();
        }
        finally
        {
            _client.Config.ListingParser = original;
        }
    }

    public Task<RemoteEntry?> StatAsync(string path, CancellationToken token)
    {
        return AloneAsync(async () =>
        {
            FtpListItem? item = await _client.GetObjectInfo(RemotePath.Normalise(path), true , token)
                .ConfigureAwait(false);
            return item == null ? null : ToEntry(item);
        }, token);
    }

    public Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken token)
    {
        // Relay reduces the library's progress reports to the running byte count the panel
        // expects; without a progress sink no relay is made.
        Relay? relay = progress == null ? null : new Relay(report => progress.Report(report.TransferredBytes));
        return AloneAsync(() => _client.DownloadStream(
            destination, RemotePath.Normalise(remotePath), progress: relay, token: token), token);
    }

    public Task UploadAsync(Stream source, string remotePath, bool overwrite, IProgress<long>? progress, CancellationToken token)
    {
        Relay? relay = progress == null ? null : new Relay(report => progress.Report(report.TransferredBytes));
        // When overwrite is false an existing remote file is skipped rather than replaced.
        return AloneAsync(() => _client.UploadStream(
            source, RemotePath.Normalise(remotePath),
            overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip,
            false, relay, token), token);
    }

    public Task CreateDirectoryAsync(string path, CancellationToken token)
    {
        return AloneAsync(() => _client.CreateDirectory(RemotePath.Normalise(path), token), token);
    }

    public Task RenameAsync(string from, string to, CancellationToken token)
    {
        return AloneAsync(() => _client.Rename(
            RemotePath.Normalise(from), RemotePath.Normalise(to), token), token);
    }

    public Task DeleteAsync(string path, bool isDirectory, CancellationToken token)
    {
        return AloneAsync(() => isDirectory
            ? _client.DeleteDirectory(RemotePath.Normalise(path), token)
            : _client.DeleteFile(RemotePath.Normalise(path), token), token);
    }

    public Task ChangePermissionsAsync(string path, short mode, CancellationToken token)
    {
        // Each shift brings one three-bit group to the bottom and Permission masks off the rest.
        // For 0x1ED (493, owner 7, group 5, others 5) the owner gets Read, Write and Execute, and
        // group and others get Read and Execute.
        return AloneAsync(() => _client.SetFilePermissions(
            RemotePath.Normalise(path),
            Permission(mode >> 6),
            Permission(mode >> 3),
            Permission(mode),
            token), token);
    }

    public Task<bool> ExistsAsync(string path, CancellationToken token)
    {
        return AloneAsync(async () =>
        {
            string normalised = RemotePath.Normalise(path);
            // The file check runs first; the directory check is made only when no file was found,
            // and both commands run under one hold of the semaphore.
            bool found = await _client.FileExists(normalised, token).ConfigureAwait(false);
            return found || await _client.DirectoryExists(normalised, token).ConfigureAwait(false);
        }, token);
    }

    public void Dispose()
    {
        try
        {
            _client.Dispose();
        }
        catch (Exception)
        {
        }

        _oneAtATime.Dispose();
    }

    /// <summary>
    /// Tries a polite disconnect capped at five seconds, then disposes the client and the
    /// semaphore, each in its own try so a failure in one step does not skip the rest.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_client.IsConnected)
            {
                using CancellationTokenSource quit = new(TimeSpan.FromSeconds(5));
                await _client.Disconnect(quit.Token).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            _client.Dispose();
        }
        catch (Exception)
        {
        }

        try
        {
            _oneAtATime.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Three bits of a mode to an FTP permission set.</summary>
    private static FtpPermission Permission(int bits)
    {
        FtpPermission permission = FtpPermission.None;
        if ((bits & 4) != 0)
        {
            permission |= FtpPermission.Read;
        }

        if ((bits & 2) != 0)
        {
            permission |= FtpPermission.Write;
        }

        if ((bits & 1) != 0)
        {
            permission |= FtpPermission.Execute;
        }

        return permission;
    }

    private static RemoteEntry ToEntry(FtpListItem item)
    {
        string name = item.Name;
        string path = RemotePath.Normalise(item.FullName);
        bool directory = item.Type == FtpObjectType.Directory;
        // A negative size, which is how a missing size comes back, is shown as zero.
        long size = item.Size < 0 ? 0 : item.Size;
        // A missing modification time becomes DateTimeOffset.MinValue; otherwise the time is
        // converted to UTC with a zero offset.
        DateTimeOffset modified = item.Modified == default
            ? DateTimeOffset.MinValue
            : new DateTimeOffset(item.Modified.ToUniversalTime(), TimeSpan.Zero);
        short packed = Pack(item);
        return new RemoteEntry(name, path, directory, size, modified, packed)
        {
            IsSymbolicLink = item.Type == FtpObjectType.Link,
        };
    }

    private static short Pack(FtpListItem item)
    {
        if (item.Chmod > 0)
        {
            int value = item.Chmod;
            // Chmod holds the mode as a decimal number whose digits are octal digits, so 755 gives
            // (7 << 6) | (5 << 3) | 5 = 493.
            return (short)(((value / 100 % 10) << 6) | ((value / 10 % 10) << 3) | (value % 10));
        }

        // Without a mode, directories get 0x1ED (octal 755) and everything else 0x1A4 (octal 644).
        return item.Type == FtpObjectType.Directory ? unchecked((short)0x1ED) : unchecked((short)0x1A4);
    }

    /// <summary>A server's reply to a failed command as something worth showing.</summary>
    public static string Describe(Exception exception)
    {
        // Arms are checked top to bottom, so the more specific exception types must come before
        // FtpException. An FtpException whose message mentions an inner exception is described by
        // that inner exception instead.
        return exception switch
        {
            FtpAuthenticationException => "O servidor recusou as credenciais.",
            FtpSecurityNotAvailableException =>
                "O servidor não oferece TLS. Mude a segurança para \"nenhuma\" se confiar na rede.",
            FtpCommandException command =>
                $"O servidor respondeu {command.CompletionCode}: {command.Message}",
            FtpException ftp when ftp.Message.Contains("InnerException", StringComparison.Ordinal) &&
                ftp.InnerException != null => Describe(ftp.InnerException),
            SocketException => "Não foi possível contactar o servidor.",
            TimeoutException => "O servidor não respondeu. Em modo passivo, isto costuma ser a gama " +
                                "de portos de dados bloqueada.",
            OperationCanceledException => "Operação cancelada.",
            _ => exception.Message,
        };
    }

    /// <summary>Whether trying the same transfer again may work.</summary>
    public static bool IsTemporary(Exception exception)
    {
        // 4xx replies mean "not now"; 5xx are verdicts about the file itself.
        return exception switch
        {
            FtpAuthenticationException => false,
            FtpSecurityNotAvailableException => false,
            FtpCommandException command =>
                command.CompletionCode is { Length: > 0 } code && code[0] == '4',
            FileNotFoundException or DirectoryNotFoundException or PathTooLongException => false,
            SocketException => true,
            TimeoutException => true,
            IOException => true,
            _ => exception?.InnerException != null && IsTemporary(exception.InnerException),
        };
    }

    /// <summary>Sends the client's own diagnostics to the session log's stream.</summary>
    private sealed class Recorder(FtpSessionLog log) : IFtpLogger
    {
        /// <summary>
        /// Classify returns null for entries not worth keeping, and those entries are dropped.
        /// </summary>
        public void Log(FtpLogEntry entry)
        {
            (LogKind Kind, string Text)? record =
                FtpSessionLog.Classify(entry.Severity, entry.Message, entry.Exception);

            if (record is { } value)
            {
                log.Append(value.Kind, value.Text);
            }
        }
    }

    /// <summary>Bytes as they pass through the stream, as the panel wants them.</summary>
    private sealed class Relay(Action<FtpProgress> handler) : IProgress<FtpProgress>
    {
        /// <summary>
        /// Passes each report straight to the handler on whatever thread the library reports from.
        /// </summary>
        public void Report(FtpProgress value) => handler(value);
    }
}
