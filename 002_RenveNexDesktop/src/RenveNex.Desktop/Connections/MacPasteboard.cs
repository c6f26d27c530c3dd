/*
 * Reads the macOS general pasteboard's change count through the Objective-C runtime, returning -1
 * off macOS, when no pasteboard comes back, or when libobjc or an entry point fails to load.
 */
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections;

/// <summary>AppKit's general pasteboard change counter.</summary>
public static class MacPasteboard
{
    public static long ChangeCount()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return -1;
        }

        try
        {
            // Resolved once and reused.
            if (_pasteboardClass == 0)
            {
                // Only the class handle is tested, so all three handles are set together here.
                _pasteboardClass = objc_getClass("NSPasteboard");
                _generalPasteboard = sel_registerName("generalPasteboard");
                _changeCount = sel_registerName("changeCount");
            }

            var pasteboard = objc_msgSend(_pasteboardClass, _generalPasteboard);
            // Comparing successive counts shows whether the pasteboard changed since the last
            // read.
            return pasteboard == 0 ? -1 : objc_msgSend(pasteboard, _changeCount);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return -1;
        }
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private static nint _pasteboardClass;
    private static nint _generalPasteboard;
    private static nint _changeCount;

    [DllImport(ObjC)]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// This two-argument signature fits because both messages sent take no arguments and return a
    /// pointer-sized value.
    /// </summary>
    [DllImport(ObjC)]
    private static extern nint objc_msgSend(nint receiver, nint selector);
}
