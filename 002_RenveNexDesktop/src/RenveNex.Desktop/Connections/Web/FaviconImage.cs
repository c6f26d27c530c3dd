using Avalonia.Media.Imaging;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>The pictures a site offers as its icon.</summary>
/// <remarks>Avalonia decodes raster ones only, so svg entries in a site's list are passed over.</remarks>
public static class FaviconImage
{
    /// <summary>Larger than this is declined rather than decoded.</summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>The first the loader can decode: a web link or a data URI, and not svg.</summary>
    public static string? Pick(IEnumerable<string> urls) => urls.FirstOrDefault(url => (IsHttp(url) || IsDataUri(url)) && !IsSvg(url));

    /// <summary>What a data URI says it is, decoded, or null when it is not one.</summary>
    public static byte[]? FromDataUri(string url)
    {
        if (!IsDataUri(url))
            return null;
        var comma = url.IndexOf(',');
        // Only the binary kind: percent-encoded markup is svg and is refused before it is read.
        if (comma < 0 || !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            return Convert.FromBase64String(url[(comma + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static Bitmap? Decode(byte[] bytes)
    {
        if (bytes.Length is 0 || bytes.Length > MaxBytes)
            return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            return Bitmap.DecodeToWidth(stream, 32);
        }
        // Avalonia does not commit to one failure for a picture it cannot read; any of them
        // is the same answer, no picture.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or IOException or NullReferenceException)
        {
            return null;
        }
    }

    private static bool IsHttp(string url) => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    private static bool IsDataUri(string url) => url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>By the data URI's type or the link's path.</summary>
    private static bool IsSvg(string url) => url.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase) || Uri.TryCreate(url, UriKind.Absolute, out var link) && link.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
}
