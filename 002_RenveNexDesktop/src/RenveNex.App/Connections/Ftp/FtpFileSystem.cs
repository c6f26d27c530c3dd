/*
 * Wraps a FluentFTP async client so that FTP and FTPS servers can be used through the app's remote
 * file system interface. The constructor turns the connection's FTP settings into an FtpConfig,
 * picks the port and user name, and hooks up logging and certificate checks. Every public
 * operation passes through AloneAsync, which holds a one-slot semaphore so only one command
 * sequence uses the shared client at a time. When a listing parses to nothing, other parsers and
 * then a plain name list are tried, and the items become RemoteEntry records carrying a packed
 * Unix mode. Static helpers turn exceptions into Portuguese messages and decide whether a failure
 * may clear if retried.
 */
using System.IO;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.GnuTLS;
using RenveNex.App.Connections.Sftp;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections;

namespace RenveNex.App.Connections.Ftp;

/// <summary>
/// FTP or FTPS behind the same face as SFTP. Its operations run one at a
/// time; the session holds a connection whose commands may not interleave.
/// </summary>
public sealed class FtpFileSystem : IRemoteFileSystem, IDisposable, IAsyncDisposable
{
	private readonly AsyncFtpClient _client;
	/// <summary>
	/// One slot: each public operation waits here, so a second caller queues until the first one
	/// releases it.
	/// </summary>
	private readonly SemaphoreSlim _oneAtATime = new(1, 1);
	/// <summary>
	/// Kept because ConnectAsync picks its connect strategy from it, after the library's Auto mode
	/// may already have been overwritten.
	/// </summary>
	private readonly bool _autoDetect;
	private readonly int _port;
	private readonly string _address;
	private readonly FtpSessionLog? _log;

	/// <summary>
	/// Stays "/" until ConnectAsync reads the server's working directory.
	/// </summary>
	private string _home = "/";
	public string HomeDirectory => _home;
	public bool IsConnected => _client.IsConnected;

	/// <summary>
	/// Holds the certificate fingerprints the user has accepted, keyed by the "host:port" text in
	/// _address.
	/// </summary>
	public KnownHosts Known { get; init; } = KnownHosts.Certificates();

	public FtpFileSystem(Connection connection, string password, FtpSessionLog? log = null)
	{
		var settings = connection.Ftp;
		_autoDetect = settings.Security == FtpSecurity.Auto;

		// Security Auto falls to the default arm and becomes the library's Auto mode; any data
		// mode other than Auto means plain PASV. Both timeouts are in milliseconds, so 20 s to
		// connect and 30 s per read.
		var cfg = new FtpConfig
		{
			EncryptionMode = settings.Security switch
			{
				FtpSecurity.None => FtpEncryptionMode.None,
				FtpSecurity.Explicit => FtpEncryptionMode.Explicit,
				FtpSecurity.Implicit => FtpEncryptionMode.Implicit,
				_ => FtpEncryptionMode.Auto
			},
			DataConnectionType = settings.DataMode == FtpDataMode.Auto
				? FtpDataConnectionType.AutoPassive
				: FtpDataConnectionType.PASV,
			ValidateAnyCertificate = settings.IgnoreCertificateErrors,
			DownloadDataType = settings.TransferMode == FtpTransferMode.Ascii
				? FtpDataType.ASCII
				: FtpDataType.Binary,
			UploadDataType = settings.TransferMode == FtpTransferMode.Ascii
				? FtpDataType.ASCII
				: FtpDataType.Binary,
			ConnectTimeout = 20_000,
			ReadTimeout = 30_000
		};

		// With TLS resumption asked for, the GnuTLS stream replaces the
		// built-in one for the control and data connections.
		if (cfg.EncryptionMode != FtpEncryptionMode.None && settings.TlsResumption)
		{
			cfg.CustomStream = typeof(GnuTlsStream);
			cfg.CustomStreamConfig = new GnuConfig();
		}

		// A port of zero or less falls back to the default for the chosen security.
		_port = connection.Port > 0 ? connection.Port : ProtocolDefaults.FtpPort(settings.Security);
		// An empty user name logs in as "anonymous".
		string user = connection.Username.Length > 0 ? connection.Username : "anonymous";

		_client = new AsyncFtpClient(connection.Host, user, password, _port, cfg);
		// For host "files" on port 21 this is "files:21", the key used for known hosts and shown
		// in the certificate question.
		_address = $"{connection.Host}:{_port}";
		_log = log;

		if (log != null)
			_client.Logger = new Recorder(log);

		// Certificates the system does not trust are checked against the
		// known hosts and, failing that, put to the user.
		if (!settings.IgnoreCertificateErrors)
			_client.ValidateCertificate += OnValidateCertificate;
	}

