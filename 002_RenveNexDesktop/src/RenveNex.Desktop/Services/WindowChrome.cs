/*
 * On Linux, turns off the system window decorations and adds pointer handlers so the window can be
 * resized from its own edges. Moved and Pressed both ask EdgeAt which edge, if any, lies under the
 * pointer within a six-pixel band. Moved shows a matching resize cursor, Pressed starts the
 * platform's resize drag, and Exited puts the default cursor back.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RenveNex.Desktop.Services;

/// <summary>The window's resize border on Linux. Elsewhere this does nothing; on Linux the system decorations are switched off so the window draws its own and its edges resize it.</summary>
public static class WindowChrome
{
    /// <remarks>Six logical pixels: a pointer just inside the edge reads as the intent to resize.</remarks>
    private const double Grip = 6;

    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        window.WindowDecorations = WindowDecorations.None;
        // Tunnel routing gives the window each pointer event before its child controls, so a
        // control lying along the edge does not block resizing.
        window.AddHandler(InputElement.PointerMovedEvent, Moved, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerPressedEvent, Pressed, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerExitedEvent, Exited, RoutingStrategies.Tunnel);
    }

    private static void Moved(object? sender, PointerEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        var edge = EdgeAt(window, e.GetPosition(window));
        window.Cursor = edge is null ? Cursor.Default : new Cursor(CursorFor(edge.Value));
    }

    private static void Exited(object? sender, PointerEventArgs e)
    {
        if (sender is Window window)
        {
            window.Cursor = Cursor.Default;
        }
    }

    private static void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Window window || !e.GetCurrentPoint(window).Properties.IsLeftButtonPressed ||
            EdgeAt(window, e.GetPosition(window)) is not { } edge)
        {
            return;
        }

        // Marking the press handled stops it here, so the control under the edge does not also
        // react to it.
        e.Handled = true;
        window.BeginResizeDrag(edge, e);
    }

    private static WindowEdge? EdgeAt(Window window, Avalonia.Point point)
    {
        // A window that cannot resize, or is not in the normal state (such as maximized), reports
        // no edge, so its cursor stays default and presses pass through.
        if (!window.CanResize || window.WindowState != WindowState.Normal)
        {
            return null;
        }

        var left = point.X <= Grip;
        var right = point.X >= window.Bounds.Width - Grip;
        var top = point.Y <= Grip;
        var bottom = point.Y >= window.Bounds.Height - Grip;

        // Corners are tested first, so a point inside two bands picks the corner: on an 800-wide
        // window, (797, 3) sets right and top and gives NorthEast.
        return (left, right, top, bottom) switch
        {
            (true, _, true, _) => WindowEdge.NorthWest,
            (_, true, true, _) => WindowEdge.NorthEast,
            (true, _, _, true) => WindowEdge.SouthWest,
            (_, true, _, true) => WindowEdge.SouthEast,
            (true, _, _, _) => WindowEdge.West,
            (_, true, _, _) => WindowEdge.East,
            (_, _, true, _) => WindowEdge.North,
            (_, _, _, true) => WindowEdge.South,
            _ => null,
        };
    }

    /// <summary>
    /// The fallback covers NorthEast and SouthWest, the two values EdgeAt can still return here.
    /// </summary>
    private static StandardCursorType CursorFor(WindowEdge edge) => edge switch
    {
        WindowEdge.North or WindowEdge.South => StandardCursorType.SizeNorthSouth,
        WindowEdge.East or WindowEdge.West => StandardCursorType.SizeWestEast,
        WindowEdge.NorthWest or WindowEdge.SouthEast => StandardCursorType.TopLeftCorner,
        _ => StandardCursorType.TopRightCorner,
    };
}
