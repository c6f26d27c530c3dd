using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using RenveNex.App.Services;
using RenveNex.Core.Diagnostics;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.App.Connections;

// WinForms and the WPF Dispatcher are the same STA thread message pump - 
// WindowsFormsHost works by forwarding Windows messages through it, so nothing marshals between them.
public partial class RdpTab : System.Windows.Controls.UserControl, IConnectionTab
{
    private readonly Connection _connection;
    private readonly ProtectedSecret? _password;
    private readonly bool _sendKeysToSession;
    private RdpAxHost? _host;
    private DispatcherTimer? _stateTimer;
    private bool _disposed;
    private bool _serverWasReachable;
    private bool _started;
    // The event sink, its connection point and the cookie are kept together so Teardown can Unadvise.
    private RdpEventSink? _sink;
    private IConnectionPoint? _eventPoint;
    private int _eventCookie;
    private bool _eventsBound;
    private bool _finished;

    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar");
    public string Title => _connection.Name;
    public string Protocol => "RDP";

    public event Action<TabStatus>? StatusChanged;
    public event Action? CloseRequested;

    public RdpTab(Connection connection, ProtectedSecret? password, bool sendKeysToSession)
    {
        InitializeComponent();
        _connection = connection;
        _password = password;
        _sendKeysToSession = sendKeysToSession;
        // Loaded, not the constructor: the ActiveX control needs real window handles, which only exist
        // once the tab is in the visual tree.
        Loaded += (_, _) =>
        {
            if (_started)
            {
                return;
            }
            _started = true;
            Connect();
        };
    }

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    private async void Connect()
    {
        try
        {
            if (_disposed)
            {
                return;
            }
            Overlay.Visibility = System.Windows.Visibility.Visible;
            ReconnectButton.Visibility = System.Windows.Visibility.Collapsed;
            StatusText.Text = "A ligar…";
            SetStatus(TabState.Connecting, $"A ligar a {_connection.Host}:{_connection.Port}");

            var port = _connection.Port <= 0 ? 3389 : _connection.Port;
            var reachability = await NetworkReachability.CanReachAsync(_connection.Host, port, TimeSpan.FromSeconds(5));
            if (_disposed)
            {
                return;
            }
            if (!reachability.Reachable)
            {
                ShowError($"Não foi possível contactar {_connection.Host}:{port}. {reachability.Detail}");
                return;
            }
            _serverWasReachable = true;

            try
            {
                _finished = false;
                _host = new RdpAxHost { Dock = System.Windows.Forms.DockStyle.Fill };
                Host.Child = _host;
                // The control is driven late-bound, by member name.
                Configure(_host.Control, AvailableDesktopSize());
                // Events are optional: polling 'Connected' (below) also learns when the session ends.
                BindEvents();
                _host.Control.GetType().InvokeMember(
                    "Connect",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, _host.Control, null);
                StartStatePolling();
                // Keep the session's essence in step with the window: resizing, going fullscreen,
                // un-maximising - without this the remote desktop keeps painting at the size it opened at.
                SizeChanged += OnHostResized;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }
        catch (Exception ex)
        {
            // 'async void' has no caller to rethrow into - an unguarded failure anywhere in here (including
            // far outside the try above, e.g. the reachability probe) would be a fatal AppDomain
            // UnhandledException and kill the whole app instead of just this tab.
            RuntimeLog.Fault(nameof(RdpTab), ex);
            ShowError(ex.Message);
        }
    }

    // ------------------------------------------------------------------ events & polling

    // Binding the events is best-effort: the 400 ms poll detects both connect and session end on its own.
    private void BindEvents()
    {
        try
        {
            var sink = new RdpEventSink();
            sink.Connected += () => Dispatcher.BeginInvoke(new Action(OnRemoteConnected));
            sink.Disconnected += reason => Dispatcher.BeginInvoke(new Action(() => OnRemoteEnded(reason)));
            sink.FatalError += _ => Dispatcher.BeginInvoke(new Action(() => OnRemoteEnded(0)));

            var container = (IConnectionPointContainer)_host!.Control;
            var iid = typeof(IMsTscAxEvents).GUID;
            container.FindConnectionPoint(ref iid, out var point);
            if (point is null)
            {
                _eventsBound = false;
                return;
            }
            point.Advise(sink, out var cookie);
            _sink = sink;
            _eventPoint = point;
            _eventCookie = cookie;
            _eventsBound = true;
        }
        catch (Exception)
        {
            _eventsBound = false;
        }
    }

    private void OnRemoteConnected()
    {
        if (_disposed || _host is null)
        {
            return;
        }
        Overlay.Visibility = System.Windows.Visibility.Collapsed;
        if (Status.State != TabState.Connected)
        {
            SetStatus(TabState.Connected, "Ligado");
        }
    }

    private void OnRemoteEnded(int reason)
    {
        if (_disposed || _finished || _host is null)
        {
            return;
        }
        _finished = true;
        _stateTimer?.Stop();
        if (Status.State == TabState.Connected)
        {
            Close();
            return;
        }
        ShowError(DescribeDisconnect());
    }

    // The remote session renders at whatever size it was handed - it does not re-measure on its own.
    private (int Width, int Height) AvailableDesktopSize()
    {
        var source = System.Windows.PresentationSource.FromVisual(this);
        var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        var width = (int)Math.Round(ActualWidth * scaleX);
        var height = (int)Math.Round(ActualHeight * scaleY);
        if (width < 200 || height < 200)
        {
            // Called once against a host the window itself is still too small to lay out.
            return (_connection.Rdp.Width, _connection.Rdp.Height);
        }
        return (Math.Clamp(width & ~1, 200, 8192), Math.Clamp(height & ~1, 200, 8192));
    }

    private void OnHostResized(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (_host is null || Status.State != TabState.Connected)
        {
            return;
        }
        var (width, height) = AvailableDesktopSize();
        try
        {
            // UpdateSessionDisplaySettings resizes and rescales the live session in place; the static
            // DesktopWidth/DesktopHeight set in Configure are only the *initial* size.
            _host.Control.UpdateSessionDisplaySettings(
                (uint)width, (uint)height,
                (uint)Math.Round(ActualWidth * 25.4 / 96.0), (uint)Math.Round(ActualHeight * 25.4 / 96.0),
                0u, 100u, 100u);
        }
        catch (Exception)
        {
            /* purely cosmetic - the session just keeps its current size */
        }
    }

    private void Configure(object rdp, (int Width, int Height) desktop)
    {
        rdp.GetType().InvokeMember("Server", System.Reflection.BindingFlags.SetProperty, null, rdp, [_connection.Host]);
        rdp.GetType().InvokeMember("UserName", System.Reflection.BindingFlags.SetProperty, null, rdp, [_connection.Username]);
        var settings = _connection.Rdp;
        rdp.GetType().InvokeMember("DesktopWidth", System.Reflection.BindingFlags.SetProperty, null, rdp, [desktop.Width]);
        rdp.GetType().InvokeMember("DesktopHeight", System.Reflection.BindingFlags.SetProperty, null, rdp, [desktop.Height]);
        rdp.GetType().InvokeMember("ColorDepth", System.Reflection.BindingFlags.SetProperty, null, rdp, [settings.ColorDepth]);

        var advanced = AdvancedSettings(rdp);
        advanced.GetType().InvokeMember(
            "RDPPort",
            System.Reflection.BindingFlags.SetProperty, null, advanced, [_connection.Port <= 0 ? 3389 : _connection.Port]);
        _password?.UseChars(characters => TransientString.Use(characters, secret =>
        {
            advanced.GetType().InvokeMember("ClearTextPassword", System.Reflection.BindingFlags.SetProperty, null, advanced, [secret]);
        }));
        advanced.GetType().InvokeMember("EnableCredSspSupport", System.Reflection.BindingFlags.SetProperty, null, advanced, [true]);
        advanced.GetType().InvokeMember("RedirectClipboard", System.Reflection.BindingFlags.SetProperty, null, advanced, [settings.RedirectClipboard]);
        advanced.GetType().InvokeMember("RedirectDrives", System.Reflection.BindingFlags.SetProperty, null, advanced, [settings.RedirectDrives]);
        advanced.GetType().InvokeMember("RedirectPrinters", System.Reflection.BindingFlags.SetProperty, null, advanced, [settings.RedirectPrinters]);
        advanced.GetType().InvokeMember("DisplayConnectionBar", System.Reflection.BindingFlags.SetProperty, null, advanced, [false]);
        advanced.GetType().InvokeMember("SmartSizing", System.Reflection.BindingFlags.SetProperty, null, advanced, [true]);
        ApplyKeyboardHook(rdp, advanced);

        if (!string.IsNullOrWhiteSpace(settings.Domain))
        {
            rdp.GetType().InvokeMember("Domain", System.Reflection.BindingFlags.SetProperty, null, rdp, [settings.Domain]);
        }
        // Route the session through the configured gateway, if any.
        if (!string.IsNullOrWhiteSpace(settings.Gateway))
        {
            var transport = rdp.GetType().InvokeMember("TransportSettings2", System.Reflection.BindingFlags.GetProperty, null, rdp, null);
            transport!.GetType().InvokeMember("GatewayProfileUsageMethod", System.Reflection.BindingFlags.SetProperty, null, transport, [1]);
            transport.GetType().InvokeMember("GatewayUsageMethod", System.Reflection.BindingFlags.SetProperty, null, transport, [1]);
            transport.GetType().InvokeMember("GatewayHostname", System.Reflection.BindingFlags.SetProperty, null, transport, [settings.Gateway]);
        }
    }

    // Decides where Windows key combinations (Alt+Tab, the Windows key, ...) go while the session is shown:
    //   1 = always to the remote session
    //   2 = to the remote session only in full screen
    private void ApplyKeyboardHook(object rdp, object advanced)
    {
        var mode = _sendKeysToSession ? 1 : 2;
        // Try the newest secured-settings interface first and fall back down the chain; the first one
        // that accepts the property wins.
        foreach (var name in new[] {
            "SecuredSettings3", "SecuredSettings2", "SecuredSettings"})
        {
            try
            {
                var settings = rdp.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, rdp, null);
                if (settings is null)
                {
                    continue;
                }
                settings.GetType().InvokeMember(
                    "KeyboardHookMode",
                    System.Reflection.BindingFlags.SetProperty, null, settings, new object[] { mode });
            }
            catch (Exception)
            {
                continue;
            }
            break;
        }
        // The older flag, applied at the same time: it is the one older clients still read.
        try
        {
            advanced.GetType().InvokeMember("EnableWindowsKey", System.Reflection.BindingFlags.SetProperty, null, advanced, [_sendKeysToSession ? 1 : 0]);
        }
        catch (Exception)
        {
            // keep going
        }
    }

