/*
 * Runs a program on a POSIX pseudo-terminal on Linux or macOS and relays text in both directions.
 * Start opens the master side, prepares the slave side, sets the window size and spawns the child
 * with its standard streams on the slave, then Begin starts two background threads. The Pump
 * thread owns the master descriptor: it polls it together with a wake pipe, decodes output into
 * the output callback and drains the byte queue filled by Write, closing the master when its loop
 * ends. The Watch thread waits for the child, records its exit code and calls the exited callback.
 * Dispose sends SIGHUP at once and SIGKILL after KillGrace, and wakes Pump so it can stop.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RenveNex.Desktop.Connections.Local;

/// <summary>
/// Terminal interativo sobre pseudo-terminal POSIX. É a camada que permite usar no Mac
/// coisas como <c>vim</c>, <c>tmux</c>, aplicativos de tela cheia e <c>sudo</c> senha, que
/// um pipe normal de entrada/saída não conseguiria representar.
///
/// O único código dependente da plataforma está concentrado aqui. Linux e macOS divergem
/// nas constantes de <c>open</c>, <c>ioctl</c> e <c>posix_spawn</c>, mas a interface pública
/// fica idêntica nos dois sistemas.
/// </summary>
public sealed class PseudoTerminal : IDisposable
{
    /// <summary>
    /// These values are used unchanged on both platforms; values that differ between Linux and
    /// macOS live in the Platform record instead.
    /// </summary>
    const int O_RDWR = 2;
    const short POLLIN = 0x0001;
    const short POLLOUT = 0x0004;
    const short POLLERR = 0x0008;
    const short POLLHUP = 0x0010;
    const short POLLNVAL = 0x0020;
    const int EINTR = 4;

    /// <summary>Helper nativo mínimo usado no macOS para tornar o pseudo-terminal o
    /// terminal de controle do processo antes da execução do shell.</summary>
    const string HelperName = "renvenex-pty";

    /// <summary>
    /// P_PID and WEXITED select a single child and exit events for waitid in Watch.
    /// </summary>
    const int P_PID = 1;
    const int WEXITED = 0x00000004;
    const short POSIX_SPAWN_SETSIGDEF = 0x0004;
    const short POSIX_SPAWN_SETSIGMASK = 0x0008;
    /// <summary>
    /// IUTF8 is ORed into the slave's input flags by EnableUtf8Input.
    /// </summary>
    const uint IUTF8 = 0x00004000;
    const int TCSANOW = 0;
    const int SIGHUP = 1;
    const int SIGKILL = 9;
    const string LibC = "libc";

    [DllImport(LibC, SetLastError = true)]
    static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
    [DllImport(LibC, SetLastError = true)] static extern int close(int descriptor);
    [DllImport(LibC, SetLastError = true)] static extern int grantpt(int master);
    [DllImport(LibC, SetLastError = true)] static extern int unlockpt(int master);
    [DllImport(LibC, SetLastError = true)] static extern unsafe int ptsname_r(int master, byte* buffer, nuint length);
    [DllImport(LibC, SetLastError = true)] static extern unsafe int tcgetattr(int descriptor, byte* settings);
    [DllImport(LibC, SetLastError = true)] static extern unsafe int tcsetattr(int descriptor, int when, byte* settings);
    [DllImport(LibC, SetLastError = true)] static extern unsafe int ioctl(int descriptor, nuint request, WindowSize* size);
    /// <summary>
    /// Same libc ioctl entry point, declared with six placeholder integers before the pointer;
    /// SetWindowSize uses this form only on macOS Arm64.
    /// </summary>
    [DllImport(LibC, EntryPoint = "ioctl", SetLastError = true)]
    static extern unsafe int ioctl_apple_arm64(
        int descriptor,
        nuint request,
        nint unused1,
        nint unused2,
        nint unused3,
        nint unused4,
        nint unused5,
        nint unused6,
        WindowSize* size);
    [DllImport(LibC, SetLastError = true)] static extern unsafe int poll(PollDescriptor* descriptors, nuint count, int timeout);
    [DllImport(LibC, SetLastError = true)] static extern unsafe nint read(int descriptor, byte* buffer, nuint count);
    [DllImport(LibC, SetLastError = true)] static extern unsafe nint write(int descriptor, byte* buffer, nuint count);
    [DllImport(LibC, SetLastError = true)] static extern int kill(int pid, int signal);
    /// <summary>
    /// The siginfo argument is an opaque buffer; Watch passes a 256-byte stack area and never reads
    /// it.
    /// </summary>
    [DllImport(LibC, SetLastError = true)] static extern unsafe int waitid(int idType, uint id, byte* information, int options);
    [DllImport(LibC, SetLastError = true)] static extern int waitpid(int pid, out int status, int options);
    /// <summary>
    /// The signal-set functions take pointers to unmanaged buffers that Spawn allocates and frees.
    /// </summary>
    [DllImport(LibC)] static extern int sigemptyset(nint set);
    [DllImport(LibC)] static extern int sigfillset(nint set);
    /// <summary>
    /// The posix_spawn family returns an error number rather than setting errno, which is why these
    /// declarations omit SetLastError and their results go through Check.
    /// </summary>
    [DllImport(LibC)] static extern int posix_spawn(out int pid, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint actions, nint attributes, nint[] argv, nint[] envp);
    [DllImport(LibC)] static extern int posix_spawn_file_actions_init(nint actions);
    [DllImport(LibC)] static extern int posix_spawn_file_actions_destroy(nint actions);
    [DllImport(LibC)] static extern int posix_spawn_file_actions_addopen(nint actions, int descriptor, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);
    [DllImport(LibC)] static extern int posix_spawn_file_actions_adddup2(nint actions, int descriptor, int target);
    [DllImport(LibC)] static extern int posix_spawn_file_actions_addchdir_np(nint actions, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(LibC)] static extern int posix_spawn_file_actions_addclosefrom_np(nint actions, int lowest);
    [DllImport(LibC)] static extern int posix_spawnattr_init(nint attributes);
    [DllImport(LibC)] static extern int posix_spawnattr_destroy(nint attributes);
    [DllImport(LibC)] static extern int posix_spawnattr_setflags(nint attributes, short flags);
    [DllImport(LibC)] static extern int posix_spawnattr_setsigmask(nint attributes, nint set);
    [DllImport(LibC)]
    static extern int posix_spawnattr_setsigdefault(nint attributes, nint set);

    /// <summary>
    /// Descriptor of the master side; read and written only by the Pump thread, which closes it
    /// under _gate when the loop ends.
    /// </summary>
    readonly Platform _platform;
    readonly int _master;
    readonly int _pid;
    readonly Action<string> _output;
    readonly Action<int> _exited;
    readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Self-pipe: Wake writes a byte to the server end, and Pump polls the client end so that a
    /// blocked poll returns when there is new input to send or the terminal is being disposed.
    /// </summary>
    readonly AnonymousPipeServerStream _wake = new(PipeDirection.Out, HandleInheritability.None);
    readonly SafePipeHandle _wakeReader;
    /// <summary>
    /// Byte arrays waiting to be written to the master; Write only enqueues and the Pump thread is
    /// the only one that dequeues or clears, both under the queue's own lock.
    /// </summary>
    readonly Queue<byte[]> _outgoing = new();
    /// <summary>
    /// Guards _masterOpen, _processEnded and _exitCode, and serializes resizing against Pump
    /// closing the master.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Set to 1 by the first Wake after each drain, so repeated calls write a single byte until
    /// Pump reads it and resets it to 0.
    /// </summary>
    int _wakePending;
    /// <summary>
    /// Number of bytes of the queue's head array already written, so a partial write resumes where
    /// it stopped.
    /// </summary>
    int _outgoingOffset;
    bool _masterOpen = true;
    bool _processEnded;
    int? _exitCode;
    /// <summary>
    /// An int rather than a bool so Dispose can use Interlocked.Exchange to act only once.
    /// </summary>
    int _disposed;

    /// <summary>
    /// Only Start constructs an instance, after the child is running, and then calls Begin.
    /// </summary>
    PseudoTerminal(Platform platform, int master, int pid,
        string terminalName, Action<string> output, Action<int> exited)
    {
        _platform = platform;
        _master = master;
        _pid = pid;
        TerminalName = terminalName;
        _output = output;
        _exited = exited;
        _wakeReader = _wake.ClientSafePipeHandle;
    }

    /// <summary>Nome do lado escravo visível pelo shell, por exemplo /dev/ttys003.</summary>
    public string TerminalName { get; }
    public int ProcessId => _pid;
    /// <summary>
    /// Null until Watch has reaped the child.
    /// </summary>
    public int? ExitCode { get { lock (_gate) return _exitCode; } }

    /// <summary>
    /// Caminho do executável de auxílio do macOS, que fica ao lado do executável principal.
    /// </summary>
    internal static string HelperPath => Path.Combine(AppContext.BaseDirectory, HelperName);

    /// <summary>
    /// On macOS support also depends on the helper executable being present, because Spawn always
    /// starts the program through it there.
    /// </summary>
    public static bool IsSupported => Platform.Current is not null && (!OperatingSystem.IsMacOS() || File.Exists(HelperPath));

    public static PseudoTerminal Start(
        string program,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        string workingDirectory,
        int columns,
        int rows,
        Action<string> output,
        Action<int> exited)
    {
        // Platform.Current is null on any system other than Linux and macOS.
        var platform = Platform.Current ?? throw new PlatformNotSupportedException(
            "Este sistema não tem pseudo-terminais POSIX.");
        if (!File.Exists(program)) throw new IOException($"{program} não existe.");

        // ptmx é o multiplexador mestre pedido ao kernel. A chamada não torna o processo um
        // líder de sessão, então o filho executa setsid antes do exec e adquire uma sessão
        // e TTY de controle próprios.
        int master = open("/dev/ptmx", O_RDWR | platform.NoControllingTerminal | platform.CloseOnExec | platform.NonBlocking);
        // Failure reads errno from this open call, so no other native call may run before it.
        if (master < 0) throw Failure("Não consegui criar um pseudo-terminal");

        int slave = -1;
        try
        {
            // grantpt and unlockpt must succeed before the slave device can be opened.
            if (grantpt(master) != 0 || unlockpt(master) != 0)
                throw Failure("Não consegui preparar o pseudo-terminal");

            string slaveName = SlaveName(master);
            // The slave is opened here only to set terminal attributes before the shell starts;
            // the child opens it again by name through its spawn file actions.
            slave = open(slaveName, O_RDWR | platform.NoControllingTerminal | platform.CloseOnExec);
            if (slave < 0) throw Failure($"Não consegui abrir {slaveName}");

            EnableUtf8Input(slave);
            // The size is set before spawning so that the shell's first size query already sees
            // these columns and rows.
            SetWindowSize(master, platform, columns, rows);
            int pid = Spawn(platform, program, arguments, environment, workingDirectory, slaveName);

            // O processo filho manterá sua própria duplicata do lado escravo. O mestre
            // segue aberto por esta aplicação e é fechado quando o leitor termina.
            close(slave);
            slave = -1;

            var terminal = new PseudoTerminal(platform, master, pid, slaveName, output, exited);
            terminal.Begin();
            return terminal;
        }
        catch
        {
            // On any failure both descriptors are closed and the original exception is rethrown
            // unchanged.
            if (slave >= 0) close(slave);
            close(master);
            throw;
        }
    }

    /// <summary>Envia exatamente os bytes textuais recebidos, sem impor nova quebra de linha.</summary>
    public void Write(string text)
    {
        // Empty text and calls after Dispose are ignored; the text is encoded as UTF-8 here and
        // written later by the Pump thread.
        if (text.Length == 0 || Volatile.Read(ref _disposed) != 0) return;
        lock (_gate) if (!_masterOpen) return;
        lock (_outgoing) _outgoing.Enqueue(Encoding.UTF8.GetBytes(text));
        // Waking Pump makes it rebuild its poll set, this time with POLLOUT, because the queue is
        // no longer empty.
        Wake();
    }

    public void Resize(int columns, int rows)
    {
        // Non-positive sizes are ignored; the check under _gate keeps the ioctl from reaching a
        // descriptor Pump has already closed.
        if (columns <= 0 || rows <= 0) return;
        lock (_gate) { if (_masterOpen) SetWindowSize(_master, _platform, columns, rows); }
    }

    public void Dispose()
    {
        // Dispose does not wait: it signals, wakes Pump so the loop sees _disposed and closes the
        // master, and schedules the SIGKILL without blocking the caller.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Signal(SIGHUP);
        Wake();

        _ = Task.Delay(KillGrace).ContinueWith(
            _ => Signal(SIGKILL),
            TaskScheduler.Default);
    }

    void Begin()
    {
        new Thread(Pump) { IsBackground = true, Name = "Consola local" }.Start();
        new Thread(Watch) { IsBackground = true, Name = "Consola local: processo" }.Start();
    }

    void Signal(int signal)
    {
        // Once Watch has marked the process ended, no signal is sent, so a pid freed after reaping
        // is never targeted.
        lock (_gate) { if (!_processEnded) kill(_pid, signal); }
    }

    void Wake()
    {
        if (Interlocked.Exchange(ref _wakePending, 1) != 0) return;
        // Write errors from a pipe already disposed by Pump are swallowed, since the loop has
        // ended anyway.
        try { _wake.WriteByte(1); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    unsafe void Pump()
    {
        // 16 KiB is the largest chunk read per call; the 64-byte discard area lets one read clear
        // several wake bytes at once.
        var buffer = new byte[16 * 1024];
        var discard = stackalloc byte[64];
        int wake = (int)_wakeReader.DangerousGetHandle();
        var descriptors = stackalloc PollDescriptor[2];

        try
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                bool pending;
                // POLLOUT is requested only when something is queued; otherwise a writable master
                // would make poll return continuously.
                lock (_outgoing) pending = _outgoing.Count > 0;

                descriptors[0] = new PollDescriptor
                {
                    Descriptor = _master,
                    Events = (short)(POLLIN | (pending ? POLLOUT : 0))
                };
                descriptors[1] = new PollDescriptor { Descriptor = wake, Events = POLLIN };

                // A timeout of -1 blocks until either descriptor is ready; an interrupted call is
                // retried and any other error ends the loop.
                if (poll(descriptors, 2, -1) < 0)
                {
                    if (Marshal.GetLastPInvokeError() == EINTR) continue;
                    break;
                }

                // A wake takes priority: the byte is drained, the flag reset, and the loop
                // restarts so the poll set reflects the current queue and the _disposed flag.
                if ((descriptors[1].Returned & POLLIN) != 0)
                {
                    read(wake, discard, 64);
                    Volatile.Write(ref _wakePending, 0);
                    continue;
                }

                short events = descriptors[0].Returned;
                // Error and hang-up events also go through ReadOnce, which decides whether the
                // loop can continue; when it returns false, Pump ends and the finally block closes
                // the master.
                if ((events & (POLLIN | POLLERR | POLLHUP | POLLNVAL)) != 0 &&
                    !ReadOnce(buffer, events)) return;

                if ((events & POLLOUT) != 0) WritePending();
            }
        }
        finally
        {
            // Closing under _gate pairs with Resize and Write checking _masterOpen; the queue is
            // cleared because nothing can be sent after this point.
            lock (_gate) { _masterOpen = false; close(_master); }
            lock (_outgoing) _outgoing.Clear();
            _wakeReader.Dispose();
            _wake.Dispose();
        }
    }

    unsafe bool ReadOnce(byte[] buffer, short events)
    {
        nint result;
        fixed (byte* bytes = buffer) result = read(_master, bytes, (nuint)buffer.Length);

        if (result > 0)
        {
            // Passing false as the flush argument keeps an incomplete UTF-8 sequence in the
            // decoder between reads: if the two bytes of é arrive in separate reads, the first
            // yields 0 chars and no callback, and the second yields the whole character.
            var chars = new char[_decoder.GetCharCount(buffer, 0, (int)result, false)];
            int count = _decoder.GetChars(buffer, 0, (int)result, chars, 0, false);
            if (count > 0 && Volatile.Read(ref _disposed) == 0) _output(new string(chars, 0, count));
            return true;
        }
        if (result < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // EINTR keeps the loop going; a TryAgain error keeps it going only while no hang-up
            // was reported, and any other error, or a read of 0 bytes, ends Pump.
            if (error == EINTR) return true;
            // Sem dados no momento: segue lendo, a menos que o escravo já tenha desligado.
            if (error == _platform.TryAgain) return (events & POLLHUP) == 0;
        }

        return false;
    }

    unsafe void WritePending()
    {
        while (true)
        {
            byte[] pending;
            int offset;
            lock (_outgoing)
            {
                // The head array is used outside the lock safely because only this thread removes
                // items; Write can only add behind it.
                if (_outgoing.Count == 0) break;
                pending = _outgoing.Peek();
                offset = _outgoingOffset;
            }

            nint written;
            fixed (byte* bytes = pending)
                written = write(_master, bytes + offset, (nuint)(pending.Length - offset));

            // EINTR retries at once; TryAgain leaves the queue intact until the next POLLOUT; any
            // other error drops all pending input.
            if (written < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                if (error == EINTR) continue;
                if (error != _platform.TryAgain) lock (_outgoing) { _outgoing.Clear(); _outgoingOffset = 0; }
                break;
            }

            lock (_outgoing)
            {
                // Example: a 10-byte array with a write of 4 leaves an offset of 4, and the next
                // pass writes the remaining 6 from bytes + 4 before dequeuing and resetting the
                // offset to 0.
                _outgoingOffset += (int)written;
                if (_outgoingOffset >= pending.Length)
                {
                    _outgoing.Dequeue();
                    _outgoingOffset = 0;
                }
            }
        }
    }

    unsafe void Watch()
    {
        var siginfo = stackalloc byte[256];
        // The first wait uses the platform's NoWait option together with WEXITED, so the child can
        // be marked ended while it is still unreaped and its pid cannot be reused by another
        // process.
        do { }
        while (waitid(P_PID, (uint)_pid, siginfo, WEXITED | _platform.NoWait) != 0 &&
               Marshal.GetLastPInvokeError() == EINTR);

        // After this flag is set, Signal stops sending signals, and only then does waitpid reap
        // the child.
        lock (_gate) _processEnded = true;

        int status, result;
        do result = waitpid(_pid, out status, 0);
        while (result < 0 && Marshal.GetLastPInvokeError() == EINTR);

        // Decodes the classic wait status: with zero low 7 bits the exit code is bits 8 to 15, so
        // status 0x0100 gives 1; otherwise it is 128 plus the signal, so a child killed by SIGKILL
        // gives 137. A failed waitpid gives -1.
        int exit = result != _pid ? -1
            : (status & 0x7F) == 0 ? (status >> 8) & 0xFF
            : 128 + (status & 0x7F);
        lock (_gate) _exitCode = exit;
        _exited(exit);
    }

    /// <summary>
    /// Returns the slave device path for this master, read into a 256-byte stack buffer.
    /// </summary>
    static unsafe string SlaveName(int master)
    {
        var name = stackalloc byte[256];
        if (ptsname_r(master, name, 256) != 0) throw Failure("Não consegui saber o nome do pseudo-terminal");
        return Marshal.PtrToStringUTF8((nint)name) ?? throw Failure("Não consegui saber o nome do pseudo-terminal");
    }

    static unsafe void EnableUtf8Input(int terminal)
    {
        // Carrega os atributos existentes e acrescenta UTF-8 sem alterar os demais campos.
        var settings = stackalloc byte[256];
        // If the attributes cannot be read, the terminal is left untouched; the first four bytes
        // of the buffer are treated as the input-flag word and the tcsetattr result is ignored.
        if (tcgetattr(terminal, settings) != 0) return;
        *(uint*)settings |= IUTF8;
        tcsetattr(terminal, TCSANOW, settings);
    }

    static unsafe void SetWindowSize(int master, Platform platform, int columns, int rows)
    {
        // Clamping keeps both values within 1 to 65535, so a Start with 0 columns still sets 1,
        // and 70000 becomes 65535; the pixel fields stay zero.
        var size = new WindowSize
        {
            Rows = (ushort)Math.Clamp(rows, 1, ushort.MaxValue),
            Columns = (ushort)Math.Clamp(columns, 1, ushort.MaxValue)
        };

        // No Apple Silicon os argumentos variádicos vão para a pilha; os seis argumentos
        // vazios ocupam os registradores para que o ponteiro chegue ao ioctl pela pilha.
        if (OperatingSystem.IsMacOS() &&
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            ioctl_apple_arm64(master, platform.SetWindowSize, 0, 0, 0, 0, 0, 0, &size);
        else
            ioctl(master, platform.SetWindowSize, &size);
    }

    static int Spawn(Platform platform, string program, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment, string workingDirectory,
        string terminalName)
    {
        // No macOS o executável nativo estabelece o pseudo-terminal como controlador da
        // sessão e só então substitui sua imagem pela cópia do shell que esta GUI possui.
        // O caminho original volta como argv[0], preservando o comportamento de login.
        string startedProgram = OperatingSystem.IsMacOS() ? HelperPath : program;
        // Example: for program /bin/zsh with argument -l, macOS starts the helper with argv
        // helper, /bin/zsh, /bin/zsh, -l, while Linux starts /bin/zsh with argv /bin/zsh, -l.
        List<string> startedArguments = OperatingSystem.IsMacOS()
            ? [HelperPath, program, program, .. arguments]
            : [program, .. arguments];

        // Entries with an empty key or a key containing '=' are dropped because they could not
        // form a valid NAME=VALUE string; for example, key A=B is skipped.
        var variables = environment
            .Where(entry => entry.Key.Length > 0 && !entry.Key.Contains('='))
            .Select(entry => $"{entry.Key}={entry.Value}")
            .ToList();

        // Each string is copied to unmanaged UTF-8 memory and recorded in allocated for release in
        // the finally block; the array ends with a null pointer, as argv and envp require.
        nint[] Pointers(IEnumerable<string> values, List<nint> allocated)
        {
            var pointers = new List<nint>();
            foreach (var value in values)
            {
                var pointer = Marshal.StringToCoTaskMemUTF8(value);
                allocated.Add(pointer);
                pointers.Add(pointer);
            }
            pointers.Add(nint.Zero);
            return pointers.ToArray();
        }

        // Tamanhos com folga para as estruturas opacas de glibc e macOS.
        var actions = Marshal.AllocHGlobal(1024);
        var attributes = Marshal.AllocHGlobal(1024);
        var emptyMask = Marshal.AllocHGlobal(256);
        var fullMask = Marshal.AllocHGlobal(256);
        var allocated = new List<nint>();
        bool actionsReady = false, attributesReady = false;

        try
        {
            Check(posix_spawn_file_actions_init(actions), "posix_spawn_file_actions_init");
            actionsReady = true;
            // In the child, descriptor 0 is opened on the slave by name and then duplicated onto 1
            // and 2, so all three standard streams share the terminal.
            Check(posix_spawn_file_actions_addopen(actions, 0, terminalName,
                O_RDWR, 0), "posix_spawn_file_actions_addopen");
            Check(posix_spawn_file_actions_adddup2(actions, 0, 1), "posix_spawn_file_actions_adddup2");
            Check(posix_spawn_file_actions_adddup2(actions, 0, 2), "posix_spawn_file_actions_adddup2");

            // O diretório inicial fica naturalmente restrito ao filho e não altera o cwd da GUI.
            try { Check(posix_spawn_file_actions_addchdir_np(actions, workingDirectory),
                "posix_spawn_file_actions_addchdir_np"); }
            catch (EntryPointNotFoundException) { }

            // Glibc fecha em massa os descritores herdados a partir do terceiro.
            // macOS não possui a ação equivalente; lá o flag de spawn fecha os demais
            // descritores por padrão.
            if (OperatingSystem.IsLinux())
            {
                // Descriptors from 3 upward are closed in the child; on a glibc without this
                // function the step is skipped.
                try { Check(posix_spawn_file_actions_addclosefrom_np(actions, 3),
                    "posix_spawn_file_actions_addclosefrom_np"); }
                catch (EntryPointNotFoundException) { }
            }

            Check(posix_spawnattr_init(attributes), "posix_spawnattr_init");
            attributesReady = true;
            // The child starts with no blocked signals, and every signal is reset to its default
            // disposition, regardless of what this process has set.
            sigemptyset(emptyMask);
            sigfillset(fullMask);
            Check(posix_spawnattr_setsigmask(attributes, emptyMask), "posix_spawnattr_setsigmask");
            Check(posix_spawnattr_setsigdefault(attributes, fullMask), "posix_spawnattr_setsigdefault");
            Check(posix_spawnattr_setflags(attributes, platform.SpawnFlags), "posix_spawnattr_setflags");

            var argv = Pointers(startedArguments, allocated);
            var envp = Pointers(variables, allocated);
            // The program name in the message stays the caller's program even when the helper is
            // what actually runs.
            Check(posix_spawn(out int pid, startedProgram, actions, attributes, argv, envp),
                $"Não consegui iniciar {program}");
            return pid;
        }
        finally
        {
            // Destroy calls run only for structures whose init succeeded, while the raw buffers
            // and argument strings are always freed.
            if (actionsReady) posix_spawn_file_actions_destroy(actions);
            if (attributesReady) posix_spawnattr_destroy(attributes);
            Marshal.FreeHGlobal(actions);
            Marshal.FreeHGlobal(attributes);
            Marshal.FreeHGlobal(emptyMask);
            Marshal.FreeHGlobal(fullMask);
            foreach (var pointer in allocated) Marshal.ZeroFreeCoTaskMemUTF8(pointer);
        }
    }

    static void Check(int result, string what)
    {
        // Used for functions that return an error number directly; a result of 0 means success.
        if (result != 0) throw new IOException($"{what}: {Marshal.GetPInvokeErrorMessage(result)}");
    }

    /// <summary>
    /// Used for calls that report through errno, so it must run immediately after the failing call.
    /// </summary>
    static IOException Failure(string what) =>
        new($"{what}: {Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError())}");

    /// <summary>
    /// Tempo dado ao shell para reagir ao HUP e fechar descendentes cooperativos. O envio
    /// forçado continua obrigatório para shells que ignoram o próprio sinal.
    /// </summary>
    internal static readonly TimeSpan KillGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Holds the values that differ between Linux and macOS: open flags, the window-size ioctl
    /// request, the non-reaping wait option, spawn flags and the error number that means "try
    /// again".
    /// </summary>
    private sealed record Platform(
        int NoControllingTerminal,
        int CloseOnExec,
        int NonBlocking,
        nuint SetWindowSize,
        int NoWait,
        short SpawnFlags,
        int TryAgain)
    {
        /// <summary>Constantes do sistema atual; nulo onde não há pseudo-terminais POSIX.</summary>
        public static readonly Platform? Current = OperatingSystem.IsMacOS()
            ? new Platform(0x00020000, 0x01000000, 4, 0x80087467, 32,
                POSIX_SPAWN_SETSIGMASK | POSIX_SPAWN_SETSIGDEF | 0x0400 | 0x4000, 35)
            : OperatingSystem.IsLinux()
                ? new Platform(0x00000100, 0x00080000, 0x00000800, 0x00005414, 0x01000000,
                    POSIX_SPAWN_SETSIGMASK | POSIX_SPAWN_SETSIGDEF | 0x0080, 11)
                : null;
    }

    /// <summary>
    /// Mirrors struct pollfd: the descriptor, the requested events and the events reported back by
    /// poll.
    /// </summary>
    private struct PollDescriptor
    {
        public int Descriptor;
        public short Events;
        public short Returned;
    }

    /// <summary>
    /// Mirrors struct winsize, with rows before columns; only the first two fields are set.
    /// </summary>
    private struct WindowSize
    {
        public ushort Rows;
        public ushort Columns;
        public ushort PixelWidth;
        public ushort PixelHeight;
    }
}
