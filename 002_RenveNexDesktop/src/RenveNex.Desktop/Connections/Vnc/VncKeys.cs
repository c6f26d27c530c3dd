using System;
using System.Text;
using Avalonia.Input;

namespace RenveNex.Desktop.Connections.Vnc;

/// <summary>
/// Maps from a desktop key to its X11 keysym, as RFB carries keysyms — so
/// typing goes through the remote keyboard layout instead of position
/// scancodes. Pure logic, testable without the server.
/// </summary>
public static class VncKeys
{
    public const uint ShiftLeft = 0xffe1;
    public const uint ShiftRight = 0xffe2;
    public const uint ControlLeft = 0xffe3;
    public const uint ControlRight = 0xffe4;
    public const uint AltLeft = 0xffe9;
    public const uint AltRight = 0xffea;
    public const uint SuperLeft = 0xffeb;
    public const uint SuperRight = 0xffec;
    public const uint ModeSwitch = 0xff7e;
    public const uint Delete = 0xffff;

    /// <summary>Latin-1 travels as the codepoint itself; everything else as 0x01000000 plus the codepoint.</summary>
    public static uint FromChar(char character) =>
        character < 0x100 ? character : character + 0x01000000u;

    public static uint FromRune(Rune rune) =>
        rune.Value < 0x100 ? (uint)rune.Value : (uint)rune.Value + 0x01000000u;

    /// <summary>
    /// The keysym for a key that does not arrive as an OnTextInput string, or null for one the
    /// event's own text already covers (<see cref="FromChar"/> already handles that).
    /// </summary>
    public static uint? FromKey(Key key) => FromKey(key, OperatingSystem.IsMacOS());

    /// <param name="macOS">
    /// On the Mac, Right Alt goes as Alt_R; elsewhere, where it is AltGr, it goes as Mode_switch.
    /// </param>
    public static uint? FromKey(Key key, bool macOS) => key switch
    {
        Key.Back => 0xff08,
        Key.Tab => 0xff09,
        Key.Return => 0xff0d,
        Key.Escape => 0xff1b,
        Key.Home => 0xff50,
        Key.Left => 0xff51,
        Key.Up => 0xff52,
        Key.Right => 0xff53,
        Key.Down => 0xff54,
        Key.PageUp => 0xff55,
        Key.PageDown => 0xff56,
        Key.End => 0xff57,
        Key.Insert => 0xff63,
        Key.Delete => Delete,
        Key.PrintScreen => 0xff61,
        Key.Pause => 0xff13,
        Key.NumLock => 0xff7f,
        Key.Scroll => 0xff14,
        Key.LeftShift => ShiftLeft,
        Key.RightShift => ShiftRight,
        Key.LeftCtrl => ControlLeft,
        Key.RightCtrl => ControlRight,
        Key.Capital => 0xffe5,
        Key.LeftAlt => AltLeft,
        Key.RightAlt => macOS ? AltRight : ModeSwitch,
        Key.LWin => SuperLeft,
        Key.RWin => SuperRight,
        Key.Apps => 0xff67,
        >= Key.F1 and <= Key.F12 => 0xffbe + ((uint)key - (uint)Key.F1),
        _ => null
    };

    /// The keysym for a key released while Ctrl or Alt is held: what the key means without the chord,
    /// since with it OnTextInput stays silent — or worse, delivers the symbol the chord may type (Alt+F
    /// would key Force Close rather than close a tab). Typeable keys read on the US layout: the same
    /// reading as a dead-key composition committing early, and it makes the chord hold the key it did
    /// on the keyboard that typed it.
    public static uint? ForChord(Key key, string? symbol)
    {
        if (symbol is { Length: 1 } && IsTypeable(symbol[0]))
            return FromChar(char.ToLowerInvariant(symbol[0]));
        return key switch
        {
            >= Key.A and <= Key.Z => 0x61u + ((uint)key - (uint)Key.A),
            >= Key.D0 and <= Key.D9 => 0x30u + ((uint)key - (uint)Key.D0),
            Key.Space => 0x20,
            _ => null
        };
    }

    /// <summary>Text Input reports the composed whole: a dead key arrives as the accented character,
    /// a control character composing nothing arrives as a lone control character (never type one),
    /// and a symbol key arrives as the plain text of its keypress within the private-use run
    /// U+F700–U+F8FF, which would otherwise travel as a Unicode keysym naming no key.</summary>
    public static bool IsTypeable(char character) => !char.IsControl(character)
        && (character < 0xF700 || character > 0xF8FF);

    public static bool IsTypeable(Rune rune) => !Rune.IsControl(rune)
        && (rune.Value < 0xF700 || rune.Value > 0xF8FF);

    /// <summary>
    /// Modifier keysyms: the shifts, controls, alts and supers, plus Mode_switch, which
    /// <see cref="FromKey(Key, bool)"/> gives Right Alt off the Mac.
    /// </summary>
    public static bool IsModifier(uint keysym) =>
        keysym is >= ShiftLeft and <= SuperRight or ModeSwitch;

    /// <summary>The RFB pointer button bitmask for raw buttons: 1 left, 2 middle, 4 right.</summary>
    public static int ButtonMask(bool left, bool middle, bool right) =>
        (left ? 1 : 0) | (middle ? 2 : 0) | (right ? 4 : 0);

    /// <summary>The RFB pointer button bitmask for the buttons a pointer has pressed.</summary>
    public static int ButtonMask(PointerPointProperties properties) =>
        ButtonMask(properties.IsLeftButtonPressed, properties.IsMiddleButtonPressed, properties.IsRightButtonPressed);

    /// <summary>Wheel delta to a one-click button bit — X has no wheel scrolling, only buttons 4/5.</summary>
    public static int WheelButton(double delta) => delta > 0 ? 8 : 16;
}
