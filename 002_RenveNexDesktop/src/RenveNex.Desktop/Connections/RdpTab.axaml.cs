using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenveNex.Core;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop.Connections;

/// A remote desktop tab. On macOS it talks to FreeRDP directly through
/// the bridge and draws what it gets; on Linux it drives FreeRDP's own
/// client.
public partial class RdpTab : UserControl, IConnectionTab
{
    readonly Connection _connection;
    string _username;
    string _domain;
    ProtectedSecret? _password;
    readonly TabServices? _services;
    readonly bool _inProcess;
    readonly DispatcherTimer _resize;
    readonly DispatcherTimer _watch;
    readonly DispatcherTimer _clipboardWatch;
    ExternalRdp? _client;
    RdpBridgeSession? _session;
    /// The session log on disk (RDP.LOG). Written on every session,
    /// not only in verbose mode, so the next failure comes with
    /// something to read.
    System.IO.StreamWriter? _sessionLogFile;
    readonly List<string> _sessionLog = [];
    /// Problems worth showing when a session ends: error, fatal and
    /// authentication lines, in order.
    readonly List<string> _sessionProblems = [];

    /// The pasteboard change count we have already seen, and the one
    /// present while we wrote to it ourselves (so we do not send back
    /// what FreeRDP sent us).
    long _pasteboardSeen = long.MinValue;
    long _pasteboardOurs = long.MinValue;
    /// The server showed a certificate that is new or not the one pinned
    /// for it. While this is open the tab waits for the user's answer.
    System.Threading.Tasks.TaskCompletionSource<bool>? _certificateQuestion;
    /// The user refused that certificate, so the failure that follows
    /// is explained as such.
    volatile bool _certificateRefused;
    bool _closed;
    bool _started;
    bool _wasConnected;

    public RdpTab() : this(new Connection { Name = "RDP" }, null) { }

    /// Asks the owning window for a username and password when the
    /// server refuses what was sent. Set by the app, which has a window
    /// to anchor the question on the way it anchors the certificate one.
    internal Func<string, string, string, string, Task<Views.TypedCredentials?>>?
        AskCredentials { get; set; }

    public string Title => _connection.Name;
    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar…");
    public event Action? Ended;
    public event Action<TabStatus>? StatusChanged;

    public RdpTab(Connection connection, ProtectedSecret? password,
        TabServices? services = null)
    {
        InitializeComponent();
        _connection = connection;
        _username = connection.Username ?? "";
        _domain = connection.Rdp.Domain.Trim();
        _password = password;
        _services = services;
        _inProcess = OperatingSystem.IsMacOS() && RdpBridge.IsAvailable;

        _resize = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _resize.Tick += (_, _) => { _resize.Stop(); ApplySize(); };

        if (_inProcess)
        {
            // FreeRDP draws; the control shows the picture and sends
            // the keyboard and mouse back. There is no other window to
            // hand input to.
            SurfaceHost.Children.Remove(Surface);
            View.IsVisible = true;
            View.SendWindowsKeys = () => SendKeysToSession;
            View.SizeChanged += (_, _) => Restart(_resize);
        }
        else
        {
            // FreeRDP paints over the X11 child of this surface, so wait
            // until it exists before starting.
            Surface.Ready += _ => StartOnce();
            Surface.SizeChanged += (_, _) => Restart(_resize);
        }
        Loaded += (_, _) => StartOnce();

        _watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _watch.Tick += (_, _) =>
        {
            if (Surface.Handle != IntPtr.Zero && X11Windows.HasChild(Surface.Handle))
                OnConnected();
        };

        // The Mac clipboard has no way to tell us that it changed, so it
        // is looked at a few times a second while the tab is connected.
        _clipboardWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _clipboardWatch.Tick += (_, _) => OfferMacClipboard();
    }

    /// The window inside Avalonia's child view that FreeRDP draws into.
    /// In-process sessions have no window of their own and draw straight
    /// into the control.
    IntPtr ParentWindow => OperatingSystem.IsLinux() ? Surface.Handle : IntPtr.Zero;
    bool SendKeysToSession => _services?.Session.Settings.SendKeysToSession ?? true;

    int Port => _connection.Port > 0 ? _connection.Port : 3389;