	/// <summary>
	/// Writes status lines only when a session log was given; otherwise it does nothing.
	/// </summary>
	private void Note(string line) => _log?.Append(LogKind.Status, line);

	/// <summary>
	/// When this is null, a certificate that the system rejects and the known hosts do not hold is
	/// refused without asking.
	/// </summary>
	public Func<CertificateQuestion, bool>? ConfirmCertificate { get; set; }

	private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
	{
		// A certificate the system already trusts is accepted without consulting or updating the
		// known hosts.
		if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None)
		{
			e.Accept = true;
			return;
		}

		var raw = e.Certificate;
		// Returning without setting Accept leaves the certificate refused.
		if (raw == null)
			return;

		var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(raw);
		// The SHA-256 hash as a hex string is the value stored in, and compared against, the known
		// hosts.
		string fingerprint = cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
		// Only an exact match is accepted here; a Changed verdict still reaches the user, flagged
		// in the question.
		KnownHostDecision verdict = Known.Evaluate(_address, fingerprint);
		if (verdict == KnownHostDecision.Known)
		{
			e.Accept = true;
			return;
		}

		if (ConfirmCertificate == null)
			return;

		var question = new CertificateQuestion(
			_address,
			cert.Subject,
			cert.Issuer,
			Format(fingerprint),
			cert.NotAfter,
			e.PolicyErrorMessage ?? e.PolicyErrors.ToString(),
			verdict == KnownHostDecision.Changed);

		if (!ConfirmCertificate(question))
			return;

