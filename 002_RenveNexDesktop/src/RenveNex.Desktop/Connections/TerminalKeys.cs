using System;
using Avalonia.Input;

namespace RenveNex.Desktop.Connections;

/// Key-to-byte translation for the remote terminal.
///
/// The sequences are xterm's: application-mode navigation keys, cursor-style
/// sequences for Home and End, the SS3 sequences P to S for the function keys
/// F1 to F4, and for modified keys the CSI 1 ; m form with m being one plus
/// shift plus two times alt plus four times control.
public static class TerminalKeys
{
    public static string? Translate(Key key, KeyModifiers modifiers, bool applicationCursorKeys = false)
        => Translate(key, modifiers, applicationCursorKeys, OperatingSystem.IsMacOS());

    public static string? Translate(Key key, KeyModifiers modifiers,
        bool applicationCursorKeys, bool macOS)
    {
        var control = modifiers.HasFlag(KeyModifiers.Control);
        var alt = modifiers.HasFlag(KeyModifiers.Alt);
        var shift = modifiers.HasFlag(KeyModifiers.Shift);

        if (macOS && modifiers.HasFlag(KeyModifiers.Meta))
        {
            return null;
        }

        if (control && alt && !macOS)
        {
            return null;
        }

        if (control)
        {
            var chord = ControlChord(key, shift);
            if (chord is not null)
            {
                return alt ? "\x1b" + chord : chord;
            }
        }

        var named = Named(key, modifiers, applicationCursorKeys);
        if (named is not null)
        {
            return named;
        }

        if (alt && !control)
        {
            var printable = PrintableForAlt(key, macOS);
            if (printable is char character)
            {
                return "\x1b" + (shift ? char.ToUpperInvariant(character) : character);
            }
        }

        return null;
    }

    /// Copy and paste at the gesture the host platform expects.
    ///
    /// Control C stays the interrupt and Control V stays the literal
    /// quote. Copy and paste are Control Shift C and V, with Shift Insert
    /// also pasting, and Command C and V on macOS.
    public static TerminalClipboardGesture ClipboardGesture(Key key, KeyModifiers modifiers, bool macOS)
    {
        if (macOS)
        {
            return modifiers != KeyModifiers.Meta ? TerminalClipboardGesture.None : key switch
            {
                Key.C => TerminalClipboardGesture.Copy,
                Key.V => TerminalClipboardGesture.Paste,
                _ => TerminalClipboardGesture.None,
            };
        }

        if (modifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            return key switch
            {
                Key.C => TerminalClipboardGesture.Copy,
                Key.V => TerminalClipboardGesture.Paste,
                _ => TerminalClipboardGesture.None,
            };
        }

        return key == Key.Insert && modifiers == KeyModifiers.Shift
            ? TerminalClipboardGesture.Paste
            : TerminalClipboardGesture.None;
    }

    /// The C0 control characters a Control chord types.
    private static string? ControlChord(Key key, bool shift)
        => key switch
        {
            >= Key.A and <= Key.Z => ((char)('\x01' + (key - Key.A))).ToString(),
            Key.Space => "\x00",
            Key.OemMinus when shift => "\x1f",
            Key.D2 when !shift => "\x00",
            Key.OemOpenBrackets => "\x1b",
            Key.OemPipe => "\x1c",
            Key.OemBackslash => "\x1c",
            Key.OemCloseBrackets => "\x1d",
            Key.D6 when shift => "\x1e",
            _ => null,
        };

