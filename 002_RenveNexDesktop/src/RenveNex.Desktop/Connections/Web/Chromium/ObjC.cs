/*
 * Wraps the Objective-C runtime and AppKit for hosting native views on macOS: calls go through
 * objc_msgSend with selectors looked up by name, under several C# signatures so each argument and
 * return type is marshalled correctly. Helpers create an NSView, resize it, make it follow its
 * superview, read its bounds, move keyboard focus out of it to the enclosing AvnView, and release
 * it.
 */
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections.Web.Chromium;

internal static partial class ObjC
{
    private const string Runtime = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
    private const nuint NSViewWidthSizable = 2;
    private const nuint NSViewHeightSizable = 16;

    [LibraryImport(Runtime)]
    public static partial nint object_getClass(nint instance);

    [LibraryImport(Runtime)]
    public static partial nint class_getInstanceMethod(nint cls, nint selector);

    [LibraryImport(Runtime)]
    public static partial nint method_getImplementation(nint method);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector, nuint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector, nint argument);

    /// <summary>
    /// CGRect is passed by value as four doubles, matching its layout on 64-bit macOS.
    /// </summary>
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector, CGRect argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial CGRect SendRect(nint receiver, nint selector);

    [LibraryImport(Runtime)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool class_addProtocol(IntPtr cls, IntPtr protocol);

    [LibraryImport(Runtime)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool class_conformsToProtocol(IntPtr cls, IntPtr protocol);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool SendBool(IntPtr receiver, IntPtr selector, IntPtr argument);

    /// <summary>
    /// On x86-64 a 32-byte struct comes back through a hidden result pointer, which
    /// objc_msgSend_stret fills.
    /// </summary>
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend_stret")]
    private static partial void SendRectStret(out CGRect result, IntPtr receiver, IntPtr selector);

    public static IntPtr Application
    {
        get
        {
            // Zero is returned off macOS or when AppKit or its NSApp symbol cannot be found.
            if (!OperatingSystem.IsMacOS() ||
                !NativeLibrary.TryLoad(AppKit, out var library) ||
                !NativeLibrary.TryGetExport(library, "NSApp", out var exported))
                return IntPtr.Zero;
            // NSApp is a global variable, so the export is its address and the application pointer
            // is read from there.
            return Marshal.ReadIntPtr(exported);
        }
    }

    public static IntPtr Selector(string name) => sel_registerName(name);

    /// <summary>
    /// Sends alloc to the NSView class, then initWithFrame: with origin 0,0.
    /// </summary>
    public static IntPtr NewView(double width, double height)
        => Send(Send(objc_getClass("NSView"), Selector("alloc")), Selector("initWithFrame:"),
            new CGRect(0, 0, width, height));

    public static void SetFrame(IntPtr view, double width, double height)
        => Send(view, Selector("setFrame:"), new CGRect(0, 0, width, height));

    public static CGRect Bounds(IntPtr view)
    {
        // On x64 the rect must come through the stret variant; elsewhere, such as arm64, plain
        // objc_msgSend returns it in registers.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            SendRectStret(out var bounds, view, Selector("bounds"));
            return bounds;
        }
        return SendRect(view, Selector("bounds"));
    }

    /// <summary>
    /// The two masks combine to 18, so the view stretches in width and height with its superview.
    /// </summary>
    public static void FillSuperview(IntPtr view)
        => Send(view, Selector("setAutoresizingMask:"),
            NSViewWidthSizable | NSViewHeightSizable);

    public static void TakeKeyboardFrom(IntPtr view)
    {
        var window = Send(view, Selector("window"));
        if (window == IntPtr.Zero)
            return;

        var responder = Send(window, Selector("firstResponder"));
        var viewClass = objc_getClass("NSView");
        // Focus moves only when the first responder is an NSView inside this view; otherwise the
        // keyboard stays where it is.
        if (responder == IntPtr.Zero ||
            !SendBool(responder, Selector("isKindOfClass:"), viewClass) ||
            !SendBool(responder, Selector("isDescendantOf:"), view))
            return;

        var top = Send(view, Selector("superview"));
        // Walks up to the first superview whose class name is AvnView; if none exists the loop
        // ends at zero and focus is left alone.
        while (top != IntPtr.Zero && Marshal.PtrToStringUTF8(class_getName(object_getClass(top))) != "AvnView")
            top = Send(top, Selector("superview"));

        if (top != IntPtr.Zero)
            Send(window, Selector("makeFirstResponder:"), top);
    }

    public static void Release(IntPtr instance)
    {
        if (instance != IntPtr.Zero)
            Send(instance, Selector("release"));
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public CGRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    [LibraryImport(Runtime)]
    private static partial IntPtr class_getName(IntPtr cls);
}
