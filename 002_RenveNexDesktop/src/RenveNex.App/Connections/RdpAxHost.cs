using System.Runtime.InteropServices;
using System.Windows.Forms;
using RenveNex.Core.Interop;

namespace RenveNex.App.Connections;

/// <summary>
/// Host for the Remote Desktop ActiveX control, created from the CLSID that
/// RdpControlLocator finds on this system.
/// </summary>
internal sealed class RdpAxHost : AxHost
{
    /// <summary>
    /// The CLSID is resolved before the base constructor runs, so a system without the control
    /// throws here instead of creating a host.
    /// </summary>
    public RdpAxHost() : base(ResolveClsid()) { }

    /// <summary>
    /// The wrapped COM object (the control instance).
    /// </summary>
    public object Control => GetOcx();

    public static bool IsAvailable => RdpControlLocator.Locate() is not null;

    private static string ResolveClsid() => RdpControlLocator.Locate()?.ClsidString
        ?? throw new InvalidOperationException("O controlo ActiveX de Ambiente de Trabalho Remoto (mstscax.dll) não está disponível neste sistema.");
}

/// <summary>
/// Event sink for the Remote Desktop ActiveX control.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    public event Action? Connected;
    public event Action<int>? Disconnected;
    public event Action<int>? FatalError;

    public void OnConnected() => Connected?.Invoke();
    /// <summary>
    /// Login completion also raises Connected, so a handler may run twice for one session and
    /// should tolerate repeats.
    /// </summary>
    public void OnLoginComplete() => Connected?.Invoke();
    public void OnDisconnected(int discReason) => Disconnected?.Invoke(discReason);
    public void OnFatalError(int errorCode) => FatalError?.Invoke(errorCode);
    /// <summary>
    /// Logon errors raise no event.
    /// </summary>
    public void OnLogonError(int lError) { }
}
