/*
 * Wraps the macOS Objective-C runtime library. Class lookup, selector lookup and the sends that
 * return nint pass straight through to ObjC. Sends with other argument and return shapes each bind
 * objc_msgSend under their own typed signature. Autorelease pools are pushed and popped directly.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RenveNex.Desktop.Connections.Web.Chromium;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>O runtime do Objective-C (<c>libobjc</c>): classes, seletores, mensagens e pools; o que o <see cref="ObjC"/> do Chromium já liga passa por ele.</summary>
[SupportedOSPlatform("macos")]
internal static class ObjectiveC
{
    private const string Lib = "/usr/lib/libobjc.A.dylib";

    [DllImport(Lib)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(Lib)] private static extern void objc_autoreleasePoolPop(nint pool);
    /// <summary>
    /// objc_msgSend does no type checking, so each binding must declare the argument and return
    /// types that its target selector actually takes and returns.
    /// </summary>
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern void SendVoid(nint receiver, nint selector, nint argument);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern void SendVoidByte(nint receiver, nint selector, byte argument);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern long SendInteger(nint receiver, nint selector);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern byte SendByte(nint receiver, nint selector, nint argument);
    /// <summary>
    /// The out parameter is passed as a pointer to an nint, which fits selectors that end in an
    /// error-out argument.
    /// </summary>
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern byte SendByte(nint receiver, nint selector, nint argument, out nint error);
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern void SendEvaluate(nint receiver, nint selector, nint policy, nint reason, nint reply);

    public static nint Class(string name) => ObjC.objc_getClass(name);

    public static nint Selector(string name) => ObjC.Selector(name);

    public static nint Send(nint receiver, nint selector) => ObjC.Send(receiver, selector);

    public static nint Send(nint receiver, nint selector, nint argument) => ObjC.Send(receiver, selector, argument);

    /// <summary>
    /// The returned BOOL arrives as a byte, so any nonzero value means the receiver implements the
    /// named selector.
    /// </summary>
    public static bool RespondsTo(nint receiver, string selector)
        => SendByte(receiver, Selector("respondsToSelector:"), Selector(selector)) != 0;

    /// <summary>
    /// Each token from Push must be given back to Pop, and nested pools are popped in reverse
    /// order.
    /// </summary>
    public static nint Push() => objc_autoreleasePoolPush();

    public static void Pop(nint pool) => objc_autoreleasePoolPop(pool);
}
