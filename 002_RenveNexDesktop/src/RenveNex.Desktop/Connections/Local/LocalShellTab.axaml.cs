using Avalonia.Controls;
using Avalonia.Threading;

namespace RenveNex.Desktop.Connections.Local;

/// <summary>A tab that is a command-line shell on this computer; the terminal of the remote one, attached to a pseudo-terminal instead of an SSH channel.</summary>
public partial class LocalShellTab : UserControl, IConnectionTab, ITerminalSession
{
    private readonly LocalShell _shell;
    private readonly Dispatcher _dispatcher = Dispatcher.UIThread;
    private PseudoTerminal? _terminal;
    private bool _started;
    // Read by the reader thread, set here: output that arrives after the tab has ended is not wanted in it.
    private volatile bool _closed;

    /// <summary>
    /// Falls back to /bin/zsh when no shell is found, for example where pseudo-terminals are
    /// unsupported.
    /// </summary>
    public LocalShellTab() : this(LocalShell.Available().FirstOrDefault() ?? new LocalShell("zsh", "/bin/zsh", ["-l"]))
    {
    }

    /// <param name="shell">Whichever one the person picked, where more than one is installed.</param>
    public LocalShellTab(LocalShell shell)
    {
        InitializeComponent();
        _shell = shell;

        // Until the shell starts, _terminal is null and input and resizes are dropped.
        Terminal.DataEntered += text => _terminal?.Write(text);
        Terminal.GridChanged += (columns, rows) => _terminal?.Resize(columns, rows);
        // Loaded can fire again when the control is re-attached. _started makes sure the shell
        // starts only once, while focus is restored on every load.
        Loaded += (_, _) => { if (!_started) { _started = true; Start(); } FocusTerminal(); };
    }

    public string Title => _shell.Name;
    public string Protocol => "Consola";
    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A abrir");
    public event Action<TabStatus>? StatusChanged;
    public event Action? Ended;
    public event Action? CloseRequested;

    internal PseudoTerminal? Session => _terminal;

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsVisibleProperty && IsVisible)
        {
            FocusTerminal();
        }
    }

    // After the layout it asked for, so the pane has its size before it gets its caret.
    private void FocusTerminal() => _dispatcher.Post(() => Terminal.Focus(), DispatcherPriority.Input);

    private void Start()
    {
        // A tab closed before it was ever loaded never starts a shell.
        if (_closed)
        {
            return;
        }

        // The pseudo-terminal starts at the pane's current size, so the first prompt is laid out
        // for it.
        var (columns, rows) = Terminal.CharacterGrid();
        try
        {
            _terminal = PseudoTerminal.Start(_shell.Path, _shell.Arguments, _shell.ShellEnvironment(), LocalShell.WorkingDirectory, columns, rows,
                text => { if (!_closed) { Terminal.AppendOutput(text); } },
                // Off the pipe's own thread; a tab that has been closed has nothing left to say about one.
                _ => { if (!_closed) { _dispatcher.Post(OnExited); } });
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            // On failure _terminal stays null and the tab remains open, showing the banner with
            // Failed status.
            ShowBanner($"Não consegui abrir {_shell.Name}: {ex.Message}");
            return;
        }

        SetStatus(TabState.Connected, "Neste computador");
    }

    private void OnExited()
    {
        if (_closed)
        {
            return;
        }

        // Set before Dispose so output still arriving during teardown is dropped. It also makes
        // this and Close run only once between them.
        _closed = true;
        _terminal?.Dispose();
        SetStatus(TabState.Closed, "Fechado");
        Ended?.Invoke();
        // The shell exiting closes its own tab, so both events are raised. Close raises neither,
        // because the caller is already closing the tab.
        CloseRequested?.Invoke();
    }

    private void ShowBanner(string message)
    {
        BannerText.Text = message;
        Banner.IsVisible = true;
        SetStatus(TabState.Failed, message);
    }

    public void Type(string text)
    {
        Terminal.Type(text);
        FocusTerminal();
    }

    public string ReadTerminalText() => Terminal.SnapshotText();

    public void Close()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        _terminal?.Dispose();
        SetStatus(TabState.Closed, "Fechado");
    }
}
