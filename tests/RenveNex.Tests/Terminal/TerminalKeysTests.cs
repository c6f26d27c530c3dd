/*
 * Table tests for TerminalKeys. Translate turns a key and modifiers into the xterm bytes to send,
 * or null when the key is not translated. ClipboardGesture decides which combinations copy or
 * paste instead of reaching the shell.
 */
using Avalonia.Input;
using RenveNex.Desktop.Connections;

namespace RenveNex.Tests.Terminal;

public class TerminalKeysTests
{
    /// <summary>
    /// Application mode changes only unmodified cursor and Home keys to ESC O. Modified keys use
    /// CSI 1;m, where m is 1 plus Shift 1, Alt 2 and Control 4, so Control+Right gives 5 even in
    /// application mode and Shift+Delete gives 2. Control+2 gives NUL, Control+[ gives ESC, and Alt
    /// prefixes ESC to the letter. Control+Alt+C and a plain letter are not translated.
    /// </summary>
    [Theory]
    [InlineData(Key.Up, KeyModifiers.None, false, "\x1b[A")]
    [InlineData(Key.Up, KeyModifiers.None, true, "\x1bOA")]
    [InlineData(Key.Home, KeyModifiers.None, true, "\x1bOH")]
    [InlineData(Key.Right, KeyModifiers.Control, true, "\x1b[1;5C")]
    [InlineData(Key.Delete, KeyModifiers.Shift, false, "\x1b[3;2~")]
    [InlineData(Key.F1, KeyModifiers.None, false, "\x1bOP")]
    [InlineData(Key.F1, KeyModifiers.Alt, false, "\x1b[1;3P")]
    [InlineData(Key.F12, KeyModifiers.None, false, "\x1b[24~")]
    [InlineData(Key.Tab, KeyModifiers.Shift, false, "\x1b[Z")]
    [InlineData(Key.Back, KeyModifiers.None, false, "\x7f")]
    [InlineData(Key.C, KeyModifiers.Control, false, "\x03")]
    [InlineData(Key.D2, KeyModifiers.Control, false, "\0")]
    [InlineData(Key.OemOpenBrackets, KeyModifiers.Control, false, "\x1b")]
    [InlineData(Key.X, KeyModifiers.Alt, false, "\x1bx")]
    [InlineData(Key.X, KeyModifiers.Alt | KeyModifiers.Shift, false, "\x1bX")]
    [InlineData(Key.C, KeyModifiers.Control | KeyModifiers.Alt, false, null)]
    [InlineData(Key.A, KeyModifiers.None, false, null)]
    public void Keys_become_xterm_sequences(Key key, KeyModifiers modifiers, bool application, string? expected) =>
        Assert.Equal(expected, TerminalKeys.Translate(key, modifiers, application, macOS: false));

    /// <summary>
    /// On macOS, Command keys and Option with a digit are not translated, while Control+Option+C
    /// still becomes ESC followed by byte 3.
    /// </summary>
    [Fact]
    public void On_macOS_command_is_left_to_the_app_and_option_digits_compose()
    {
        Assert.Null(TerminalKeys.Translate(Key.C, KeyModifiers.Meta, false, macOS: true));
        Assert.Null(TerminalKeys.Translate(Key.D1, KeyModifiers.Alt, false, macOS: true));
        Assert.Equal("\x1b\x03", TerminalKeys.Translate(Key.C, KeyModifiers.Control | KeyModifiers.Alt, false, macOS: true));
    }

    /// <summary>
    /// Control+Shift+C and V, and Shift+Insert, are the clipboard keys off macOS, and plain
    /// Control+C stays with the shell. On macOS, Command+V pastes and Control+Shift+C is not a
    /// copy.
    /// </summary>
    [Theory]
    [InlineData(Key.C, KeyModifiers.Control | KeyModifiers.Shift, false, TerminalClipboardGesture.Copy)]
    [InlineData(Key.V, KeyModifiers.Control | KeyModifiers.Shift, false, TerminalClipboardGesture.Paste)]
    [InlineData(Key.Insert, KeyModifiers.Shift, false, TerminalClipboardGesture.Paste)]
    [InlineData(Key.C, KeyModifiers.Control, false, TerminalClipboardGesture.None)]
    [InlineData(Key.V, KeyModifiers.Meta, true, TerminalClipboardGesture.Paste)]
    [InlineData(Key.C, KeyModifiers.Control | KeyModifiers.Shift, true, TerminalClipboardGesture.None)]
    public void Clipboard_gestures_leave_control_c_and_v_to_the_shell(Key key, KeyModifiers modifiers, bool macOS, TerminalClipboardGesture expected) =>
        Assert.Equal(expected, TerminalKeys.ClipboardGesture(key, modifiers, macOS));
}
