using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace RenveNex.Desktop.Connections;

/// <summary>
/// Deferred single-select for list multiselect.
///
/// Pressing a row that is already part of a multi-selection keeps the whole
/// selection, so a multi-row drag can start from it. The press only records
/// the row; if the pointer is released without moving, the selection
/// collapses to that row, as in a platform file manager.
///
/// Only an INTACT multi-selection is reduced: pressing a row that isn't
/// selected, holding modifiers, or double-clicking keeps the list's native
/// behaviour.
/// </summary>
public static class DeferredSelection
{
    /// <summary>Attach the interaction to a ListBox. One call per list.</summary>
    public static void Attach(ListBox list)
    {
        // Both handlers share this state, and each Attach call adds another pair of handlers to
        // the list.
        ListBoxItem? pending = null;
        var origin = new Point();

        // Tunnel routing runs this before the ListBox's own press handling, so marking the press
        // handled stops the list from collapsing the selection on press.
        list.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // This is cleared on every press, so a row from an earlier press can never collapse
            // the selection.
            pending = null;

            var point = e.GetCurrentPoint(list);
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The press may land on the row's own control (name text, icon) rather
            // than on the item container, so walk up to find the row.
            var row = Row(e.Source as Visual, list);
            // A press on background gives a null row, which counts as not on a selected row.
            if (!ShouldDefer(row is { IsSelected: true }, list.Selection.Count, e.ClickCount, e.KeyModifiers))
            {
                return;
            }

            pending = row;
            origin = point.Position;

            // Focus the row as a plain click would.
            row!.Focus();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        list.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            var row = pending;
            pending = null;

            // Every release clears the pending row first, so a drag or an unrelated release leaves
            // nothing behind.
            if (row is null || !ShouldCollapse(e.GetPosition(list) - origin))
            {
                return;
            }

            // By release the container may no longer map to an item. An index of -1 then leaves
            // the selection as it is.
            var index = list.IndexFromContainer(row);
            if (index >= 0)
            {
                list.Selection.Clear();
                list.Selection.Select(index);
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>True when a plain press on a row that is already part of a
    /// multi-selection should collapse to that row on release instead of
    /// keeping the whole selection.</summary>
    public static bool ShouldDefer(bool onSelectedRow, int selectedCount, int clickCount, KeyModifiers modifiers)
    {
        return onSelectedRow
            && selectedCount > 1
            && clickCount == 1
            && (modifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) == 0;
    }

    /// <summary>True when the pointer barely moved: the press was a click rather
    /// than the start of a multi-row drag.</summary>
    public static bool ShouldCollapse(Vector moved)
    {
        // Each axis must stay strictly below the threshold, in list coordinates. A move of (3,
        // 3.9) collapses the selection; a move of (0, 4) is a drag.
        return Math.Abs(moved.X) < DragThreshold && Math.Abs(moved.Y) < DragThreshold;
    }

    public const double DragThreshold = 4;

    /// <summary>The row (ListBoxItem) that contains `source`, or null if the
    /// pointer landed on background not owned by a row. Walks the visual tree
    /// up to the list itself so a click on the listbox's own padding
    /// doesn't belong to any row.</summary>
    private static ListBoxItem? Row(Visual? source, ListBox list)
    {
        // The walk stops at this list, so a row belonging to an enclosing list is never taken as
        // this list's row.
        while (source is not null && source is not ListBoxItem)
        {
            if (ReferenceEquals(source, list))
            {
                return null;
            }
            source = source.GetVisualParent();
        }
        return source as ListBoxItem;
    }
}
