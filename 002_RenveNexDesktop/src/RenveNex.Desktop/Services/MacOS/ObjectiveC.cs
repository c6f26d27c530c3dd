using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>O runtime do Objective-C (<c>libobjc</c>): classes, seletores, mensagens e pools.</summary>
[SupportedOSPlatform("macos")]
internal static class ObjectiveC
{
    private const string Lib = "/usr/lib/libobjc.A.dylib";

    [DllImport(Lib)] private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(Lib)] private static extern void objc_autoreleasePoolPop(nint pool);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector, nint argument);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern void SendVoid(nint receiver, nint selector, nint argument);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern void SendVoidByte(nint receiver, nint selector, byte argument);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern long SendInteger(nint receiver, nint selector);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern byte SendByte(nint receiver, nint selector, nint argument);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] public static extern byte SendByte(nint receiver, nint selector, nint argument, out nint error);
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern void SendEvaluate(nint receiver, nint selector, nint policy, nint reason, nint reply);

    public static nint Class(string name) => objc_getClass(name);

    public static nint Selector(string name) => sel_registerName(name);

    public static bool RespondsTo(nint receiver, string selector)
        => SendByte(receiver, Selector("respondsToSelector:"), Selector(selector)) != 0;

    public static nint Push() => objc_autoreleasePoolPush();

    public static void Pop(nint pool) => objc_autoreleasePoolPop(pool);
}
