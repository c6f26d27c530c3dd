using Avalonia.Media.Imaging;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>Loads an extension's own icon for the menu that lists it.</summary>
public static class ExtensionIcons
{
    public static Bitmap? Load(UnpackedExtension extension)
    {
        if (extension.IconFile is not { } path)
            return null;
        try
        {
            using var source = new MemoryStream(File.ReadAllBytes(path));
            return Bitmap.DecodeToWidth(source, 32);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            // An unreadable picture is not a reason to refuse a working extension the menu.
            return null;
        }
    }
}
