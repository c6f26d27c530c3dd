/*
 * Turns a vault document's HTTP and HTTPS connections into shortcuts for the new-tab page.
 * Favourites come first, then the most recently connected, then names compared case-insensitively.
 * Each shortcut links to NewTabPage.OpenUrl with the connection id, and shows the address from
 * WebAddress.BuildUrl as its tooltip.
 */
using RenveNex.Core.Model;

namespace RenveNex.App.Connections.Web.NewTab;

/// <summary>Os atalhos como texto, já na ordem e nas cores da apresentação.</summary>
public static class NewTabShortcuts
{
    public const int PaletteSize = 8;

    public static IReadOnlyList<NewTabShortcut> From(VaultDocument document)
    {
        var shortcuts = new List<NewTabShortcut>();
        // Connections never connected use DateTimeOffset.MinValue, so they sort after connected
        // ones with the same favourite flag.
        foreach (var connection in document.Connections
                     .Where(connection => connection.Protocol is ConnectionProtocol.Http or ConnectionProtocol.Https)
                     .OrderByDescending(connection => connection.Favourite)
                     .ThenByDescending(connection => connection.LastConnectedUtc ?? DateTimeOffset.MinValue)
                     .ThenBy(connection => connection.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A blank name falls back to the host.
            var title = string.IsNullOrWhiteSpace(connection.Name) ? connection.Host : connection.Name;
            shortcuts.Add(new NewTabShortcut(
                title,
                NewTabPage.OpenUrl(connection.Id),
                WebAddress.BuildUrl(connection),
                InitialOf(title),
                ColourOf(title)));
        }
        return shortcuts;
    }

    /// <summary>
    /// Adds the character codes and takes the result modulo PaletteSize, giving 0..7. For example,
    /// "AB" gives 65 + 66 = 131, and 131 % 8 = 3.
    /// </summary>
    public static int ColourOf(string name) => name.Sum(character => character) % PaletteSize;

    private static string InitialOf(string title)
    {
        // Skips leading spaces and symbols, so "  web" gives "W". A title with no letter or digit
        // gets "•".
        var first = title.FirstOrDefault(char.IsLetterOrDigit);
        return first == default ? "•" : char.ToUpperInvariant(first).ToString();
    }
}
