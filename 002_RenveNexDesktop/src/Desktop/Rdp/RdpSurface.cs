using Avalonia.Controls;
using Avalonia.Platform;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// A native child window inside the tab for an external client to draw into (on Linux, an X11
/// window FreeRDP is given with /parent-window). <see cref="Ready"/> says when it exists.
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
        Ready?.Invoke(Handle);
        return control;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        Handle = 0;
        base.DestroyNativeControlCore(control);
    }
}
