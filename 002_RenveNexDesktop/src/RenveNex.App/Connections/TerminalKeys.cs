using System.Text;
using System.Windows.Input;

namespace RenveNex.App.Connections;

/// <summary>
/// The byte sequences a terminal sends for its keys.
///
/// The control of a pseudo terminal is written as text: a carriage return for Enter, an
/// escape sequence for every arrow, Ctrl+C as the byte 0x03.
///
/// The sequences are xterm's, which the usual shells and full-screen programs
/// understand.
/// </summary>
public static class TerminalKeys
{
    /// <summary>
    /// The text a key typed with these modifiers sends, or null when the terminal leaves
    /// that combination to the normal text entry.
    /// </summary>
    public static string? Translate(Key key, ModifierKeys modifiers)
    {
        // Control+Alt is tested before any chord, so it also stops Control+Alt+letter from sending
        // a control byte.
        bool control = modifiers.HasFlag(ModifierKeys.Control);
        bool alt = modifiers.HasFlag(ModifierKeys.Alt);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);

        // Control+Alt is how Windows reports the AltGr key of European keyboards;
        // such presses are left to the normal text entry.
        if (control && alt)
        {
            return null;
        }

        // The control chords come first, so that Ctrl+Space sends NUL rather
        // than a plain space.
        if (control)
        {
            string? chord = ControlChord(key, shift);
            if (chord != null)
            {
                return chord;
            }
        }

        // Also reached with Control held when no chord matched, so Ctrl+Up still gets its modifier
        // parameter. Enter, Backspace, Escape and Space ignore modifiers, so Alt+Enter sends a
        // bare CR.
        if (Named(key, modifiers) is { } sequence)
        {
            return sequence;
        }

        // "Alt sends ESC then the character": Emacs meta, Alt+x in a shell.
        if (alt && !control && PrintableForAlt(key) is { } letter)
        {
            // Only letters change case with Shift; a digit, comma or period is sent unchanged.
            return "\x1b" + (shift ? char.ToUpperInvariant(letter) : letter);
        }

