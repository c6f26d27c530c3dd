using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// Sends a file to the Bin. <c>File.Delete</c> destroys the file outright; this removes it but keeps
/// a copy the user can get back.
/// <para>
/// On macOS the Bin is driven through Foundation's own <c>NSFileManager.trashItemAtURL:</c>.
/// Foundation is loaded from its absolute framework path, never the permissive "Foundation" name,
/// which would also open a hijacked library sitting in the session's working directory.
/// </para>
/// <para>
/// On Linux it is the desktop's own trash, driven through <c>gio trash</c>. The command is given
/// thirty seconds to finish, and anything but a clean exit counts as a failure.
/// </para>
/// </summary>
public static class Trash
{
    /// <summary>
    /// The macOS Bin's name is capitalised; other desktops use lower case.
    /// </summary>
    public static string ToTheBin => OperatingSystem.IsMacOS() ? "para o Lixo" : "para o lixo";
    public static string InTheBin => OperatingSystem.IsMacOS() ? "no Lixo" : "no lixo";

    /// <summary>Trashes <paramref name="path"/> and gives back where the platform put it, or an empty
    /// string when it cannot say; null when the platform has no Bin this can drive or the trashing
    /// failed. Never deletes permanently.</summary>
    public static string? Move(string path)
        => OperatingSystem.IsMacOS() ? MoveOnMac(path)
         : OperatingSystem.IsLinux() ? MoveOnLinux(path) ? "" : null
         : null;

    static string? MoveOnMac(string path)
    {
        EnsureFoundation();
        // The string, URL and path objects below are autoreleased into this pool; the UTF-8 text
        // must be copied into a managed string before the pop frees it.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var cls = objc_getClass("NSString");
            var str = SendString(cls, sel_registerName("stringWithUTF8String:"), path);
            var url = Send(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), str);
            var fm = Send(objc_getClass("NSFileManager"), sel_registerName("defaultManager"));
            // A message sent to nil yields 0, so a missing class or failed URL surfaces only here.
            if (url == 0 || fm == 0)
                return null;

            if (!SendTrash(fm, sel_registerName("trashItemAtURL:resultingItemURL:error:"),
                    url, out var resulting, out _))
                return null;

            var resultingPath = resulting == 0 ? 0 : Send(resulting, sel_registerName("path"));
            var utf8 = resultingPath == 0 ? 0
                : Send(resultingPath, sel_registerName("UTF8String"));
            // A null pointer gives null here, so an unknown destination becomes the empty string.
            return Marshal.PtrToStringUTF8(utf8) ?? "";
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    static bool MoveOnLinux(string path)
    {
        try
        {
            var startInfo = new ProcessStartInfo("gio")
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            };
            startInfo.ArgumentList.Add("trash");
            // "--" ends option parsing, so a path starting with '-' is never read as a gio option.
            startInfo.ArgumentList.Add("--");
            startInfo.ArgumentList.Add(path);
            using var gio = Process.Start(startInfo);
            // A timeout counts as failure, the same as a non-zero exit.
            if (gio == null || !gio.WaitForExit(30_000))
                return false;
            return gio.ExitCode == 0;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    static void EnsureFoundation()
    {
        // Only the first caller tries the load, and a failed load is not retried; objc_getClass
        // then yields 0 and MoveOnMac returns null at the check below.
        if (Interlocked.Exchange(ref _foundationLoaded, 1) == 0)
            NativeLibrary.TryLoad("/System/Library/Frameworks/Foundation.framework/Foundation", out _);
    }

    static int _foundationLoaded;

    [DllImport(ObjC)]
    static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    static extern IntPtr objc_autoreleasePoolPush();

    [DllImport(ObjC)]
    static extern void objc_autoreleasePoolPop(IntPtr pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern IntPtr SendString(IntPtr receiver, IntPtr selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);

    /// <summary>
    /// Objective-C BOOL is one byte, so the return is marshalled as I1.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool SendTrash(IntPtr receiver, IntPtr selector, IntPtr url,
        out IntPtr resultingUrl, out IntPtr error);

    const string ObjC = "/usr/lib/libobjc.A.dylib";
}
