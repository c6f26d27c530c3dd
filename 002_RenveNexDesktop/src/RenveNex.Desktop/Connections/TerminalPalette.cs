using System;
using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RenveNex.Desktop.Connections;

/// The 256 colour terminal palette as rendered colours.
///
/// Sixteen entries come from a table per mode; the cube is dimmed and the
/// grey ramp clamped to suit the mode. Bold lifts an eight colour to its
/// bright form in both modes.
internal static class TerminalPalette
{
    /// The sixteen colours on a dark ground.
    private static readonly uint[] Dark =
    {
        0x6C7086, 0xF38BA8, 0xA6E3A1, 0xF9E2AF, 0x89B4FA, 0xF5C2E7, 0x94E2D5, 0xBAC2DE,
        0x7F849C, 0xFF7A93, 0xB9F27C, 0xFFD866, 0xA6C8FF, 0xFFA8E4, 0xA6F0E0, 0xF2F2F2,
    };

    /// The sixteen colours on a light ground.
    private static readonly uint[] Light =
    {
        0x5C6370, 0xC0392B, 0x1E7E34, 0x8A6D00, 0x1B5FCC, 0xA33EA3, 0x0E7490, 0x3F4650,
        0x7A828E, 0xD64545, 0x2E9E4F, 0xA67C00, 0x2C7BE5, 0xB84FB8, 0x1091AD, 0x1E2329,
    };

    /// <summary>
    /// Keyed by the packed 24-bit value, so a palette entry and an equal RGB colour share one
    /// brush. Entries are only ever added.
    /// </summary>
    private static readonly ConcurrentDictionary<int, IImmutableSolidColorBrush> Cache = new();

    /// A brush for one script colour, or null when the colour is the default.
    public static IImmutableSolidColorBrush? Resolve(int colour, bool dark, bool bold)
    {
        if (colour == TerminalStyle.DefaultColour)
        {
            return null;
        }

        // The low 24 bits hold the colour. Bold never brightens an RGB colour.
        if ((colour & TerminalStyle.RgbFlag) != 0)
        {
            return Cached((uint)(colour & 0xFFFFFF));
        }

        // Only 0 to 7 move up to 8 to 15.
        if (bold && colour < 8)
        {
            colour += 8;
        }

        var ramp = dark ? Dark : Light;
        if (colour < 16)
        {
            return Cached(ramp[colour]);
        }

        return Cached(Extended(colour, dark));
    }

    private static uint Extended(int colour, bool dark)
    {
        // Grey ramp: 232 gives 8 and 255 gives 238. Dark mode raises values to at least 70, light
        // mode lowers them to at most 165.
        if (colour >= 232 && colour <= 255)
        {
            var step = (byte)(8 + (colour - 232) * 10);
            step = dark ? (byte)Math.Max(step, (byte)70) : (byte)Math.Min(step, (byte)165);
            return Pack(step, step, step);
        }

        // 6×6×6 cube. For example, 196 gives index 180, which is red 5, green 0, blue 0, giving
        // 255,0,0. Values above 231 clamp to white.
        var index = Math.Clamp(colour, 16, 231) - 16;
        var red = Step(index / 36);
        var green = Step(index / 6 % 6);
        var blue = Step(index % 6);

        if (!dark)
        {
            // Light mode darkens the cube, so 255 becomes 191.
            red = (byte)(red * 0.75);
            green = (byte)(green * 0.75);
            blue = (byte)(blue * 0.75);
        }

        return Pack(red, green, blue);
    }

    /// <summary>
    /// Steps 1 to 5 give 95, 135, 175, 215 and 255.
    /// </summary>
    private static byte Step(int position)
        => position == 0 ? (byte)0 : (byte)(55 + position * 40);

    private static uint Pack(byte red, byte green, byte blue)
        => ((uint)red << 16) | ((uint)green << 8) | blue;

    private static IImmutableSolidColorBrush Cached(uint rgb)
        => Cache.GetOrAdd((int)rgb, value => new ImmutableSolidColorBrush(
            Color.FromRgb((byte)(value >> 16 & 0xFF), (byte)(value >> 8 & 0xFF), (byte)(value & 0xFF))));
}
