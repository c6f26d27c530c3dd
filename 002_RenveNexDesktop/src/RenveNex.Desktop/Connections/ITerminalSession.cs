/*
 * A session that takes typed text, and the states a tab can be in.
 */
namespace RenveNex.Desktop.Connections;

public interface ITerminalSession {
    void Type(string text);
}

public enum TabState {
    Connecting,
    Connected,
    Failed,
    Closed
}
