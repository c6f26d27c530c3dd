using System.Collections.Concurrent;
using System.Windows.Media;

namespace RenveNex.App.Connections;

/// <summary>
/// Turns a terminal colour into a brush.
///
/// Indices 0 to 15 come from a sixteen-colour palette for a dark or a light
/// background, 16 to 255 from the 256-colour cube and grey ramp; a colour with the
/// direct-colour flag carries its RGB value itself.
///</summary>
internal static class TerminalPalette
{
    /// <summary>
    /// Shared across threads and never emptied: one frozen brush per distinct RGB value.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Brush> Cache = new();

    // The sixteen colours, one row for a dark background and one for a light one.
    private static readonly uint[] Dark =
    [
        0x6C7086u, 0xF38BA8u, 0xA6E3A1u, 0xF9E2AFu, 0x89B4FAu, 0xF5C2E7u, 0x94E2D5u, 0xBAC2DEu,
        0x7F849Cu, 0xFF7A93u, 0xB9F27Cu, 0xFFD866u, 0xA6C8FFu, 0xFFA8E4u, 0xA6F0E0u, 0xF2F2F2u,
    ];

    private static readonly uint[] Light =
    [
        0x5C6370u, 0xC0392Bu, 0x1E7E34u, 0x8A6D00u, 0x1B5FCCu, 0xA33EA3u, 0x0E7490u, 0x3F4650u,
        0x7A828Eu, 0xD64545u, 0x2E9E4Fu, 0xA67C00u, 0x2C7BE5u, 0xB84FB8u, 0x1091ADu, 0x1E2329u,
    ];

    /// <summary>
    /// The brush for a terminal colour, or null for the default colour -- so the
    /// theme's own ink is used instead.
    /// </summary>
    public static Brush? Resolve(int colour, bool dark, bool bold)
    {
        if (colour == -1)
        {
            return null;
        }

        // A direct colour carries its RGB value in the low 24 bits.
        if ((colour & 0x1000000) != 0)
        {
            return Cached((uint)(colour & 0xFFFFFF));
        }

        // Bold lifts the eight base colours to their bright forms.
        if (bold && colour < 8)
        {
            colour += 8;
        }

        uint[] row = dark ? Dark : Light;
        if (colour < 16)
        {
            return Cached(row[colour]);
        }

        // Indices above 255 are clamped in Extended to 231, the white corner of the cube.
        return Cached(Extended(colour, dark));
    }

    /// <summary>
    /// The 6x6x6 cube (16 to 231) and the greys (232 to 255), at xterm's
    /// ramp of 0, 95, 135, 175, 215, 255.
    /// </summary>
    private static uint Extended(int colour, bool dark)
    {
        if (colour is >= 232 and <= 255)
        {
            // 232 gives 8 and 255 gives 238, in steps of 10. Dark backgrounds raise greys to at
            // least 70; light ones cap them at 165.
            byte grey = (byte)(8 + (colour - 232) * 10);
            grey = dark ? Math.Max(grey, (byte)70) : Math.Min(grey, (byte)165);
            return Pack(grey, grey, grey);
        }

        // Example: 196 gives index 180, so red step 5, green 0, blue 0, which is full red.
        int index = Math.Clamp(colour, 16, 231) - 16;
        byte red = Step(index / 36);
        byte green = Step((index / 6) % 6);
        byte blue = Step(index % 6);

        // On a light background the cube is darkened to three quarters to stay
        // readable.
        if (!dark)
        {
            // The cast truncates: 255 becomes 191 and 95 becomes 71.
            red = (byte)(red * 0.75);
            green = (byte)(green * 0.75);
            blue = (byte)(blue * 0.75);
        }
        return Pack(red, green, blue);
    }

    private static byte Step(int position)
    {
        // Positions 0 to 5 give 0, 95, 135, 175, 215 and 255.
        return position == 0 ? (byte)0 : (byte)(55 + position * 40);
    }

    private static uint Pack(byte red, byte green, byte blue)
    {
        return ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    private static Brush Cached(uint rgb)
    {
        // The RGB value fits in 24 bits, so the int key is never negative.
        return Cache.GetOrAdd((int)rgb, value =>
        {
            SolidColorBrush brush = new(Color.FromRgb(
                (byte)((value >> 16) & 0xFF),
                (byte)((value >> 8) & 0xFF),
                (byte)(value & 0xFF)));
            // Frozen, the brush can be shared across threads straight from the cache.
            brush.Freeze();
            return brush;
        });
    }
}
