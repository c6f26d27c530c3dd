/*
 * Reports whether a native X11 window has child windows, and resizes those children, through
 * libX11; on non-Linux hosts or when the library or a symbol is missing it does nothing. Each call
 * opens its own display connection, queries the window tree, frees the returned child array with
 * XFree and closes the connection in a finally block, so no X state is kept between calls.
 */
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections;

internal static class X11Windows
{
    public static bool HasChild(nint parent)
    {
        if (parent == nint.Zero || !OperatingSystem.IsLinux())
        {
            return false;
        }
        nint display = nint.Zero;
        nint children;
        uint childCount;
        try
        {
            // Passing zero connects to the default display named by the DISPLAY environment
            // variable; a zero result means no X server is reachable.
            display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
            {
                return false;
            }
            // A zero status means the query failed, so the window is treated as having no
            // children.
            if (XQueryTree(display, parent, out _, out _, out children, out childCount) == 0)
            {
                return false;
            }
            // Xlib allocates the child array and returns null when there are no children; the
            // count stays valid after freeing.
            if (children != nint.Zero)
            {
                XFree(children);
            }
            return childCount > 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            if (display != nint.Zero)
            {
                XCloseDisplay(display);
            }
        }
    }

    public static void ResizeChildren(nint parent, int width, int height)
    {
        if (parent == nint.Zero || width <= 0 || height <= 0 || !OperatingSystem.IsLinux())
        {
            return;
        }
        nint display = nint.Zero;
        try
        {
            display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
            {
                return;
            }
            if (XQueryTree(display, parent, out _, out _, out nint children, out uint count) == 0
                || children == nint.Zero)
            {
                return;
            }
            try
            {
                for (var i = 0; i < count; i++)
                {
                    // Each entry is a pointer-sized window ID, so on a 64-bit host the third child
                    // (i = 2) sits at byte offset 16.
                    var child = Marshal.ReadIntPtr(children, i * nint.Size);
                    XResizeWindow(display, child, checked((uint)width), checked((uint)height));
                }
            }
            finally
            {
                XFree(children);
            }
            // Sends the queued resize requests to the server before the connection is closed.
            XFlush(display);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
        finally
        {
            if (display != nint.Zero)
            {
                XCloseDisplay(display);
            }
        }
    }

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XQueryTree(
        nint display,
        nint window,
        out nint root,
        out nint parent,
        out nint children,
        out uint childCount);

    [DllImport("libX11.so.6")]
    private static extern int XFree(nint data);

    [DllImport("libX11.so.6")]
    private static extern int XResizeWindow(nint display, nint window, uint width, uint height);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(nint display);
}