		// The fingerprint is recorded only after the user agrees, so the next connection to this
		// address finds it Known.
		Known.Trust(_address, fingerprint);
		e.Accept = true;
	}

	/// <summary>
	/// Splits the hex string into two-character pairs joined by colons, so "AB12CD" becomes
	/// "AB:12:CD".
	/// </summary>
	private static string Format(string fingerprint) =>
		string.Join(':', Enumerable.Range(0, fingerprint.Length / 2).Select(i => fingerprint.Substring(i * 2, 2)));

	public Task ConnectAsync(CancellationToken token) => AloneAsync(async () =>
	{
		// With automatic detection a host on the implicit-TLS port speaks TLS
		// from the start; anywhere else the library tries its profiles.
		if (_autoDetect && _port == ProtocolDefaults.FtpPort(FtpSecurity.Implicit))
		{
			// This changes the client's config for good, so any later connect on this instance
			// also uses implicit TLS.
			_client.Config.EncryptionMode = FtpEncryptionMode.Implicit;
			await _client.Connect(token).ConfigureAwait(false);
		}
		else if (_autoDetect)
		{
			// AutoConnect returns null when none of its profiles worked, and that is turned into
			// an error asking the user to choose the security mode.
			if (await _client.AutoConnect(token).ConfigureAwait(false) == null)
				throw new FtpException("Não foi possível detectar automaticamente como ligar a este servidor. Escolha a protecção (implícita, explícita ou nenhuma) na ligação.");
		}
		else
		{
			await _client.Connect(token).ConfigureAwait(false);
		}

		string home = await _client.GetWorkingDirectory(token).ConfigureAwait(false);
		// A blank reply becomes "/" before normalising.
		_home = RemotePath.Normalise(string.IsNullOrWhiteSpace(home) ? "/" : home);
	}, token);

	public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token) =>
		AloneAsync(() => ListOnTheWireAsync(path, token), token);

	private async Task<IReadOnlyList<RemoteEntry>> ListOnTheWireAsync(string path, CancellationToken token)
	{
		string target = RemotePath.Normalise(path);

		// An empty listing may come from a directory that is not empty, so
		// then the listing is tried the hard way.
		var items = await _client.GetListing(target, token).ConfigureAwait(false);
		// The fallback runs only for an empty result, never for one that has entries.
		if (items.Length == 0)
			items = await ListTheHardWayAsync(target, token).ConfigureAwait(false);

		var list = new List<RemoteEntry>(items.Length);
		foreach (FtpListItem item in items)
		{
			// Dot entries would let the user walk to the same or the parent directory as if they
			// were children.
			if (item.Name is "." or "..")
				continue;

			list.Add(ToEntry(item));
		}

		// Directories come before files, because right.IsDirectory.CompareTo(left.IsDirectory) is
		// -1 when only the left one is a directory; within each group names sort ordinally,
		// ignoring case.
		list.Sort((left, right) => left.IsDirectory == right.IsDirectory
			? string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
			: right.IsDirectory.CompareTo(left.IsDirectory));
		return list;
	}

	/// <summary>The listing is empty although the directory is not.</summary>
	private async Task<FtpListItem[]> ListTheHardWayAsync(string target, CancellationToken token)
	{
		// The finally block writes this back, so the client's parser is restored whatever happens.
		FtpParser original = _client.Config.ListingParser;
		try
		{
			// A forced LIST read as Unix, then as Windows; a name list without
			// sizes or dates is the last resort.
			foreach (FtpParser parser in new[] { FtpParser.Unix, FtpParser.Windows })
			{
				// The parser that just produced the empty listing is not tried again.
				if (parser == original)
					continue;

				_client.Config.ListingParser = parser;
				// ForceList makes the library send LIST rather than choosing a listing command
				// itself.
				FtpListItem[] items = await _client.GetListing(target, FtpListOption.ForceList, token).ConfigureAwait(false);
				if (items.Length > 0)
				{
					Note(
						$"Listagem vazia com o analisador {original}; {parser} + LIST devolveu {items.Length} entradas.");
					// Replacing the saved parser means the finally block leaves the working parser
					// in place for later listings.
					original = parser;
					return items;
				}
			}

			FtpListItem[] names = await _client.GetListing(target, FtpListOption.ForceList | FtpListOption.NameList, token).ConfigureAwait(false);
			if (names.Length > 0)
				Note($"Só o NLST devolveu resultados em {target}: {names.Length} nomes, sem tamanhos nem datas.");
			return names;
		}
		catch (Exception exception)
		{
			// Any failure here, cancellation included, is logged and becomes an empty listing
			// instead of an error.
			Note("Os recuos de listagem falharam em " + target + ": " + exception.Message);
			return Array.Empty<FtpListItem>();
		}
		finally
		{
			_client.Config.ListingParser = original;
		}
	}

	public Task<RemoteEntry?> StatAsync(string path, CancellationToken token) => AloneAsync(async () =>
	{
		FtpListItem? item = await _client.GetObjectInfo(RemotePath.Normalise(path), true, token).ConfigureAwait(false);
		// A null from the library, such as for a path that is not found, gives a null entry.
		return item == null ? null : ToEntry(item);
	}, token);

	public Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken token)
	{
		// The progress adapter is built outside the semaphore and only passes on the transferred
		// byte count.
		var relay = progress == null ? null : new Relay(report => progress.Report(report.TransferredBytes));
		// Offset 0 starts the download from the beginning of the remote file.
		return AloneAsync(() => _client.DownloadStream(destination, RemotePath.Normalise(remotePath), 0, relay, token), token);
	}

	public Task UploadAsync(Stream source, string remotePath, bool overwrite, IProgress<long>? progress,
		CancellationToken token)
	{
		var relay = progress == null ? null : new Relay(report => progress.Report(report.TransferredBytes));
		// Without overwrite an existing remote file is skipped and left as it is; false asks the
		// library not to create missing parent directories.
		return AloneAsync(() => _client.UploadStream(source, RemotePath.Normalise(remotePath),
			overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip, false, relay, token), token);
	}

	public Task CreateDirectoryAsync(string path, CancellationToken token) =>
		AloneAsync(() => _client.CreateDirectory(RemotePath.Normalise(path), token), token);

	public Task RenameAsync(string from, string to, CancellationToken token) =>
		AloneAsync(() => _client.Rename(RemotePath.Normalise(from), RemotePath.Normalise(to), token), token);

	public Task DeleteAsync(string path, bool isDirectory, CancellationToken token) =>
		AloneAsync(() => isDirectory
			? _client.DeleteDirectory(RemotePath.Normalise(path), token)
			: _client.DeleteFile(RemotePath.Normalise(path), token), token);

	/// <summary>
	/// The three-bit groups go owner, group, others; for mode 0x1ED (octal 755) they are 7, 5 and
	/// 5, that is rwx, r-x and r-x.
	/// </summary>
	public Task ChangePermissionsAsync(string path, short mode, CancellationToken token) =>
		AloneAsync(() => _client.SetFilePermissions(RemotePath.Normalise(path),
			Permission(mode >> 6), Permission(mode >> 3), Permission(mode), token), token);

	public Task<bool> ExistsAsync(string path, CancellationToken token) => AloneAsync(async () =>
	{
		string target = RemotePath.Normalise(path);
		// A file match ends the check; otherwise the result is whether a directory exists at the
		// path.
		if (await _client.FileExists(target, token).ConfigureAwait(false))
			return true;

		return await _client.DirectoryExists(target, token).ConfigureAwait(false);
	}, token);

	/// <summary>
	/// Unlike DisposeAsync, this sends no QUIT and swallows any error from disposing the client.
	/// </summary>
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
	/// Gives the server five seconds to answer QUIT before the client is
	/// disposed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		// Each stage has its own catch, so a failed QUIT or client dispose still lets the
		// semaphore be disposed.
		try
		{
			if (_client.IsConnected)
			{
				using var quit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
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

	/// <summary>
	/// The token cancels only the wait; once the slot is taken, the finally releases it even when
	/// the operation throws, so one failure cannot block later calls.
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

	/// <summary>
	/// Reads only the low three bits, so callers shift the mode first and higher bits are ignored.
	/// </summary>
	private static FtpPermission Permission(int bits)
	{
		FtpPermission result = FtpPermission.None;
		if ((bits & 4) != 0)
			result |= FtpPermission.Read;
		if ((bits & 2) != 0)
			result |= FtpPermission.Write;
		if ((bits & 1) != 0)
			result |= FtpPermission.Execute;
		return result;
	}

	private static RemoteEntry ToEntry(FtpListItem item)
	{
		string name = item.Name;
		string path = RemotePath.Normalise(item.FullName);
		bool isDirectory = item.Type == FtpObjectType.Directory;
		// An unknown size, reported as negative, is shown as 0.
		long size = item.Size < 0 ? 0 : item.Size;
		// An unset date becomes MinValue; otherwise ToUniversalTime treats an Unspecified kind as
		// local time before the offset is pinned to zero.
		DateTimeOffset modified = item.Modified == default
			? DateTimeOffset.MinValue
			: new DateTimeOffset(item.Modified.ToUniversalTime(), TimeSpan.Zero);

		return new RemoteEntry(name, path, isDirectory, size, modified, Pack(item))
		{
			IsSymbolicLink = item.Type == FtpObjectType.Link
		};
	}

	private static short Pack(FtpListItem item)
	{
		// With no reported mode, directories get 0x1ED (rwxr-xr-x) and files 0x1A4 (rw-r--r--).
		if (item.Chmod <= 0)
			return (short)(item.Type == FtpObjectType.Directory ? 0x1ED : 0x1A4);

		int octal = item.Chmod;
		// Chmod holds the octal digits as a decimal number, so 755 gives 7<<6 | 5<<3 | 5 = 493,
		// which is 0x1ED.
		return (short)((octal / 100 % 10) << 6 | (octal / 10 % 10) << 3 | octal % 10);
	}

	/// <summary>Portuguese sentence explaining a transfer failure.</summary>
	public static string Describe(Exception exception) => exception switch
	{
		FtpAuthenticationException => "O servidor recusou as credenciais.",
		FtpSecurityNotAvailableException => "O servidor não oferece TLS. Mude a segurança para \"nenhuma\" se confiar na rede.",
		FtpCommandException command => "O servidor respondeu " + command.CompletionCode + ": " + command.Message,
		System.Net.Sockets.SocketException => "Não foi possível contactar o servidor.",
		TimeoutException => "O servidor não respondeu. Em modo passivo, isto costuma ser a gama de portos de dados bloqueada.",
		OperationCanceledException => "Operação cancelada.",
		_ => exception.Message
	};

	/// <summary>A 4xx reply is one the server expects to clear on its own.</summary>
	public static bool IsTemporary(Exception exception) => exception switch
	{
		FtpAuthenticationException or FtpSecurityNotAvailableException => false,
		FtpCommandException command => command.CompletionCode is { Length: > 0 } code && code[0] == '4',
		FileNotFoundException or DirectoryNotFoundException or PathTooLongException => false,
		System.Net.Sockets.SocketException or TimeoutException or IOException => true,
		{ InnerException: { } inner } => IsTemporary(inner),
		_ => false
	};

	/// <summary>Copies FluentFTP's log events into the panel's buffer.</summary>
	private sealed class Recorder : IFtpLogger
	{
		private readonly FtpSessionLog _log;

		public Recorder(FtpSessionLog log) => _log = log;

		public void Log(FtpLogEntry entry)
		{
			// Classify returns null for entries the panel should not show; otherwise it gives a
			// kind and a line of text.
			if (FtpSessionLog.Classify(entry.Severity, entry.Message, entry.Exception) is { } classified)
				_log.Append(classified.Item1, classified.Item2);
		}
	}

	/// <summary>Pushes FluentFTP's progress reports to one delegate.</summary>
	private sealed class Relay : IProgress<FtpProgress>
	{
		private readonly Action<FtpProgress> _handler;

		public Relay(Action<FtpProgress> handler) => _handler = handler;

		/// <summary>
		/// Calls the handler directly on the thread that reports, without posting to any
		/// synchronisation context.
		/// </summary>
		public void Report(FtpProgress value) => _handler(value);
	}
}
