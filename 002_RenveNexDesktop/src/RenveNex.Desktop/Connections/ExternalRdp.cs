using System.Diagnostics;
using System.Text.RegularExpressions;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// Drives an external FreeRDP client.
/// Arguments travel on standard input so the password never appears in a
/// process listing.
/// </summary>
public sealed partial class ExternalRdp : IDisposable
{
    /// <summary>
    /// The order is the preference. Each name is looked up in every directory before the next name
    /// is tried.
    /// </summary>
    private static readonly string[] Candidates = ["xfreerdp3", "xfreerdp", "wlfreerdp"];
    private static readonly string[] MacCandidates = ["sdl-freerdp3", "sdl-freerdp", "xfreerdp3", "xfreerdp"];
    private static readonly string[] HomebrewDirectories = ["/opt/homebrew/bin", "/usr/local/bin"];

    public static string? FindClient()
    {
        // An unset PATH splits into a single empty entry, which the search skips.
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator);

        if (OperatingSystem.IsMacOS())
        {
            // Homebrew only puts FreeRDP on the path of a process that was
            // launched from a shell; the application bundle ships its own copy,
            // which is the one that works without it.
            var bundled = Path.Combine(AppContext.BaseDirectory, "freerdp", "sdl-freerdp");
            if (File.Exists(bundled))
            {
                return bundled;
            }

#pragma warning disable MA0232
            // The Homebrew directories are appended after PATH, so a client found on PATH wins.
            directories = [.. directories, .. HomebrewDirectories];
#pragma warning restore MA0232
        }

        // Newest client first.
        var candidates = OperatingSystem.IsMacOS() ? MacCandidates : Candidates;
        foreach (var candidate in candidates)
        {
            foreach (var directory in directories)
            {
                // Empty entries are skipped because combining with them yields a bare name
                // relative to the working directory.
                if (directory.Length > 0 && File.Exists(Path.Combine(directory, candidate)))
                {
                    return Path.Combine(directory, candidate);
                }
            }
        }

