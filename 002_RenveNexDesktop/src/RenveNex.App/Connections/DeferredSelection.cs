using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenveNex.App.Connections;

// What a click does to a row that is already part of a multi-selection.
//
// The list wants to make both choices at once. Press without letting go and an
// Explorer drag wants to start; let go without moving and a single-selection
// list wants to shrink to the one row. So handling the press — fewer rows, or
// only the clicked one — means a drag can no longer involve any selected row.
//
// Keeping the selection until the release, and only there narrowing it to a row
// nothing moved on, leaves the two apart: whatever is already selected can be
// dragged, and releasing without moving still selects just that row.
public static class DeferredSelection
{
    public static void Attach(ListBox list)
    {
        var origin = default(Point);
        ListBoxItem? pending = null;

        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            pending = null;
            var item = Row(e.OriginalSource as DependencyObject, list);
            if (!ShouldDefer(item?.IsSelected == true, list.SelectedItems.Count,
                e.ClickCount, Keyboard.Modifiers))
                return;

            pending = item;
            origin = e.GetPosition(list);

            // The press still focuses the row; the list itself does not see it.
            item!.Focus();
            e.Handled = true;
        };

        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            var item = pending;
            pending = null;
            if (item is null || !ShouldCollapse(e.GetPosition(list) - origin))
                return;

            list.SelectedItems.Clear();
            item.IsSelected = true;
        };
    }

    public static bool ShouldDefer(bool onSelectedRow, int selectedCount,
                                   int clickCount, ModifierKeys modifiers) =>
        onSelectedRow && selectedCount > 1 && clickCount == 1 && (modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0;

    // Whether what was pressed was a click rather than a drag: the pointer
    // stayed within the system's minimum drag distances.
    public static bool ShouldCollapse(Vector moved) =>
        System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
        && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance;

    private static ListBoxItem? Row(DependencyObject? source, ListBox list)
    {
        while (source is not null && source is not ListBoxItem)
        {
            if (ReferenceEquals(source, list))
                return null;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return source as ListBoxItem;
    }
}
