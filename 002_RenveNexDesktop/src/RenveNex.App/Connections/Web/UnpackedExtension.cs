using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenveNex.App.Connections.Web;

/// <summary>An extension loaded outside the Web Store, opened on disk rather than unpacked.</summary>
public sealed record UnpackedExtension(string Folder, string Id, string Name, string? PopupPage, string? IconFile)
{
    /// <summary>The environment variable that names an extension's folder.</summary>
    public const string FolderVariable = "MCRD_LOAD_EXTENSION";

    /// <summary>The folder beside the executable that is searched when the variable names none; the first
    /// subfolder holding a manifest is the one loaded.</summary>
    public const string BundledFolderName = "extensions";

    /// <summary>The extension the developer asks for, or <c>null</c> for none.</summary>
    public static UnpackedExtension? Current => Configured.Value;

    public static string? Locate(string? variable, string appFolder)
    {
        if (!string.IsNullOrWhiteSpace(variable))
        {
            return variable;
        }
        var folder = Path.Combine(appFolder, BundledFolderName);
        return Directory.Exists(folder)
            ? Directory.EnumerateDirectories(folder)
                .Order(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "manifest.json")))
            : null;
    }

    /// <summary>The address of the toolbar button's popup, or <c>null</c> for an extension without one.</summary>
    public string? PopupUrl => PopupPage is null ? null : $"chrome-extension://{Id}/{PopupPage.TrimStart('/')}";

    /// <summary>Reads the manifest, or returns <c>null</c> where there is no folder or no manifest.</summary>
    public static UnpackedExtension? FromFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim().Trim('"')));
        var manifest = Path.Combine(directory, "manifest.json");
        if (!File.Exists(manifest))
        {
            return null;
        }
        using var document = JsonDocument.Parse(File.ReadAllText(manifest), ManifestOptions);
        var entry = document.RootElement;
        // The id comes from the manifest's `key`, the public half its Web Store copy has, so it is the
        // same wherever the folder lives. Without a key, the path it is read from stands in.
        var id = StringOf(entry, "key") is { } key
            ? IdFor(Convert.FromBase64String(key))
            : IdForPath(directory);
        var action = entry.TryGetProperty("action", out var modern) ? modern
                   : entry.TryGetProperty("browser_action", out var legacy) ? legacy
                   : default;
        var popup = action.ValueKind == JsonValueKind.Object
            ? StringOf(action, "default_popup")
            : null;
        // A toolbar button takes `default_icon` — a path, or an object of sizes; the listing's own `icons`,
        // of the same two shapes, stands in where an extension names none. A path from either that points
        // out of the folder, or that is not there, is no icon at all.
        var icon = FileInside(directory, IconOf(action, "default_icon") ?? IconOf(entry, "icons"));
        var named = StringOf(entry, "name");
        return new UnpackedExtension(directory, id, named ?? Path.GetFileName(directory), popup, icon);
    }

    /// <summary>A hash of every file in the folder — its relative path, length and content, in a fixed order.</summary>
    public static string FingerprintOf(string folder)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (file, relative) in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                     .Select(file => (file, relative: Path.GetRelativePath(folder, file).Replace('\\', '/')))
                     .OrderBy(entry => entry.relative, StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(file);
            hash.AppendData(Encoding.UTF8.GetBytes($"{relative}\0{bytes.Length}\0"));
            hash.AppendData(bytes);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>The id of an extension without a key, computed from its path with a lower-case drive
    /// letter written in upper case.</summary>
    public static string IdForPath(string path) => IdFor(Encoding.Unicode.GetBytes(
        path.Length >= 2 && path[1] == ':' && path[0] is >= 'a' and <= 'z'
            ? char.ToUpperInvariant(path[0]) + path[1..]
            : path));

    /// <summary>The public half's id, computed the way Chromium computes it: the first sixteen bytes of its
    /// SHA-256, each nibble written as a letter from `a` to `p`.</summary>
    public static string IdFor(ReadOnlySpan<byte> input)
    {
        var hash = SHA256.HashData(input);
        var id = new StringBuilder(32);
        foreach (var value in hash.AsSpan(0, IdBytes))
        {
            id.Append((char)('a' + (value >> 4))).Append((char)('a' + (value & 0xF)));
        }
        return id.ToString();
    }

    private static readonly JsonDocumentOptions ManifestOptions = new()
    {
        // Manifests are written by hand, with comments and trailing commas.
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly Lazy<UnpackedExtension?> Configured = new(() =>
        { try { return FromFolder(Locate(Environment.GetEnvironmentVariable(FolderVariable), AppContext.BaseDirectory)); } catch (Exception exception) when (exception is IOException or JsonException or FormatException or UnauthorizedAccessException) { return null; } });

    /// <summary>How many bytes of the hash make up an id.</summary>
    private const int IdBytes = 16;

    /// <summary>The icon size preferred: of the sizes listed, the smallest at least this large is taken,
    /// and failing that the largest.</summary>
    private const int PreferredIconSize = 32;

    private static string? IconOf(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string? preferred = null, largest = null;
        var nearest = int.MaxValue;
        var greatest = 0;
        foreach (var size in value.EnumerateObject()
            .Where(prop => prop.Value.ValueKind == JsonValueKind.String
                           && int.TryParse(prop.Name, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            var edge = int.Parse(size.Name, NumberStyles.None, CultureInfo.InvariantCulture);
            if (edge >= PreferredIconSize && edge < nearest)
            {
                nearest = edge;
                preferred = size.Value.GetString();
            }
            if (edge > greatest)
            {
                greatest = edge;
                largest = size.Value.GetString();
            }
        }
        return preferred ?? largest;
    }

    private static string? FileInside(string folder, string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }
        var full = Path.GetFullPath(Path.Combine(folder, relative.TrimStart('/', '\\')));
        return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full)
            ? full
            : null;
    }

    /// <summary>A string property, or <c>null</c> where it is missing or not a string.</summary>
    private static string? StringOf(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
