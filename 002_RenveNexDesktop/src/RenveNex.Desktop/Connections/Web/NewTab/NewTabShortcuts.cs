using RenveNex.Core.Model;

namespace RenveNex.Desktop.Connections.Web.NewTab;

/// <summary>Reads the start page's shortcuts off the vault, which is what the page draws from.</summary>
public static class NewTabShortcuts
{
    /// <summary>The colours the tiles are taken from. The CSS names one per class, so the two move together.</summary>
    public const int PaletteSize = 8;

    /// <summary>
    /// The browser's connections, its favourites first, then the most recently connected, then by
    /// name.
    /// </summary>
    public static IReadOnlyList<NewTabShortcut> From(VaultDocument document)
    {
        List<NewTabShortcut> answer = new();
        foreach (Connection connection in document.Connections
            .Where(connection => connection.Protocol is ConnectionProtocol.Http or ConnectionProtocol.Https)
            .OrderByDescending(connection => connection.Favourite)
            .ThenByDescending(connection => connection.LastConnectedUtc ?? DateTimeOffset.MinValue)
            .ThenBy(connection => connection.Name, StringComparer.OrdinalIgnoreCase))
        {
            string title = string.IsNullOrWhiteSpace(connection.Name) ? connection.Host : connection.Name;
            answer.Add(new NewTabShortcut(title, NewTabPage.OpenUrl(connection.Id), WebAddress.BuildUrl(connection), InitialOf(title), ColourOf(title)));
        }

        return answer;
    }

    /// <summary>A name's colour: the sum of its characters' numbers, over the palette.</summary>
    public static int ColourOf(string name) => name.Sum(character => (int)character) % PaletteSize;

    /// <summary>The tile's letter, or a bullet where the title has no letter or digit.</summary>
    private static string InitialOf(string title)
    {
        char first = title.FirstOrDefault(char.IsLetterOrDigit);
        return first == default ? "•" : char.ToUpperInvariant(first).ToString();
    }
}