    /// This window's scale: how many real pixels make one interface point.
    double Scaling => (VisualRoot as TopLevel)?.RenderScaling ?? 1.0;

    void StartOnce()
    {
        if (_started || _closed) return;
        if (!_inProcess && Surface.Handle == IntPtr.Zero && OperatingSystem.IsLinux())
            return;
        _started = true;
        Start();
    }

    // ------------------------------------------------------------------
    // A session
    // ------------------------------------------------------------------

    void Start()
    {
        StatusBar.IsVisible = true;
        SetState(TabState.Connecting, "A ligar…", $"{_connection.Host}:{Port}");
        ActionButton.IsVisible = false;
        CredentialsButton.IsVisible = false;
        LogExpander.IsVisible = false;
        _wasConnected = false;

        if (_inProcess) StartInProcess();
        else StartClient();
    }

    void StartClient()
    {
        Surface.IsVisible = true;
        _client?.Dispose();
        try
        {
            _client = new ExternalRdp();
            _client.Exited += code => Dispatcher.UIThread.Post(() => OnExited(code));
            _client.Connected += () => Dispatcher.UIThread.Post(OnConnected);
            _client.Start(_connection, _password, ParentWindow, PixelSize(), SendKeysToSession);
        }
        catch (Exception ex)
        {
            Fail("Não foi possível ligar", ex.Message);
            return;
        }
        _watch.Start();
    }

    void StartInProcess()
    {
        StopSession();
        View.IsVisible = true;
        _certificateRefused = false;
        if (string.IsNullOrWhiteSpace(_username) || _password == null)
        {
            // There is no point connecting without them, and a connection
            // cannot be built without a username at all. Ask first.
            AskForCredentials(string.IsNullOrWhiteSpace(_username)
                ? "Esta ligação não tem utilizador guardado."
                : "Esta ligação não tem palavra-passe guardada.");
            return;
        }
        try
        {
            RdpSettings r = _connection.Rdp;
            (int width, int height) = PixelSize();
            if (width == 0) { width = r.Width; height = r.Height; }
            // FreeRDP takes two numbers: DesktopScaleFactor makes the
            // session's text and widgets bigger, DeviceScaleFactor also
            // makes the image sharper. On a 1x screen both are 100.
            (int desktopScale, int deviceScale) = ScaleFactors(Scaling);
            var options = new RdpBridgeOptions
            {
                Host = _connection.Host, Port = Port,
                Username = _username, Domain = _domain, Password = _password,
                Gateway = r.Gateway.Trim(),
                Width = width, Height = height, ColorDepth = r.ColorDepth,
                DesktopScale = desktopScale, DeviceScale = deviceScale,
                // The keyboard reaches the session as scan codes plus a
                // keyboard layout, not as the characters the Mac decoded,
                // so the session follows the host keyboard's language.
                KeyboardLayout = RdpBridge.MacKeyboardLayout(),
                RedirectClipboard = r.RedirectClipboard,
                // The drive the server sees as HOME is the Mac account's
                // home folder. FreeRDP is handed the folder itself.
                DrivePath = r.RedirectDrives
                    ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    : "",
                DriveName = "home",
                RedirectPrinters = r.RedirectPrinters,
                ConfigPath = System.IO.Path.Combine(RenveNex.Core.Storage.AppPaths.DataDirectory, "freerdp"),
            };
            OpenSessionLog(options);
            RdpBridgeSession session = new(options);
            session.StateChanged += state => Dispatcher.UIThread.Post(
                () => OnSessionState(session, state));
            session.ClipboardText += text => Dispatcher.UIThread.Post(
                () => OnSessionClipboard(session, text));
            session.VerifyCertificate = certificate => AskAboutCertificate(session, certificate);
            session.Log += Remember;
            _session = session;
            // The view is told whether the Mac keyboard has the ISO layout.
            View.IsoKeyboard = RdpBridge.MacKeyboardIsIso();
            View.Attach(session, session);
            session.Connect();
        }
        catch (Exception ex)
        {
            StopSession();
            Fail("Não foi possível ligar", ex.Message);
        }
    }