    private static object AdvancedSettings(object rdp)
    {
        foreach (var name in new[]
        {
            "AdvancedSettings9", "AdvancedSettings8", "AdvancedSettings7",
            "AdvancedSettings6", "AdvancedSettings5", "AdvancedSettings4",
            "AdvancedSettings3", "AdvancedSettings2",
        })
        {
            try
            {
                var result = rdp.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.GetProperty, null, rdp, null);
                if (result is not null)
                {
                    return result;
                }
            }
            catch (Exception)
            {
                // try the next one
            }
        }
        throw new InvalidOperationException(
            "Este controlo de Ambiente de Trabalho Remoto não expõe as definições de que o CYMENEX Connect precisa.");
    }

    private void StartStatePolling()
    {
        _stateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _stateTimer.Tick += (_, _) =>
        {
            if (_host is null)
            {
                return;
            }
            int connected;
            try
            {
                connected = (int)_host.Control.GetType().InvokeMember(
                    "Connected",
                    System.Reflection.BindingFlags.GetProperty, null, _host.Control, null)!;
            }
            catch (Exception)
            {
                return;
            }
            if (connected == 1)
            {
                OnRemoteConnected();
                return;
            }
            // 0 == the session really did end without anyone having shut it down on our side. When the
            // event sink bound fine, its Disconnected/FatalError callbacks already handle this with the
            // real reason - polling only stands in for a sink that never bound at all.
            if (connected == 0 && !_eventsBound && !_finished)
            {
                _stateTimer?.Stop();
                Dispatcher.BeginInvoke(new Action(() => OnRemoteEnded(0)));
            }
        };
        _stateTimer.Start();
    }

    private string DescribeDisconnect()
    {
        var reason = 0;
        try
        {
            reason = (int)_host!.Control.GetType().InvokeMember(
                "ExtendedDisconnectReason",
                System.Reflection.BindingFlags.GetProperty, null, _host.Control, null)!;
        }
        catch (Exception)
        {
            // no reason available
        }
        if (reason != 0)
        {
            var described = TryDescribe(reason);
            if (!string.IsNullOrWhiteSpace(described))
            {
                return described;
            }
            return $"A sessão terminou (motivo {reason}).";
        }

        if (Status.State == TabState.Connected)
        {
            return "A sessão terminou.";
        }
        if (!_serverWasReachable)
        {
            return "A sessão terminou.";
        }
        return $"{_connection.Host}:{_connection.Port} aceitou a ligação mas fechou a sessão antes de o "
            + "ambiente de trabalho aparecer. Verifique o utilizador, a palavra-passe e o domínio, e se "
            + "a Autenticação ao Nível da Rede permite esta conta.";
    }

    private string TryDescribe(int extendedReason)
    {
        try
        {
            var description = _host!.Control.GetType().InvokeMember(
                "GetErrorDescription",
                System.Reflection.BindingFlags.InvokeMethod, null, _host.Control,
                new object[] { 3u, (uint)extendedReason });
            var text = description as string ?? "";
            // Collapse line breaks and runs of whitespace into single spaces.
            return string.Join(" ", text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        }
        catch (Exception)
        {
            return "";
        }
    }

    // Every member here is fetched independently, so capturing any given one is best-effort: a member
    // that throws still leaves every other one captured, and nothing here mutates anything.
    public string DescribeControlState()
    {
        if (_host is null)
        {
            return "control was never created";
        }
        var parts = new List<string>();
        foreach (var name in new[] { "Connected", "ExtendedDisconnectReason", "DisconnectedReason", "LastError", "Server", "UserName" })
        {
            try
            {
                var value = _host.Control.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.GetProperty, null, _host.Control, null);
                parts.Add($"{name}={value}");
            }
            catch (Exception ex)
            {
                parts.Add($"{name}=<{ex.GetBaseException().GetType().Name}>");
            }
        }
        for (var code = 0; code <= 4; code++)
        {
            try
            {
                var description = _host.Control.GetType().InvokeMember(
                    "GetErrorDescription",
                    System.Reflection.BindingFlags.InvokeMethod, null, _host.Control,
                    new object[] { (uint)code, 0u });
                parts.Add($"GetErrorDescription({code},0)='{description}'");
            }
            catch (Exception ex)
            {
                parts.Add($"GetErrorDescription({code},0)=<{ex.GetBaseException().GetType().Name}>");
                break;
            }
        }
        return string.Join("; ", parts);
    }

    private void ShowError(string message)
    {
        Overlay.Visibility = System.Windows.Visibility.Visible;
        StatusText.Text = message;
        ReconnectButton.Visibility = System.Windows.Visibility.Visible;
        SetStatus(TabState.Failed, message);
    }

    private void Reconnect_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Teardown();
        _finished = false;
        _started = true;
        Connect();
    }

    public void Close()
    {
        _disposed = true;
        Teardown();
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }

    private void Teardown()
    {
        SizeChanged -= OnHostResized;
        _stateTimer?.Stop();
        _stateTimer = null;
        if (_eventPoint is not null)
        {
            try
            {
                _eventPoint.Unadvise(_eventCookie);
            }
            catch (Exception)
            {
                // teardown is best-effort
            }
            _eventPoint = null;
            _sink = null;
            _eventsBound = false;
        }
        if (_host is not null)
        {
            try
            {
                if (_host.Control.Connected == 1)
                {
                    _host.Control.Disconnect();
                }
            }
            catch (Exception)
            {
                // Teardown is best-effort - the control may already be gone.
            }
            // Detach from the WindowsFormsHost before disposing the control it hosts.
            Host.Child = null;
            _host.Dispose();
            _host = null;
        }
    }
}
