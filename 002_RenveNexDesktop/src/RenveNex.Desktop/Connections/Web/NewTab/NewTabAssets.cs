using System.IO;
using System.Reflection;

namespace RenveNex.Desktop.Connections.Web.NewTab;

/// <summary>
/// The files that make up the start page, as resources of this assembly. The dispatcher maps the
/// address onto a name here and never onto a path on disk.
/// </summary>
public static class NewTabAssets
{
    private static readonly Dictionary<string, string> Served = new(StringComparer.Ordinal)
    {
        ["nova-tab.css"] = "text/css",
        ["nova-tab.js"] = "text/javascript",
        ["inter-300.woff2"] = "font/woff2",
        ["inter-400.woff2"] = "font/woff2",
        ["inter-500.woff2"] = "font/woff2",
        ["inter-600.woff2"] = "font/woff2",
    };

    /// <summary>
    /// The file and the type the server names it by. The name is looked up in the served table
    /// first, so no path separator it carries escapes the prefix.
    /// </summary>
    public static (byte[] Body, string MimeType)? Find(string name)
    {
        if (!Served.TryGetValue(name, out string? type))
        {
            return null;
        }

        using Stream? stream = typeof(NewTabAssets).Assembly.GetManifestResourceStream($"NewTab.{name}");
        if (stream is null)
        {
            return null;
        }

        using MemoryStream buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return (buffer.ToArray(), type);
    }
}