    /// The two numbers FreeRDP takes from an RDP client: how much bigger
    /// the session should draw what it draws (DesktopScaleFactor,
    /// 100–500), and how many pixels per point the picture it hands back
    /// has (DeviceScaleFactor).
    public static (int Desktop, int Device) ScaleFactors(double scaling)
    {
        int desktop = Math.Clamp((int)Math.Round(scaling * 100), 100, 500);
        int device = scaling >= 1.8 ? 180 : scaling >= 1.4 ? 140 : 100;
        return (desktop, device);
    }

    void OnSessionState(RdpBridgeSession session, RdpBridgeState state)
    {
        if (_closed || session != _session) return;
        switch (state.Kind)
        {
            case RdpBridgeStateKind.Connected:
                OnConnected();
                break;
            case RdpBridgeStateKind.Reconnecting:
                if (_wasConnected) SetState(TabState.Connecting, "A voltar a ligar…", "");
                break;
            case RdpBridgeStateKind.Disconnected:
                OnSessionEnded(state);
                break;
        }
    }

    void OnConnected()
    {
        if (_closed || Status.State == TabState.Connected) return;
        _watch.Stop();
        _wasConnected = true;
        // When the client could not be placed inside the tab it opens a
        // window of its own, and the bar stays to say so.
        bool fullScreen = !_inProcess && ParentWindow == IntPtr.Zero;
        StatusBar.IsVisible = fullScreen;
        SetState(TabState.Connected, "Ligado",
            fullScreen ? "O ambiente remoto abriu numa janela própria." : "");
        if (_inProcess)
        {
            // The picture takes the keyboard as soon as the connection is
            // up, the way a terminal takes it when it starts.
            Dispatcher.UIThread.Post(() => View.Focus(), DispatcherPriority.Input);
            StartClipboard();
        }
        // The tab may have changed size while the client was starting; its window takes the tab's now.
        else Restart(_resize);
    }

    void OnSessionEnded(RdpBridgeState state)
    {
        StopSession();
        _started = false;
        StatusBar.IsVisible = true;
        View.IsVisible = false;
        if (_wasConnected) SetState(TabState.Closed, "A sessão terminou", DescribeEnd(state));
        else Fail("Não foi possível ligar", DescribeFailure(state));
        ShowSessionLog();
        ActionButton.Content = "Voltar a ligar";
        ActionButton.IsVisible = true;
        Ended?.Invoke();

        if (!_wasConnected && !_certificateRefused && AsksForOtherCredentials(RdpBridge.ErrorName(state.Error)))
            AskForCredentials(DescribeFailure(state));
    }

    /// The failures that mean the username or password was wrong rather
    /// than that nothing could be done. Only these open the dialog.
    internal static bool AsksForOtherCredentials(string errorName) =>
        errorName is "ERRCONNECT_LOGON_FAILURE"
            or "ERRCONNECT_WRONG_PASSWORD"
            or "ERRCONNECT_NO_OR_MISSING_CREDENTIALS"
            or "ERRCONNECT_AUTHENTICATION_FAILED"
            or "ERRCONNECT_ACCOUNT_RESTRICTION"
            or "ERRCONNECT_LOGON_TYPE_NOT_GRANTED";

    /// Shows the typed-credentials dialog and, when one comes back,
    /// connects again with it.
    async void AskForCredentials(string reason)
    {
        var owner = _services?.Owner ?? VisualRoot as Window;
        Func<string, string, string, string, Task<Views.TypedCredentials?>>? ask =
            AskCredentials;
        if (ask == null && owner != null)
            ask = (title, why, user, dom) =>
                CredentialsWindow.AskAsync(owner, title, why, user, dom);
        if (_closed || ask == null) { Fail("Não foi possível ligar", reason); return; }

        SetState(TabState.Connecting, "À espera das credenciais…", reason);
        ActionButton.IsVisible = false;
        CredentialsButton.IsVisible = false;
        Views.TypedCredentials? credentials;
        try
        {
            credentials = await ask(
                "Credenciais para " + _connection.Host,
                reason,
                _username,
                _domain);
        }
        catch (Exception) { credentials = null; }
        if (_closed) return;
        if (credentials == null)
        {
            Fail("Não foi possível ligar", reason);
            CredentialsButton.IsVisible = true;
            return;
        }
        _username = credentials.Username;
        _domain = credentials.Domain;
        _password = credentials.Password;
        if (credentials.Save && _services is { } services)
        {
            _connection.Username = credentials.Username;
            _connection.Rdp.Domain = credentials.Domain;
            _connection.Password = credentials.Password;
            services.Session.Save();
        }
        _started = true;
        Start();
    }

