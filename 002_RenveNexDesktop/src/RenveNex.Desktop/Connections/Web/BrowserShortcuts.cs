using Avalonia.Input;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>
/// Chrome-style shortcuts for the in-window browser (Windows/Linux and macOS).
/// <para>
/// On Windows/Linux, keyboard shortcuts are handled by the CEF child HWND first and
/// <c>SendKeyEvent</c> sees nothing — the address bar connection uses the same pattern.
/// Native Win32/GTK accelerators in the parent window are the primary path there.
/// </para>
/// <para>
/// On macOS, Chrome uses Cmd+L / Cmd+[ / Cmd+] / Cmd+R; menu <c>KeyGesture</c> binds those
/// in the parent app and CEF's Chromium app menu. DevTools: Cmd+Option+I (Avalonia's
/// "Alt" modifier is macOS Option). Chrome's Linux "Alt+Left" back alias is not used on macOS.
/// </para>
/// </summary>
public static class BrowserShortcuts
{
    /// <summary>
    /// Returns None for every unmatched chord. inTextField only affects the macOS Cmd+Left/Right
    /// arms.
    /// </summary>
    public static BrowserCommand Map(
        Key key,
        KeyModifiers modifiers,
        bool mac,
        bool inTextField = false)
    {
        // From here on "ctrl" means the platform primary key (Cmd on macOS, Ctrl elsewhere), not
        // the literal Control modifier.
        var primary = mac ? KeyModifiers.Meta : KeyModifiers.Control;
        var ctrl = modifiers.HasFlag(primary);
        var shift = modifiers.HasFlag(KeyModifiers.Shift);
        var alt = modifiers.HasFlag(KeyModifiers.Alt);
        // Holding the other platform's primary key (Ctrl on macOS, Meta elsewhere) rejects the
        // whole gesture, so Ctrl+L on macOS or Meta+L on Windows/Linux maps to None.
        var otherPrimary = mac ? KeyModifiers.Control : KeyModifiers.Meta;
        if (modifiers.HasFlag(otherPrimary))
            return BrowserCommand.None;

        // On macOS in a text field, Cmd+Left/Right skips the history arms and reaches the later
        // Key.Left/Right arms, which require !mac, so it returns None and the field keeps the
        // caret movement.
        return key switch
        {
            // Address bar / focus URL
            Key.L when ctrl && !alt => BrowserCommand.FocusAddress,

            // Reload (Cmd+R on Mac matches Chrome)
            Key.R when ctrl && !alt => shift ? BrowserCommand.HardReload : BrowserCommand.Reload,
            Key.F5 when !alt => ctrl || shift ? BrowserCommand.HardReload : BrowserCommand.Reload,

            // DevTools — Mac: Cmd+Option+I. F12 on all platforms.
            Key.I when mac && ctrl && alt && !shift => BrowserCommand.DevTools,
            Key.F12 when !ctrl && !alt => BrowserCommand.DevTools,

            // Clear all (Ctrl+Shift+Backspace / Ctrl+Shift+Delete)
            Key.Back when ctrl && shift && !alt => BrowserCommand.ClearAll,
            Key.Delete when ctrl && shift && !alt => BrowserCommand.ClearAll,

            // History — Cmd+Left/Right only when not editing text (Chrome uses Cmd+[ / Cmd+] on Mac)
            Key.Left when mac && ctrl && !shift && !alt && !inTextField => BrowserCommand.Back,
            Key.Right when mac && ctrl && !shift && !alt && !inTextField => BrowserCommand.Forward,
            Key.OemOpenBrackets when mac && ctrl && !shift && !alt => BrowserCommand.Back,
            Key.OemCloseBrackets when mac && ctrl && !shift && !alt => BrowserCommand.Forward,
            Key.Left when !mac && alt && !ctrl && !shift => BrowserCommand.Back,
            Key.Right when !mac && alt && !ctrl && !shift => BrowserCommand.Forward,
            _ => BrowserCommand.None,
        };
    }

    /// <summary>
    /// True for keys that should be checked against <see cref="Map"/> even when the
    /// KeyDown TunnelEvent arrived without preceding <c>SendKeyEvent</c> calls
    /// (CEF child HWND swallows X11 KeyPress).
    /// </summary>
    public static bool MayBeWindowShortcut(Key key, KeyModifiers modifiers)
    {
        // This is deliberately broader than Map: any Control or Meta chord qualifies on every
        // platform, and Map filters afterwards. Alt-only chords such as Alt+Left return false.
        if (modifiers.HasFlag(KeyModifiers.Meta) || modifiers.HasFlag(KeyModifiers.Control))
            return true;
        // The range test relies on F1 through F24 being contiguous in Avalonia's Key enum.
        return key is >= Key.F1 and <= Key.F24; // function keys F1 through F24
    }

    /// <summary>Win32 virtual-key code → Avalonia key.</summary>
    public static Key FromVirtualKey(int code) => code switch
    {
        >= 65 and <= 90 => Key.A + (code - 65),
        >= 48 and <= 57 => Key.D0 + (code - 48),
        >= 112 and <= 135 => Key.F1 + (code - 112),
        8 => Key.Back,
        9 => Key.Tab,
        13 => Key.Return,
        27 => Key.Escape,
        32 => Key.Space,
        33 => Key.PageUp,
        34 => Key.PageDown,
        35 => Key.End,
        36 => Key.Home,
        37 => Key.Left,
        38 => Key.Up,
        39 => Key.Right,
        40 => Key.Down,
        46 => Key.Delete,
        186 => Key.OemSemicolon,
        187 => Key.OemPlus,
        188 => Key.OemComma,
        189 => Key.OemMinus,
        190 => Key.OemPeriod,
        191 => Key.OemQuestion,
        192 => Key.OemTilde,
        219 => Key.OemOpenBrackets,
        220 => Key.OemPipe,
        221 => Key.OemCloseBrackets,
        222 => Key.OemQuotes,
        _ => Key.None,
    };
}
