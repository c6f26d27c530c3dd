/*
 * Holds a handling-send-event flag with Objective-C callbacks that read and set it as a one-byte
 * BOOL, taking the receiver and selector arguments every Objective-C method implementation
 * receives, plus an import of method_setImplementation.
 */
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace RenveNex.Desktop.Connections.Web.Chromium;

internal static partial class MacApplication
{
    private static bool _installed;
    private static bool _handlingSendEvent;
    private static nint _originalSendEvent;

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "method_setImplementation")]
    private static extern nint method_setImplementation(nint method, nint implementation);

    [UnmanagedCallersOnly]
    private static byte IsHandlingSendEvent(nint self, nint selector) => _handlingSendEvent ? (byte)1 : (byte)0;

    [UnmanagedCallersOnly]
    private static void SetHandlingSendEvent(nint self, nint selector, byte value) => _handlingSendEvent = value != 0;
}