        return null;
    }

    private static string? ControlChord(Key key, bool shift)
    {
        switch (key)
        {
            // WPF numbers A to Z consecutively, so Ctrl+C gives 'C' - 'A' + 1 = 3. Shift is
            // ignored here: Ctrl+Shift+C also sends 0x03.
            case >= Key.A and <= Key.Z:
                // Control+A is 0x01 ... Ctrl+H is backspace (0x08)
                return ((char)(key - Key.A + 1)).ToString();

            // With Shift this returns null, and neither Named nor the Alt rule knows D2, so the
            // press sends nothing.
            case Key.D2:
                // Ctrl+2 sends NUL, as in xterm
                return shift ? null : "\x00";

            // Without Shift this falls through, and nothing later handles D6 with Control.
            case Key.D6:
                // Ctrl+^
                return shift ? "\x1e" : null;

            case Key.OemMinus:
                // Ctrl+_
                return shift ? "\x1f" : null;

            // Ctrl+[ sends the same byte as the Escape key.
            case Key.OemOpenBrackets:
                return "\x1b";

            case Key.OemPipe:
            case Key.OemBackslash:
                return "\x1c";

            case Key.OemCloseBrackets:
                return "\x1d";

            case Key.Space:
                return "\x00";

            default:
                return null;
        }
    }

    private static string? Named(Key key, ModifierKeys modifiers)
    {
        // Computed for every key; only the cursor, editing and function keys use it.
        int mod = Modifier(modifiers);

        switch (key)
        {
            case Key.Enter: return "\r";
            case Key.Back: return "\x7f";
            // Shift+Tab is back-tab whatever other modifiers are held.
            case Key.Tab: return modifiers.HasFlag(ModifierKeys.Shift) ? "\x1b[Z" : "\t";
            case Key.Escape: return "\x1b";
            case Key.Space: return " ";

            // Cursor keys carry the modifier parameter when a modifier is held.
            case Key.Up: return Cursor('A', mod);
            case Key.Down: return Cursor('B', mod);
            case Key.Right: return Cursor('C', mod);
            case Key.Left: return Cursor('D', mod);
            case Key.Home: return Cursor('H', mod);
            case Key.End: return Cursor('F', mod);

            case Key.Insert: return Tilde(2, mod);
            case Key.Delete: return Tilde(3, mod);
            case Key.PageUp: return Tilde(5, mod);
            case Key.PageDown: return Tilde(6, mod);

            // F1 to F4 are SS3 P to S when unmodified, as xterm sends them.
            case Key.F1: return mod == 1 ? "\x1bOP" : $"\x1b[1;{mod}P";
            case Key.F2: return mod == 1 ? "\x1bOQ" : $"\x1b[1;{mod}Q";
            case Key.F3: return mod == 1 ? "\x1bOR" : $"\x1b[1;{mod}R";
            case Key.F4: return mod == 1 ? "\x1bOS" : $"\x1b[1;{mod}S";
            // F5 to F12 use xterm's tilde numbers, which skip 16 and 22.
            case Key.F5: return Tilde(15, mod);
            case Key.F6: return Tilde(17, mod);
            case Key.F7: return Tilde(18, mod);
            case Key.F8: return Tilde(19, mod);
            case Key.F9: return Tilde(20, mod);
            case Key.F10: return Tilde(21, mod);
            case Key.F11: return Tilde(23, mod);
            case Key.F12: return Tilde(24, mod);

            default: return null;
        }
    }

    // Unmodified, CSI and the final letter; modified, "CSI 1 ; modifier" and the
    // letter.
    private static string Cursor(char final, int code)
    {
        // Example: Ctrl+Up has code 5 and sends ESC [1;5A; plain Up sends ESC [A.
        return code == 1 ? $"\x1b[{final}" : $"\x1b[1;{code}{final}";
    }

    private static string Tilde(int number, int code)
    {
        // Example: Shift+Delete sends ESC [3;2~, plain Delete ESC [3~.
        return code == 1 ? $"\x1b[{number}~" : $"\x1b[{number};{code}~";
    }

    // The modifier parameter: 1, plus 1 for Shift, 2 for Alt and 4 for Control.
    private static int Modifier(ModifierKeys modifiers)
    {
        // Starts at 1 so that "no modifier" is 1; Ctrl+Shift gives 1 + 1 + 4 = 6.
        int result = 1;
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            result += 1;
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            result += 2;
        }

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            result += 4;
        }

        return result;
    }

    /// <summary>
    /// The character a key carries unshifted and that Alt sends after ESC:
    /// the letters, the digits, the comma and the period.
    /// </summary>
    private static char? PrintableForAlt(Key key)
    {
        if (key >= Key.D0 && key <= Key.D9)
        {
            // D0 to D9 are consecutive, so the offset from D0 is the digit.
            return (char)('0' + (key - Key.D0));
        }

        if (key >= Key.A && key <= Key.Z)
        {
            return (char)('a' + (key - Key.A));
        }

        return key switch
        {
            Key.OemPeriod => '.',
            Key.OemComma => ',',
            _ => null,
        };
    }

    /// <summary>
    /// What a sequence of bytes reads as: escape, the named controls, other controls
    /// in caret notation and each visible byte by itself.
    /// </summary>
    public static string Describe(string sequence)
    {
        StringBuilder result = new();
        foreach (char value in sequence)
        {
            result.Append(value switch
            {
                '\x1b' => "ESC ",
                '\r' => "CR ",
                '\n' => "LF ",
                '\t' => "TAB ",
                '\0' => "NUL ",
                '\x7f' => "DEL ",
                ' ' => "SP ",
                < '\x20' => $"^{(char)(value + 0x40)} ",
                _ => $"{value} ",
            });
        }

        // Drops the space after the last token; an empty sequence gives an empty string.
        return result.ToString().TrimEnd();
    }
}
