/*
 * Serves the new tab page's own files from resources embedded in the assembly. Find answers only
 * for names listed in Served, loads the resource named `NewTab.` plus that name, and returns its
 * bytes with the listed MIME type. It returns null for an unlisted name or a missing resource.
 */
namespace RenveNex.App.Connections.Web.NewTab;

/// <summary>Everything the page shows, from one place it can be refreshed from.</summary>
public sealed record NewTabModel(bool IsDark, IReadOnlyList<NewTabShortcut> Shortcuts);

/// <summary>The files the page fetches — vendored, embedded.</summary>
public static class NewTabAssets
{
    /// <summary>
    /// The comparer is ordinal, so a name must match in exact case to be served.
    /// </summary>
    private static readonly Dictionary<string, string> Served = new(StringComparer.Ordinal)
    {
        ["nova-tab.css"] = "text/css",
        ["nova-tab.js"] = "text/javascript",
        ["inter-300.woff2"] = "font/woff2",
        ["inter-400.woff2"] = "font/woff2",
        ["inter-500.woff2"] = "font/woff2",
        ["inter-600.woff2"] = "font/woff2",
    };

    public static (byte[] Bytes, string MimeType)? Find(string name)
    {
        // Unlisted names stop here, before any resource is opened.
        if (!Served.TryGetValue(name, out var mime))
        {
            return null;
        }
        using var resource = typeof(NewTabAssets).Assembly.GetManifestResourceStream($"NewTab.{name}");
        if (resource is null)
        {
            return null;
        }
        // The resource is copied into memory so that the whole file can be returned as one array.
        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        return (buffer.ToArray(), mime);
    }
}