    string DescribeFailure(RdpBridgeState state)
    {
        if (_certificateRefused)
            return "A ligação foi cancelada porque o certificado do servidor mudou.";
        string error = RdpBridge.ErrorName(state.Error);
        return error switch
        {
            "ERRCONNECT_CONNECT_FAILED" or "ERRCONNECT_CONNECT_TRANSPORT_FAILED"
                => $"Não foi possível contactar {_connection.Host}:{Port}.",
            "ERRCONNECT_DNS_NAME_NOT_FOUND" or "ERRCONNECT_DNS_ERROR"
                => $"Não foi possível contactar {_connection.Host}:{Port}. O endereço não foi encontrado.",
            _ when state.Error == 0u || error.Length == 0 =>
                state.ErrorInfo != 0 ? DescribeEnd(state) :
                $"{_connection.Host}:{Port} aceitou a ligação mas fechou a sessão antes "
                + "de o ambiente de trabalho aparecer. Verifique o utilizador, a "
                + "palavra-passe e o domínio, e se a Autenticação ao Nível da Rede "
                + "permite esta conta.",
            _ => ExternalRdp.Translate(error),
        };
    }

    /// Why a connection closed after it was up. The server says so as a
    /// number that means nothing on its own, so a few common ones are
    /// named here; the rest are passed on as given.
    public static string DescribeEnd(RdpBridgeState state)
    {
        switch (state.ErrorInfo)
        {
            case 1: return "Um administrador desligou a sessão.";
            case 2: return "Um administrador terminou a sessão.";
            case 3: return "A sessão foi desligada por inactividade.";
            case 4: return "A sessão atingiu o tempo máximo permitido pelo servidor.";
            case 5: return "Outra ligação tomou conta desta sessão.";
            case 7: return "O servidor recusou a ligação.";
            case 9: return "Esta conta não tem permissão para ligar a este servidor.";
            // 0 and 11/12 are all "the user or the server closed it" and
            // carry no reason of their own; the error decides.
            case 0:
            case 11:
            case 12:
                break;
            default: return $"A sessão terminou (motivo {state.ErrorInfo}).";
        }
        if (state.Error == 0) return "";
        string name = RdpBridge.ErrorName(state.Error);
        return name is "ERRCONNECT_CONNECT_FAILED"
                or "ERRCONNECT_CONNECT_TRANSPORT_FAILED" or ""
            ? "A ligação ao servidor perdeu-se."
            : ExternalRdp.Translate(name);
    }

