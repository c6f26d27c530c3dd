using RenveNex.Core.Model;

namespace RenveNex.Desktop.Views;

/// <summary>
/// The sidebar's right-click menu. Its actions follow the selection, the way every
/// Windows list does it.
/// </summary>
public static class SidebarSelection
{
    private const int NamesShown = 5;
    private const string VaultNote = "As credenciais guardadas são removidas do cofre.";

    /// <summary>
    /// The rows a row's context menu acts on: the whole selection when the
    /// row sits inside it, otherwise just the row itself.
    /// </summary>
    public static IReadOnlyList<Connection> Targets(Connection clicked, bool clickedRowSelected, IEnumerable<Connection> selected)
    {
        if (!clickedRowSelected) return [clicked];
        var connections = selected.DistinctBy(connection => connection.Id).ToList();
        return connections.Count <= 1 ? [clicked] : connections;
    }

    public static string DeleteMessage(IReadOnlyList<Connection> connections)
    {
        if (connections.Count == 1)
        {
            return $"Eliminar \"{connections[0].Name}\"? {VaultNote}";
        }
        var names = connections.Take(NamesShown).Select(connection => "• " + connection.Name).ToList();
        if (connections.Count > NamesShown) names.Add($"e mais {connections.Count - NamesShown}");
        return $"Eliminar {connections.Count} ligações? {VaultNote}\n\n{string.Join("\n", names)}";
    }
}