        return null;
    }

    public event Action<int>? Exited;

    /// <param name="connection">Destination and segurança.</param>
    /// <param name="password">Decrypted secret; may be empty for NLA prompts.</param>
    /// <param name="parentWindow">
    /// Avalonia window handle. When non-zero, FreeRDP embeds into our window as a
    /// native X11 child rather than starting its own frame.
    /// </param>
    /// <param name="size">Size of the region the client window should occupy
    /// once it is embedded. Zero means the connection's own default. Passed
    /// even when <paramref name="parentWindow"/> is set, because the numbers
    /// describe the embedded surface rather than the monitor.</param>
    /// <param name="grabKeyboard">Whether FreeRDP takes the pointer and keyboard
    /// while it is focused. Embedded, that is the point; detached, it would
    /// strand the pointer inside the session's window, so the caller turns it
    /// off until the session is brought back.</param>
    public void Start(Connection connection, ProtectedSecret? password, nint parentWindow = 0, (int width, int height) size = default, bool grabKeyboard = true)
    {
        // This check runs before the client search, so a missing account is reported even when no
        // client is installed.
        CheckCredentials(connection, password);

        var client = FindClient()
            ?? throw new InvalidOperationException(OperatingSystem.IsMacOS()
                ? "Não foi encontrado nenhum cliente FreeRDP. Instale-o com: brew install freerdp"
                : "Não foi encontrado nenhum cliente FreeRDP. Instale-o com: sudo apt install freerdp3-x11 — e, se não existir, active primeiro o repositório universe com: sudo add-apt-repository universe");

        var startInfo = new ProcessStartInfo(client)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // Only this flag goes on the command line. Everything else, including /p:, is written to
        // standard input.
        startInfo.ArgumentList.Add("/args-from:stdin");

        // When a lib/ossl-modules directory sits beside the client, OpenSSL is pointed at it. An
        // OPENSSL_MODULES value already in the environment is left alone.
        var modules = Path.Combine(Path.GetDirectoryName(client) ?? string.Empty,
            "lib", "ossl-modules");
        if (Directory.Exists(modules) &&
            Environment.GetEnvironmentVariable("OPENSSL_MODULES") is null)
        {
            startInfo.Environment["OPENSSL_MODULES"] = modules;
        }

        // The log opens before the process starts, so the first output has somewhere to go. A null
        // log makes Note and Remember write nothing.
        _log = OpenLog(connection.Name);
        _process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Não foi possível arrancar o cliente FreeRDP.");
        // Without this, Process never raises Exited.
        _process.EnableRaisingEvents = true;
        _process.ErrorDataReceived += (_, e) => Remember(e.Data);
        _process.OutputDataReceived += (_, e) => Remember(e.Data);
        // Both redirected streams are drained asynchronously. An unread pipe could fill up and
        // stall the client.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        // Exited is raised off the UI thread. It reports 0 if Dispose has already cleared the
        // process.
        _process.Exited += (_, _) => Exited?.Invoke(_process?.ExitCode ?? 0);
        // The arguments are written only after the readers are attached, so nothing the client
        // prints in response is missed.
        WriteArguments(connection, password,
            Arguments(connection, parentWindow, size, grabKeyboard));
    }

    /// <summary>A connection with no account cannot authenticate, and FreeRDP stops
    /// for that before anyone sees its own messages. Refusing here keeps that
    /// English dialog out of the client and turns it into a sentence in Portuguese.</summary>
    public static void CheckCredentials(Connection connection, ProtectedSecret? password)
    {
        // A whitespace-only username counts as none, matching the /u: test in Arguments.
        if (string.IsNullOrWhiteSpace(connection.Username))
        {
            throw new InvalidOperationException("Esta ligação não tem utilizador. Edite-a e preencha o utilizador e a palavra-passe.");
        }

        // An empty secret passes this check; only a missing one is refused.
        if (password is null)
        {
            throw new InvalidOperationException("Esta ligação não tem palavra-passe guardada. Edite-a e preencha a palavra-passe.");
        }
    }

    /// <summary>
    /// The client's command line. Pure, so the flags can be proven against the
    /// inputs that produced them rather than by watching a window fail to appear.
    /// </summary>
    public static IReadOnlyList<string> Arguments(
        Connection connection, nint parentWindow, (int width, int height) size, bool grabKeyboard)
    {
        var rdp = connection.Rdp;
        // A zero or negative port falls back to 3389. For example, host "srv" with port 0 gives
        // "/v:srv:3389".
        var port = connection.Port <= 0 ? 3389 : connection.Port;

        var arguments = new List<string>
        {
            $"/v:{connection.Host}:{port}",
        };

        if (!string.IsNullOrWhiteSpace(connection.Username))
        {
            arguments.Add($"/u:{connection.Username}");
        }

        if (!string.IsNullOrWhiteSpace(rdp.Domain))
        {
            arguments.Add($"/d:{rdp.Domain}");
        }

        // Trust-on-first-use without prompting.
        arguments.Add("/cert:tofu");

        // The core's own messages, so the log shows how a connection progressed.
        arguments.Add("/log-filters:com.freerdp.core.rdp:DEBUG");

        // Full debug output only on request.
        if (Environment.GetEnvironmentVariable("RENVENEX_RDP_DEBUG") == "1")
        {
            arguments.Add("/log-level:DEBUG");
        }

        if (parentWindow != 0)
        {
            // This FreeRDP build takes the parent as a decimal X11 XID.
            arguments.Add($"/parent-window:{(ulong)parentWindow}");
        }

        int width, height;
        // The requested size wins only when both sides are positive. (1280, 0) falls back to
        // Rdp.Width/Height. If those are not both positive either, no /w or /h is sent.
        if (size is { width: > 0, height: > 0 })
        {
            (width, height) = size;
        }
        else
        {
            (width, height) = (rdp.Width, rdp.Height);
        }

        // Sizes FreeRDP's own window, embedded or not. Detached windows read this
        // too, which keeps that path's size in step with the eventual re-embed.
        if (width > 0 && height > 0)
        {
            arguments.Add($"/w:{width}");
            arguments.Add($"/h:{height}");
        }

        if (rdp.FullScreen && parentWindow == 0)
        {
            // Full screen only applies to a detached window; embedded, the
            // parent window owns the frame.
            arguments.Add("/f");
        }

        // Any other depth is not passed, which leaves the client's default.
        if (rdp.ColorDepth is 15 or 16 or 24 or 32)
        {
            arguments.Add($"/bpp:{rdp.ColorDepth}");
        }

        // Lets the remote desktop follow the size of the client window.
        arguments.Add("/dynamic-resolution");
        arguments.Add("/title:CYMENEX Connect · " + connection.Name);
        // The clipboard switch is always sent, either on or off.
        arguments.Add(rdp.RedirectClipboard ? "+clipboard" : "-clipboard");

        if (!string.IsNullOrWhiteSpace(rdp.Gateway))
        {
            // FreeRDP 3.19 takes the gateway as g:<host>[:<port>].
            arguments.Add("/gateway:g:" + rdp.Gateway.Trim());
        }

        if (rdp.RedirectDrives)
        {
            arguments.Add("+home-drive");
        }

        if (rdp.RedirectPrinters)
        {
            arguments.Add("/printer");
        }

        if (!grabKeyboard)
        {
            // Leaves the keyboard to the rest of the desktop while the session
            // is detached.
            arguments.Add("-grab-keyboard");
        }

        return arguments;
    }

    /// <summary>
    /// Sends the arguments one per line; the password goes last, on its own
    /// line, written straight from the protected secret.
    /// </summary>
    private void WriteArguments(Connection connection, ProtectedSecret? password,
        IReadOnlyList<string> arguments)
    {
        // This is valid only after Start has set _process.
        var input = _process!.StandardInput;

        foreach (var argument in arguments)
        {
            input.WriteLine(argument);
            Note("sent " + argument);
        }

        // Noted explicitly, because a missing switch otherwise leaves no trace
        // in the log.
        if (string.IsNullOrWhiteSpace(connection.Rdp.Domain))
        {
            Note("sent no domain");
        }

        if (password is not null)
        {
            // The prefix, the characters and the newline are written separately, so the secret is
            // only touched inside UseChars.
            input.Write("/p:");
            var written = password.UseChars(chars =>
            {
                input.Write(chars);
                return chars.Length;
            });
            input.Write('\n');

            // The count says whether the secret could have survived to decryption
            // at all; that and the authentication error are the whole of the
            // signal when a saved password retry fails.
            Note($"sent /p: ({written} characters)");
        }

        // Closing standard input ends the arguments; nothing more can be sent to the client after
        // this.
        input.Flush();
        input.Close();
    }

    private Process? _process;

    // Kept so a connection that ended unexpectedly can say why, instead of simply
    // disappearing. The client writes its diagnostics to standard error.
    private readonly List<string> _errors = [];

    private StreamWriter? _log;

    internal static StreamWriter? OpenLog(string connectionName)
    {
        try
        {
            // Every character that is not a letter or digit becomes '-', so "Office PC/2" gives
            // "rdp-Office-PC-2.log". Names that differ only in punctuation share one file, and
            // each start truncates it.
            var safe = new string(connectionName.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            var path = Path.Combine(AppPaths.DataDirectory, "rdp-" + safe + ".log");
            // AutoFlush keeps the file current even if the session is never disposed.
            return new StreamWriter(path, append: false) { AutoFlush = true };
        }
        catch (IOException)
        {
            // A log that cannot open is not worth failing the connection over.
            return null;
        }
    }

    private void Note(string line)
    {
        try { _log?.WriteLine(line); } catch (IOException) { }
    }

    /// <summary>The most recent client diagnostics, for a report when a
    /// connection ends without saying why.</summary>
    public IReadOnlyList<string> RecentOutput()
    {
        // The lock is needed because Remember runs on the process's output reader threads.
        lock (_errors)
        {
            // Returns at most the last 6 of the up to 200 retained lines.
            return _errors.TakeLast(6).ToList();
        }
    }

    /// <summary>Keeps the client's recent lines and the last error code, translated.</summary>
    private void Remember(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        try { _log?.WriteLine(line); } catch (IOException) { }

        lock (_errors)
        {
            _errors.Add(line);
            // The buffer is capped at 200 lines, and the oldest line is dropped first.
            if (_errors.Count > 200) _errors.RemoveAt(0);
        }

        // Only the first ERRCONNECT_ code in a line is taken. A later line with a code replaces
        // LastError.
        var match = ErrorCode().Match(line);
        if (match is { Success: true })
        {
            LastError = Translate(match.Value);
        }

        // The client logs this once the session is actually up.
        if (line.Contains("CONNECTION_STATE_ACTIVE", StringComparison.Ordinal))
        {
            // This is raised on a reader thread, once for every line that contains the marker.
            Connected?.Invoke();
        }
    }

    /// <summary>FreeRDP's error codes, in plain terms. Only the ones a user can act on.</summary>
    internal static string Translate(string code) => code switch
    {
        "ERRCONNECT_LOGON_FAILURE" => "Utilizador ou palavra-passe recusados pelo servidor.",
        "ERRCONNECT_ACCOUNT_LOCKED_OUT" => "A conta está bloqueada no servidor.",
        "ERRCONNECT_PASSWORD_EXPIRED" or "ERRCONNECT_PASSWORD_MUST_CHANGE"
            => "A palavra-passe expirou e tem de ser alterada no servidor.",
        "ERRCONNECT_ACCOUNT_DISABLED" => "A conta está desactivada no servidor.",
        "ERRCONNECT_CONNECT_CANCELLED" => "A ligação foi cancelada antes de autenticar.",
        "ERRCONNECT_CONNECT_TRANSPORT_FAILED" or "ERRCONNECT_CONNECT_FAILED"
            => "Não foi possível contactar o servidor nessa porta.",
        "ERRCONNECT_DNS_NAME_NOT_FOUND" => "O endereço não foi encontrado.",
        "ERRCONNECT_AUTHENTICATION_FAILED" => "A autenticação falhou.",
        _ => code,
    };

    [GeneratedRegex(@"ERRCONNECT_[A-Z_]+")]
    private static partial Regex ErrorCode();

    /// <summary>Why the last connection failed, in plain terms; empty if it did not.</summary>
    public string LastError { get; private set; } = string.Empty;

    /// <summary>Fires once the session is fully established, which for FreeRDP is
    /// the only signal that it has actually connected rather than merely started.</summary>
    public event Action? Connected;

    public bool IsRunning => _process is { HasExited: false };

    public void Dispose()
    {
        try
        {
            // The whole tree is killed because the client may have started child processes. An
            // exit between the check and Kill lands in the catch.
            if (_process is { HasExited: false })
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception)
        {
            // Already gone, or the OS refused: either way there is nothing to recover.
        }

        // Clearing the fields makes IsRunning false and makes a second Dispose a no-op.
        _process?.Dispose();
        _process = null;

        _log?.Dispose();
        _log = null;
    }
}
