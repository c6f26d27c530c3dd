using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections.Web.Chromium;

// As metades em falta das classes parciais do arranque do Chromium no macOS.

public static partial class CefHost
{
    /// <summary>O código de saída que o CEF deixou (<c>cef_get_exit_code</c>).</summary>
    static unsafe int GetExitCode(nint export) => ((delegate* unmanaged<int>)export)();
}

internal static partial class ObjC
{
    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint sel_registerName(string name);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint objc_getClass(string name);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint objc_getProtocol(string name);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool class_addMethod(nint cls, nint selector, nint implementation, string types);
}

internal static partial class MacApplication
{
    /// <summary>
    /// O Chromium exige que a NSApplication diga se está dentro de <c>sendEvent:</c>
    /// (CrAppProtocol/CrAppControlProtocol). A do Avalonia não o faz: juntam-se-lhe os dois métodos e
    /// o <c>sendEvent:</c> passa a marcar a entrada e a saída.
    /// </summary>
    internal static unsafe void Install()
    {
        if (_installed)
            return;
        _installed = true;

        var cls = ObjC.object_getClass(ObjC.Application);
        ObjC.class_addMethod(cls, ObjC.Selector("isHandlingSendEvent"),
            (nint)(delegate* unmanaged<nint, nint, byte>)&IsHandlingSendEvent, "c@:");
        ObjC.class_addMethod(cls, ObjC.Selector("setHandlingSendEvent:"),
            (nint)(delegate* unmanaged<nint, nint, byte, void>)&SetHandlingSendEvent, "v@:c");
        foreach (var name in new[] { "CrAppProtocol", "CrAppControlProtocol" })
        {
            var protocol = ObjC.objc_getProtocol(name);
            if (protocol != 0 && !ObjC.class_conformsToProtocol(cls, protocol))
                ObjC.class_addProtocol(cls, protocol);
        }

        var sendEvent = ObjC.class_getInstanceMethod(cls, ObjC.Selector("sendEvent:"));
        _originalSendEvent = method_setImplementation(sendEvent, (nint)(delegate* unmanaged<nint, nint, nint, void>)&SendEvent);
    }

    [UnmanagedCallersOnly]
    private static unsafe void SendEvent(nint self, nint selector, nint nsEvent)
    {
        var was = _handlingSendEvent;
        _handlingSendEvent = true;
        try
        {
            ((delegate* unmanaged<nint, nint, nint, void>)_originalSendEvent)(self, selector, nsEvent);
        }
        finally
        {
            _handlingSendEvent = was;
        }
    }
}
