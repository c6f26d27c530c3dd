using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// A native child window inside the tab for an external client to draw into (on Linux, an X11
/// window FreeRDP is given with /parent-window). <see cref="Ready"/> says when it exists and the tab has been laid out.
/// </summary>
public class RdpSurface : NativeControlHost
{
    /// <summary>The native window, or zero while there is none.</summary>
    public nint Handle { get; private set; }

    public event Action<nint>? Ready;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var control = base.CreateNativeControlCore(parent);
        Handle = control.Handle;
        // The window is made before the first layout; the client is started with the tab's size, so wait for it.
        Dispatcher.UIThread.Post(() => { if (Handle == control.Handle) Ready?.Invoke(Handle); }, DispatcherPriority.Loaded);
        return control;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        Handle = 0;
        base.DestroyNativeControlCore(control);
    }
}