    /// The non printable keys, the cursor keys, and the function keys. Null
    /// means the key is none of them.
    private static string? Named(Key key, KeyModifiers modifiers, bool applicationCursorKeys)
    {
        var code = Modifier(modifiers);

        return key switch
        {
            Key.Enter => "\r",
            Key.Back => modifiers.HasFlag(KeyModifiers.Alt) ? "\x1b\x7f" : "\x7f",
            Key.Tab => modifiers.HasFlag(KeyModifiers.Shift) ? "\x1b[Z" : "\t",
            Key.Escape => "\x1b",
            Key.Space => " ",

            Key.Up => Cursor('A', code, applicationCursorKeys),
            Key.Down => Cursor('B', code, applicationCursorKeys),
            Key.Right => Cursor('C', code, applicationCursorKeys),
            Key.Left => Cursor('D', code, applicationCursorKeys),
            Key.Home => Cursor('H', code, applicationCursorKeys),
            Key.End => Cursor('F', code, applicationCursorKeys),

            Key.Insert => Tilde(2, code),
            Key.Delete => Tilde(3, code),
            Key.PageUp => Tilde(5, code),
            Key.PageDown => Tilde(6, code),

            Key.F1 => code == 1 ? "\x1bOP" : $"\x1b[1;{code}P",
            Key.F2 => code == 1 ? "\x1bOQ" : $"\x1b[1;{code}Q",
            Key.F3 => code == 1 ? "\x1bOR" : $"\x1b[1;{code}R",
            Key.F4 => code == 1 ? "\x1bOS" : $"\x1b[1;{code}S",
            Key.F5 => Tilde(15, code),
            Key.F6 => Tilde(17, code),
            Key.F7 => Tilde(18, code),
            Key.F8 => Tilde(19, code),
            Key.F9 => Tilde(20, code),
            Key.F10 => Tilde(21, code),
            Key.F11 => Tilde(23, code),
            Key.F12 => Tilde(24, code),

            _ => null,
        };
    }

    /// A cursor key is an escape, an O and a letter in application cursor
    /// mode, an escape, a bracket and a letter otherwise, and under a
    /// modifier the CSI 1 ; m form with the letter.
    private static string Cursor(char final, int code, bool applicationCursorKeys)
        => code == 1
            ? applicationCursorKeys ? $"\x1bO{final}" : $"\x1b[{final}"
            : $"\x1b[1;{code}{final}";

    /// A navigation key under control, shift, or alt. The unmodified form is
    /// the same shape with no parameter.
    private static string Tilde(int number, int code)
        => code == 1 ? $"\x1b[{number}~" : $"\x1b[{number};{code}~";

    /// One plus shift plus two times alt plus four times control.
    private static int Modifier(KeyModifiers modifiers)
    {
        var code = 1;
        if (modifiers.HasFlag(KeyModifiers.Shift))
        {
            ++code;
        }

        if (modifiers.HasFlag(KeyModifiers.Alt))
        {
            code += 2;
        }

        if (modifiers.HasFlag(KeyModifiers.Control))
        {
            code += 4;
        }

        return code;
    }

    /// The character an alt key types. Option composes accents on macOS, so
    /// digits and punctuation contribute nothing there.
    private static char? PrintableForAlt(Key key, bool macOS)
        => key switch
        {
            >= Key.A and <= Key.Z => (char)('a' + (key - Key.A)),
            >= Key.D0 and <= Key.D9 => macOS ? null : (char)('0' + (key - Key.D0)),
            Key.OemComma => macOS ? null : ',',
            Key.OemPeriod => macOS ? null : '.',
            _ => null,
        };

    /// A result report naming control characters, for the diagnostic lane.
    public static string Describe(string sequence)
    {
        var description = new System.Text.StringBuilder();
        foreach (var character in sequence)
        {
            description.Append(character switch
            {
                '\x1b' => "ESC ",
                '\r' => "CR ",
                '\n' => "LF ",
                '\t' => "TAB ",
                '\x7f' => "DEL ",
                ' ' => "SP ",
                '\x00' => "NUL ",
                < ' ' => $"^{(char)(character + 0x40)} ",
                _ => $"{character} ",
            });
        }

        return description.ToString().TrimEnd();
    }
}

/// What a key chord asks of the clipboard, before any translation.
public enum TerminalClipboardGesture
{
    None,
    Copy,
    Paste,
}
