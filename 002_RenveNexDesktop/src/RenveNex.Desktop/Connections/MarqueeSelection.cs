/*
 * Adds rubber-band selection to a ListBox: pressing the left button on empty space draws a
 * rectangle on a separate overlay Canvas, and dragging selects the visible items it touches. Three
 * tunnelling pointer handlers share the band, its start point and the additive flag through
 * closure variables. Press creates the band, move resizes it and calls Select, and release or
 * capture loss removes it through Finish. IsActive reports whether a drag is in progress.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;

namespace RenveNex.Desktop.Connections;

public static class MarqueeSelection
{
    /// <summary>
    /// Defaults to false; it is set true when a band is created and back to false in Finish.
    /// </summary>
    private static readonly AttachedProperty<bool> ActiveProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>("Active", typeof(MarqueeSelection));

    public static bool IsActive(ListBox list) => list.GetValue(ActiveProperty);

    public static void Attach(ListBox list, Canvas overlay)
    {
        Rectangle? band = null;
        Point origin = default;
        bool additive = false;

        list.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                var point = e.GetCurrentPoint(list);
                // Presses on an item or a scroll bar are left to normal item selection and
                // scrolling.
                if (!point.Properties.IsLeftButtonPressed
                    || FindItem(e.Source as Visual, list) is not null
                    || IsOnScrollBar(e.Source as Visual, list))
                    return;

                origin = point.Position;
                // Ctrl, Shift or Command keeps the current selection and only adds to it.
                additive = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
                if (!additive)
                    list.Selection.Clear();

                // Hit testing is off so the band never takes pointer events away from the list.
                band = new Rectangle
                {
                    StrokeThickness = 1,
                    Stroke = Brush(list, "Accent"),
                    Fill = Brush(list, "AccentSoft"),
                    Opacity = .55,
                    IsHitTestVisible = false
                };
                overlay.Children.Add(band);
                list.SetValue(ActiveProperty, true);
                // Capture keeps move and release events coming to the list after the pointer
                // leaves it.
                e.Pointer.Capture(list);
                e.Handled = true;
            },
            RoutingStrategies.Tunnel);

        list.AddHandler(
            InputElement.PointerMovedEvent,
            (_, e) =>
            {
                if (band is null || !e.GetCurrentPoint(list).Properties.IsLeftButtonPressed)
                    return;

                var now = e.GetPosition(list);
                // Normalize keeps the size positive when dragging up or left: origin (100,80) to
                // (40,20) gives a band at (40,20), 60 by 60.
                var area = new Rect(origin, now).Normalize();
                Canvas.SetLeft(band, area.X);
                Canvas.SetTop(band, area.Y);
                band.Width = area.Width;
                band.Height = area.Height;
                Select(list, area, additive);
            },
            RoutingStrategies.Tunnel);

        list.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, e) =>
            {
                // Releasing capture can also raise capture loss; Finish returns early once band is
                // null, so a second call does nothing.
                if (band is not null)
                    e.Pointer.Capture(null);
                Finish();
            },
            RoutingStrategies.Tunnel);

        // Ends the drag when capture is lost without a release.
        list.AddHandler(
            InputElement.PointerCaptureLostEvent,
            (_, _) => Finish(),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        void Finish()
        {
            if (band is null)
                return;
            overlay.Children.Remove(band);
            band = null;
            list.SetValue(ActiveProperty, false);
        }
    }

    public static void Select(ListBox list, Rect area, bool additive)
    {
        for (var index = 0; index < list.ItemCount; index++)
        {
            // Items with no container, or not visible, are skipped and keep their current
            // selection.
            if (list.ContainerFromIndex(index) is not ListBoxItem item || !item.IsEffectivelyVisible)
                continue;
            // Converts the item's position to list coordinates to match the band; a null result
            // means there is no common visual ancestor.
            var origin = item.TranslatePoint(default, list);
            if (origin is null) continue;
            var bounds = new Rect(origin.Value, item.Bounds.Size);
            // Touching items are selected and others deselected unless additive, so an additive
            // drag only grows the selection.
            if (area.Intersects(bounds))
                list.Selection.Select(index);
            else if (!additive)
                list.Selection.Deselect(index);
        }
    }

    private static ListBoxItem? FindItem(Visual? source, ListBox list)
    {
        while (source is not null && source is not ListBoxItem)
        {
            if (ReferenceEquals(source, list)) return null;
            source = source.GetVisualParent();
        }
        return source as ListBoxItem;
    }

    private static bool IsOnScrollBar(Visual? source, ListBox list)
    {
        while (source is not null && !ReferenceEquals(source, list))
        {
            if (source is Avalonia.Controls.Primitives.ScrollBar) return true;
            source = source.GetVisualParent();
        }
        return false;
    }

    /// <summary>
    /// Falls back to SteelBlue when the theme has no brush under the key.
    /// </summary>
    private static IBrush Brush(Control element, string key)
        => element.TryFindResource(key, element.ActualThemeVariant, out var value)
            && value is IBrush brush ? brush : Brushes.SteelBlue;
}
