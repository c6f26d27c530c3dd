using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// What the file browser does the same way in more than one place.
///
/// Holding these in one spot is what keeps the shortcuts and their captions from drifting
/// apart: the caption on a button is read from here too, so a change of key has one place
/// to happen instead of two that then disagree.
/// </summary>
public static class FileUi
{
    /// <summary>
    /// The modifier a file browser shortcut is pressed with: Command on a Mac, which
    /// Avalonia reports as <c>KeyModifiers.Meta</c>, and Control everywhere else.
    /// </summary>
    public static KeyModifiers Command =>
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Whether <paramref name="e"/> is exactly the given command-shortcut. Stricter than matching
    /// the key alone, which is what lets Shift be used for something else on the same key.
    /// </summary>
    public static bool IsCommand(KeyEventArgs e, Key key) => e.Key == key && e.KeyModifiers == Command;

    /// <summary>
    /// The caption of the key that pops back to the parent folder, spelled for the platform.
    /// </summary>
    public static string BackKey => OperatingSystem.IsMacOS() ? "⌫" : "Backspace";

    /// <summary>
    /// The caption of the refresh keys, spelled for the platform.
    /// </summary>
    public static string RefreshKeys => OperatingSystem.IsMacOS() ? "F5 · ⌘R" : "F5 · Ctrl+R";

    /// <summary>The gesture of <paramref name="key"/> pressed with <see cref="Command"/>.</summary>
    public static KeyGesture Gesture(Key key) => new(key, Command);

    /// <summary>The window <paramref name="visual"/> lives in, or <c>null</c>.</summary>
    public static Window? OwnerOf(Visual? visual) => TopLevel.GetTopLevel(visual) as Window;

    /// <summary>
    /// Finds one of the shared geometry resources by key.
    ///
    /// Callers treat <c>null</c> as the icon simply not being there.
    /// </summary>
    public static Geometry? Icon(string key) =>
        Application.Current?.Resources.TryGetResource(key, null, out var resource) == true
            ? resource as Geometry
            : null;
}