    /// Asks the user about a certificate the server presented that is
    /// new or does not match the one pinned for it. Returns once they
    /// have answered; FreeRDP waits on its own thread in the meantime.
    bool AskAboutCertificate(RdpBridgeSession session, RdpCertificate certificate)
    {
        var question = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            var owner = _services?.Owner ?? VisualRoot as Window;
            if (_closed || session != _session || owner == null)
            {
                question.TrySetResult(false);
                return;
            }
            _certificateQuestion = question;
            try
            {
                bool changed = certificate.OldFingerprint != null;
                string title = changed
                    ? "Certificado do servidor alterado"
                    : "Certificado do servidor desconhecido";
                string body = changed
                    ? $"O certificado que {certificate.Host} apresentou não é o da primeira ligação. "
                      + "Pode ter sido renovado no servidor, mas também pode ser alguém a interceptar a "
                      + "ligação. Continue apenas se souber que o certificado mudou.\n\n"
                      + $"Anterior: {certificate.OldFingerprint}\nNovo: {certificate.Fingerprint}"
                    : $"{certificate.Host} apresentou um certificado que este Mac não conhece.\n\n"
                      + $"Impressão digital: {certificate.Fingerprint}";
                question.TrySetResult(
                    await ConfirmWindow.AskAsync(owner, title, body, "Ligar mesmo assim", "IconLock"));
            }
            catch (Exception) { question.TrySetResult(false); }
            finally { _certificateQuestion = null; }
        });
        // FreeRDP wants an answer on its own thread. Nothing here can run
        // on this one (the answer has to come from the UI thread), so
        // waiting is the only way.
        bool accepted = question.Task.GetAwaiter().GetResult();
        if (!accepted) _certificateRefused = true;
        Remember(2, accepted ? "certificate change accepted" : "certificate change refused");
        return accepted;
    }

    // ------------------------------------------------------------------
    // The two clipboards
    // ------------------------------------------------------------------

    /// Starts following the Mac clipboard for as long as this tab is up.
    /// The server is told about anything new there; anything new on the
    /// server arrives through OnSessionClipboard.
    void StartClipboard()
    {
        if (!_connection.Rdp.RedirectClipboard) return;
        _pasteboardSeen = long.MinValue; // The first look does something.
        _clipboardWatch.Start();
        OfferMacClipboard();
    }

    async void OnSessionClipboard(RdpBridgeSession session, string text)
    {
        if (_closed || session != _session) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        try { await clipboard.SetTextAsync(ToMacText(text)); }
        catch (Exception) { return; }
        // Remember the count the pasteboard had when it held theirs, so
        // noticing it later does not send it back.
        _pasteboardOurs = _pasteboardSeen = MacPasteboard.ChangeCount();
    }

    /// Lines are "\r\n" for the server.
    public static string ToWindowsText(string text) => text.ReplaceLineEndings("\r\n");

    /// The other way round: the Mac clipboard uses single "\n".
    public static string ToMacText(string text) => text.ReplaceLineEndings("\n");

    /// Notices a change on the Mac clipboard and offers it to the server.
    async void OfferMacClipboard()
    {
        RdpBridgeSession? session = _session;
        if (session == null || !IsEffectivelyVisible) return;
        long count = MacPasteboard.ChangeCount();
        if (count == _pasteboardSeen) return;
        _pasteboardSeen = count;
        if (count == _pasteboardOurs) return; // Ours coming back to us.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        string? text;
        try { text = await clipboard.TryGetTextAsync(); }
        catch (Exception) { return; }
        if (text != null && session == _session)
            session.SetClipboardText(ToWindowsText(text));
    }

    static void Restart(DispatcherTimer timer)
    {
        timer.Stop();
        timer.Start();
    }

    void ApplySize()
    {
        if (_closed) return;
        if (_inProcess)
        {
            RdpBridgeSession? session = _session;
            if (session == null || Status.State != TabState.Connected) return;
            (int w, int h) = PixelSizeOf(View.Bounds.Size);
            if (w <= 0) return;
            (int desktop, int device) = ScaleFactors(Scaling);
            session.Resize(w, h, desktop, device);
            return;
        }
        if (_client == null || !_client.IsRunning || Surface.Handle == IntPtr.Zero)
            return;
        (int width, int height) = PixelSize();
        if (width <= 0) return;
        X11Windows.ResizeChildren(Surface.Handle, width, height);
    }

    (int Width, int Height) PixelSize() => PixelSizeOf(Bounds.Size);

    (int Width, int Height) PixelSizeOf(Avalonia.Size size)
    {
        double scale = Scaling;
        int width = (int)Math.Round(size.Width * scale) & ~1;
        int height = (int)Math.Round(size.Height * scale);
        return width >= 200 && height >= 200
            ? (Math.Min(width, 8192), Math.Min(height, 8192))
            : (0, 0);
    }

    void OnExited(int code)
    {
        if (_closed) return;
        _started = false;
        _watch.Stop();
        StatusBar.IsVisible = true;
        Surface.IsVisible = false;
        if (code == 0) SetState(TabState.Closed, "A sessão terminou", "");
        else
        {
            string detail = _client?.LastError ?? "";
            Fail("Não foi possível ligar", detail);
        }
        ShowClientLog();
        ActionButton.Content = "Voltar a ligar";
        ActionButton.IsVisible = true;
        Ended?.Invoke();
    }

    /// Shows what the client printed.
    void ShowClientLog()
    {
        IReadOnlyList<string> lines = _client?.RecentOutput() ?? [];
        ShowLog(lines);
    }

    void ShowLog(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0) return;
        LogText.Text = string.Join("\n", lines);
        LogExpander.IsVisible = true;
    }

    /// Starts this session's log: every line goes to a file, and the
    /// problems are kept to show when the session ends.
    void OpenSessionLog(RdpBridgeOptions options)
    {
        lock (_sessionLog)
        {
            _sessionLog.Clear();
            _sessionProblems.Clear();
            _sessionLogFile?.Dispose();
            _sessionLogFile = ExternalRdp.OpenLog(_connection.Name);
        }
        Remember(2, "library " + RdpBridge.LoadedFrom + ", FreeRDP " + RdpBridge.FreeRdpVersion);
        if (!RdpBridge.CryptoWorks())
            Remember(3, "MD4 is not available (OpenSSL's legacy module did not load): NTLM logons will fail");
        Remember(2, $"connecting to {options.Host}:{options.Port} as {options.Username}"
            + (options.Domain.Length > 0 ? ", domain " + options.Domain : ", no domain"));
        Remember(2, $"desktop {options.Width}x{options.Height} at {options.DesktopScale}%, "
            + $"{options.ColorDepth} bits, keyboard layout 0x{options.KeyboardLayout:X8}");
        if (options.Gateway.Length > 0) Remember(2, "gateway " + options.Gateway);
        Remember(2, options.Password == null ? "no password" : "password given");
    }

    void Remember(int level, string line)
    {
        lock (_sessionLog)
        {
            try { _sessionLogFile?.WriteLine(line); }
            catch (System.IO.IOException) { } // The log is expendable.
            catch (ObjectDisposedException) { }
            _sessionLog.Add(line);
            if (_sessionLog.Count > 200) _sessionLog.RemoveAt(0);
            if (level >= 3) // FreeRDP's Error and Fatal.
            {
                _sessionProblems.Add(Readable(line));
                if (_sessionProblems.Count > 50) _sessionProblems.RemoveAt(0);
            }
        }
    }

    /// From "[07:55:56:368] [6220:1201] [ERROR][com.freerdp...]\t text"
    /// to the part from the level on: the short version that goes in the box.
    static string Readable(string line)
    {
        int bracket = line.IndexOf("][", StringComparison.Ordinal);
        int start = line.LastIndexOf("] [", bracket < 0 ? line.Length - 1 : bracket, StringComparison.Ordinal);
        return start >= 0 && bracket > start ? line[(start + 2)..] : line;
    }

    void ShowSessionLog()
    {
        List<string> lines;
        lock (_sessionLog) lines = _sessionProblems.TakeLast(6).ToList();
        ShowLog(lines);
    }

    void StopSession()
    {
        _clipboardWatch.Stop();
        RdpBridgeSession? session = _session;
        _session = null;
        View.Detach();
        session?.Dispose();
        lock (_sessionLog)
        {
            _sessionLogFile?.Dispose();
            _sessionLogFile = null;
        }
    }

    void Fail(string title, string detail)
    {
        SetState(TabState.Failed, title, detail);
        Surface.IsVisible = false;
        View.IsVisible = false;
        ActionButton.Content = "Tentar de novo";
        ActionButton.IsVisible = true;
    }

    void SetState(TabState state, string title, string detail)
    {
        StatusText.Text = title;
        DetailText.Text = detail;
        DetailText.IsVisible = detail.Length > 0;
        if (this.TryFindResource(BrushFor(state), ActualThemeVariant, out object? brushResource)
            && brushResource is Avalonia.Media.IBrush brush)
            StatusDot.Fill = brush;
        Status = new TabStatus(state, title);
        StatusChanged?.Invoke(Status);
    }

    /// Coming back to a connected tab gives the keyboard back to the
    /// picture.
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsVisibleProperty && IsVisible
            && _inProcess && Status.State == TabState.Connected)
            Dispatcher.UIThread.Post(() => View.Focus(), DispatcherPriority.Input);
    }

    void Action_Click(object sender, RoutedEventArgs e)
    {
        _started = true;
        Start();
    }

    void Credentials_Click(object sender, RoutedEventArgs e) =>
        AskForCredentials(DetailText.Text ?? "");

    internal static string BrushFor(TabState state) => state switch
    {
        TabState.Connected => "Success",
        TabState.Failed => "Danger",
        TabState.Closed => "Muted",
        _ => "Warning",
    };

    /// Ends the session when the tab closes.
    public void Close()
    {
        _closed = true;
        _watch.Stop();
        _resize.Stop();
        _certificateQuestion?.TrySetResult(false);
        StopSession();
        _client?.Dispose();
        _client = null;
    }
}
