using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RenveNex.App.Connections;

// Click-and-drag selection of several rows at once.
//
// A press on empty space of the list deselects and the mouse button becomes a
// rubber band, so dragging leaves a selection and a plain click leaves none.
// Ctrl/Shift extend the existing selection rather than replacing it. A press on
// a row still belongs to the list.
public static class MarqueeSelection
{
    private static readonly DependencyProperty ActiveProperty =
        DependencyProperty.RegisterAttached("Active", typeof(bool), typeof(MarqueeSelection), new PropertyMetadata(false));

    // True while a press happened on empty space of the list and has not ended.
    public static bool IsActive(ListBox list) => (bool)list.GetValue(ActiveProperty);

    public static void Attach(ListBox list, Canvas overlay)
    {
        Point origin = default;
        bool additive = false;
        Rectangle? band = null;

        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (FindItem(e.OriginalSource as DependencyObject, list) is not null)
                return;

            origin = e.GetPosition(list);
            additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            if (!additive)
                list.UnselectAll();

            band = new Rectangle
            {
                StrokeThickness = 1,
                Stroke = Brush(list, "Accent"),
                Fill = Brush(list, "AccentSoft"),
                Opacity = 0.55,
                IsHitTestVisible = false,
            };
            overlay.Children.Add(band);
            list.SetValue(ActiveProperty, true);

            // Capture lets the band track a pointer that has wandered outside
            // the list.
            list.CaptureMouse();
        };

        list.MouseMove += (_, e) =>
        {
            if (band is null || e.LeftButton != MouseButtonState.Pressed)
                return;

            var end = e.GetPosition(list);
            var area = new Rect(origin, end);

            Canvas.SetLeft(band, area.X);
            Canvas.SetTop(band, area.Y);
            band.Width = area.Width;
            band.Height = area.Height;

            Select(list, area, additive);
        };

        void Release()
        {
            if (band is null)
                return;
            overlay.Children.Remove(band);
            band = null;
            list.SetValue(ActiveProperty, false);
            if (list.IsMouseCaptured)
                list.ReleaseMouseCapture();
        }

        list.PreviewMouseLeftButtonUp += (_, _) => Release();
        list.LostMouseCapture += (_, _) => Release();
    }

    private static void Select(ListBox list, Rect area, bool additive)
    {
        for (var i = 0; i < list.Items.Count; i++)
        {
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem item || !item.IsVisible)
                continue;

            var topLeft = item.TransformToAncestor(list).Transform(new Point(0, 0));
            var bounds = new Rect(topLeft, item.RenderSize);

            if (area.IntersectsWith(bounds))
                item.IsSelected = true;
            else if (!additive)
                item.IsSelected = false;
        }
    }

    // The press may land on the label or the icon rather than the container, so
    // walk up to find out whether a row was hit at all.
    private static ListBoxItem? FindItem(DependencyObject? source, ListBox list)
    {
        while (source is not null && source is not ListBoxItem)
        {
            if (ReferenceEquals(source, list))
                return null;
            source = VisualTreeHelper.GetParent(source);
        }
        return source as ListBoxItem;
    }

    private static Brush Brush(FrameworkElement element, string key) =>
        element.TryFindResource(key) as Brush ?? Brushes.SteelBlue;
}
