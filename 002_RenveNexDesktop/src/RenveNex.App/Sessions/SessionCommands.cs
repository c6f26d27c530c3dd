using System.Windows.Input;

namespace RenveNex.App.Sessions;

/// <summary>App-level session commands. They belong to the application, not to any one terminal,
/// so every view sees them.</summary>
public static class SessionCommands
{
    /// <summary>A new tab in the focused pane.</summary>
    public static readonly RoutedCommand NewTab = new("NewTab", typeof(SessionCommands));
}
