/*
 * A tab's title, protocol and status, with events for status changes and close requests.
 */
namespace RenveNex.App.Connections;

public interface IConnectionTab {
    string Title { get; }
    string Protocol { get; }
    TabStatus Status { get; }
    event Action<TabStatus>? StatusChanged;
    event Action? CloseRequested;
    void Close();
}
