/*
 * Holds one frame's font and brushes and turns a cell style into a foreground and background brush
 * pair. Colours resolves style colours through TerminalPalette, gives typed text the Typed brush,
 * then applies inversion; Fallback is a fixed dark set.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RenveNex.Desktop.Connections;

/// The metrics and brushes the terminal paints with for one frame.
internal sealed class TerminalPaint
{
    public TerminalPaint(TerminalFont font, IBrush background, IBrush foreground,
        IBrush typed, IBrush selection, bool dark)
    {
        Font = font;
        Background = background;
        Foreground = foreground;
        Typed = typed;
        Selection = selection;
        Dark = dark;
    }

    public TerminalFont Font { get; }
    public IBrush Background { get; }
    public IBrush Foreground { get; }
    public IBrush Typed { get; }
    public IBrush Selection { get; }
    public bool Dark { get; }

    /// Foreground and background brushes for one style, inversion applied.
    public (IBrush? Foreground, IBrush? Background) Colours(TerminalStyle style)
    {
        var bold = style.Has(CellFlags.Bold);
        // Bold goes to the palette so a low eight colour lifts to its bright form; a default
        // colour falls back to the frame's Foreground.
        var foreground = TerminalPalette.Resolve(style.Foreground, Dark, bold) ?? Foreground;
        IBrush? background = TerminalPalette.Resolve(style.Background, Dark, false);

        // Typed replaces only the default foreground, so an explicit script colour still wins.
        if (style.Has(CellFlags.Typed) && style.Foreground == TerminalStyle.DefaultColour)
        {
            foreground = Typed;
        }

        // A default background resolves to null, so the swap substitutes the frame Background to
        // keep the inverted foreground non-null.
        if (style.Has(CellFlags.Inverse))
        {
            (foreground, background) = (background ?? Background, foreground);
        }

        return (foreground, background);
    }

    public static TerminalPaint Fallback { get; } = new(
        TerminalFont.Shared,
        new ImmutableSolidColorBrush(Color.FromRgb(22, 22, 22)),
        new ImmutableSolidColorBrush(Color.FromRgb(230, 230, 230)),
        new ImmutableSolidColorBrush(Color.FromRgb(54, 153, 255)),
        new ImmutableSolidColorBrush(Color.FromRgb(54, 153, 255), 0.35),
        true);
}
