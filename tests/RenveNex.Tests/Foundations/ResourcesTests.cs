/*
 * Checks the application's resources. Each listed brush key resolves to a solid colour brush in
 * both the light and the dark theme. Each icon name, prefixed with Icon, resolves to a geometry
 * with non-zero width and height. AppLogo resolves to an image.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;

namespace RenveNex.Tests.Foundations;

public class ResourcesTests
{
    private static object? Get(string key, ThemeVariant theme)
        => Application.Current!.Resources.TryGetResource(key, theme, out var value) ? value : null;

    [AvaloniaFact]
    public void Every_key_the_views_look_up_exists_with_a_brush_per_theme()
    {
        var brushes = "Accent AccentSoft AccentStrong Bg Border Danger Hover Muted OnAccent Panel PanelAlt Success Surface TerminalBg TerminalFg Text TextMuted TreeCount TreeMuted TreeSection Warning";
        foreach (var key in brushes.Split(' '))
        {
            var light = Assert.IsAssignableFrom<ISolidColorBrush>(Get(key, ThemeVariant.Light));
            var dark = Assert.IsAssignableFrom<ISolidColorBrush>(Get(key, ThemeVariant.Dark));
            // OnAccent is the only brush allowed to keep one colour in both themes; every other
            // brush must differ between light and dark.
            if (key != "OnAccent") Assert.NotEqual(light.Color, dark.Color);
        }
        var icons = "ArrowLeft ArrowRight Broom Check ChevronRight Close Code Console Copy Download Eye EyeOff Fingerprint Folder FolderPlus Globe Help Import Info Key Lock Maximise Menu Minimise Monitor Moon Panel Pencil Play Plus Puzzle Refresh Restore Save Search Server Shield Sliders SortDown SortUp Star StarFilled Sun Terminal Transfer Trash Warning";
        foreach (var icon in icons.Split(' '))
        {
            var geometry = Assert.IsAssignableFrom<Geometry>(Get("Icon" + icon, ThemeVariant.Light));
            // The icon name is passed as the message, so a failure names the empty geometry.
            Assert.True(geometry.Bounds.Width > 0 && geometry.Bounds.Height > 0, icon);
        }
        Assert.IsAssignableFrom<IImage>(Get("AppLogo", ThemeVariant.Dark));
    }
}
