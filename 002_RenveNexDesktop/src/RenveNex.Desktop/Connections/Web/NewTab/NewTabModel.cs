namespace RenveNex.Desktop.Connections.Web.NewTab;

/// <summary>Everything the start page draws from.</summary>
public sealed record NewTabModel(bool IsDark, IReadOnlyList<NewTabShortcut> Shortcuts);

/// <summary>A tile pointing at one connection.</summary>
public sealed record NewTabShortcut(string Title, string Href, string Tooltip, string Initial, int Colour);
