/*
 * Provides the desktop app's entry points for an embedded Chromium engine, for opening links in
 * the system browser, for finding one unpacked browser extension, and for turning connection
 * settings or typed text into web addresses. SiteEngines forwards runtime start-up, engine
 * creation and shutdown to the Chromium types, and offers a popover only when
 * UnpackedExtension.Current has a popup page. UnpackedExtension searches for its folder once, on
 * first access to Current, and derives the extension's identity from the manifest key or the
 * resolved folder path. WebAddress is stateless.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace RenveNex.Desktop.Connections.Web;

public sealed record DocumentResponse(
    int Status,
    string? CacheControl,
    string? Age,
    string? CacheStatus,
    string? Server);

public sealed record SiteEngineOptions(
    Core.Model.Connection Connection,
    Func<Core.Model.CacheOptions> Options,
    Func<string, Task> ClearAll,
    Action<string> NavigateInstead);

public static class SiteEngines
{
    public static string EnsureRuntime() => Chromium.CefHost.EnsureInitialised();

    public static ISiteEngine Create(SiteEngineOptions options) =>
        new Chromium.ChromiumSiteEngine(options);

    // Null when no extension with a popup page is present.
    public static IExtensionPopover? CreatePopover(
        Control anchor, Func<IExtensionPage?> pageOf,
        Action<string> openInQuickTab, PopoverPlacement placement = PopoverPlacement.Below) =>
        UnpackedExtension.Current?.PopupUrl is not null
            ? new Chromium.ExtensionPopover(anchor, pageOf, openInQuickTab, placement)
            : null;

    public static void Shutdown() => Chromium.CefHost.Shutdown();
}

public static class SystemBrowser
{
    /// <summary>
    /// macOS uses the absolute /usr/bin/open and other systems look up xdg-open on PATH. Neither
    /// adds arguments, so the URL ends up as the only argument.
    /// </summary>
    public static (string Command, string[] Arguments) Command() =>
        OperatingSystem.IsMacOS() ? ("/usr/bin/open", []) : ("xdg-open", []);

    public static void Open(string url)
    {
        // On Windows the URL itself is shell-executed, which hands it to the registered default
        // handler without a separate launcher.
        if (OperatingSystem.IsWindows())
        {
            var info = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            using var opened = System.Diagnostics.Process.Start(info);
            return;
        }

        // ArgumentList passes the URL as one argument with no shell, so characters such as & or
        // spaces in it are not reinterpreted.
        var (command, arguments) = Command();
        var start = new System.Diagnostics.ProcessStartInfo(command) { UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(url);
        // Disposing only releases this process's handle and does not end the launcher. A null
        // result from Start is turned into an exception rather than being ignored.
        using var process = System.Diagnostics.Process.Start(start)
                            ?? throw new InvalidOperationException(command + " não arrancou");
    }
}

// CEF reads the manifest once, during Initialize, and never rescans the folder.
public sealed record UnpackedExtension(
    string Folder, string Id, string Name, string? PopupPage, string? IconFile)
{
    public const string FolderVariable = "MCRD_LOAD_EXTENSION";
    public const string BundledFolderName = "extensions";
    private const int IdBytes = 16;
    private const int PreferredIconSize = 32;

    private static readonly System.Text.Json.JsonDocumentOptions ManifestOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = System.Text.Json.JsonCommentHandling.Skip
    };

    /// <summary>
    /// The search runs once per process. Unreadable folders, bad JSON, and an invalid base64 key
    /// all end as null, which means no extension.
    /// </summary>
    private static readonly Lazy<UnpackedExtension?> Configured = new(() =>
    {
        try
        {
            return FromFolder(Locate(
                Environment.GetEnvironmentVariable(FolderVariable),
                SearchFolders(Environment.ProcessPath ?? AppContext.BaseDirectory)));
        }
        catch (Exception error) when (
            error is IOException or System.Text.Json.JsonException
                  or FormatException or UnauthorizedAccessException)
        {
            return null;
        }
    });

    public static UnpackedExtension? Current => Configured.Value;

    // Inside an app bundle, its resources; elsewhere the executable's folder, then the build cache.
    public static IReadOnlyList<string> SearchFolders(string executable)
    {
        // Inside a bundle only the bundle's Resources folder is searched, and the executable's
        // folder and the build cache are skipped.
        if (CefLocations.BundleOf(executable) is { } bundle)
            return [Path.Combine(bundle, "Contents", "Resources", BundledFolderName)];

        return [
            Path.Combine(Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory, BundledFolderName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Caches", "renvenex-build", BundledFolderName)
        ];
    }

    // One folder in the variable wins even when it holds no extension:
    // a mistyped override must not hand over a different one silently.
    public static string? Locate(string? variable, IEnumerable<string> folders)
    {
        if (!string.IsNullOrWhiteSpace(variable)) return variable;
        foreach (var folder in folders)
        {
            // Subfolders are ordered case-insensitively, so with "b" and "A" both holding a
            // manifest.json, "A" is chosen.
            var candidate = Directory.Exists(folder)
                ? Directory.EnumerateDirectories(folder).Order(StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "manifest.json")))
                : null;
            if (candidate is not null) return candidate;
        }
        return null;
    }

    public string? PopupUrl => PopupPage is null ? null : $"chrome-extension://{Id}/{PopupPage.TrimStart('/')}";

    public static UnpackedExtension? FromFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // Keep the physical path CEF reads, or the trailing slash would change
        // the identity the extension's own settings are stored under.
        var path = RealPath(Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(folder.Trim().Trim('"'))));
        var manifestPath = Path.Combine(path, "manifest.json");
        if (!File.Exists(manifestPath)) return null;

        using var document = System.Text.Json.JsonDocument.Parse(
            File.ReadAllText(manifestPath), ManifestOptions);
        var root = document.RootElement;
        var key = StringOf(root, "key");
        // A manifest key is base64-decoded and its bytes hashed, so the identity stays the same
        // wherever the folder sits. Without a key, the resolved path's UTF-8 bytes are hashed
        // instead, so moving the folder changes the identity.
        var id = key is null ? IdForPath(path) : IdFor(Convert.FromBase64String(key));
        // "action" wins over "browser_action". When neither is present, default leaves an
        // Undefined element, so popup becomes null and IconOf ignores it.
        var action = root.TryGetProperty("action", out var declared) ? declared
                     : root.TryGetProperty("browser_action", out var legacy) ? legacy
                     : default;
        var popup = action.ValueKind == System.Text.Json.JsonValueKind.Object
            ? StringOf(action, "default_popup") : null;
        // The action's default_icon is preferred over the top-level icons. Either way the file
        // must exist inside the extension folder.
        var icon = FileInside(path, IconOf(action, "default_icon") ?? IconOf(root, "icons"));
        return new UnpackedExtension(path, id, StringOf(root, "name") ?? Path.GetFileName(path), popup, icon);
    }

    // Two folders with one identity but different files are different
    // extensions to CEF; the record must make that visible.
    public static string FingerprintOf(string folder)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Files are visited by ordinal relative path with forward slashes, so the result does not
        // depend on enumeration order or on the separator style.
        foreach (var (file, relative) in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                     .Select(file => (file, relative: Path.GetRelativePath(folder, file).Replace('\\', '/')))
                     .OrderBy(entry => entry.relative, StringComparer.Ordinal))
        {
            var content = File.ReadAllBytes(file);
            // The path, a NUL, the byte length, and a NUL are hashed before each file's content,
            // so moving bytes between adjacent files changes the hash. The result is 64 lowercase
            // hex characters.
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes($"{relative}\0{content.Length}\0"));
            hash.AppendData(content);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    // A popup carries the identity of the document CEF loaded, not of the
    // folder we searched: they differ wherever the tree holds a symlink.
    [DllImport("libc")]
    private static extern nint realpath(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolved);

    public static string IdForPath(string path) => IdFor(System.Text.Encoding.UTF8.GetBytes(path));

    public static unsafe string RealPath(string path)
    {
        if (OperatingSystem.IsWindows()) return path;
        // Passing 0 for the buffer makes realpath allocate the result with malloc, which
        // NativeMemory.Free releases. A 0 return, such as for a missing path, falls back to the
        // unresolved path.
        var resolved = realpath(path, 0);
        if (resolved == 0) return path;
        try { return Marshal.PtrToStringUTF8(resolved) ?? path; }
        finally { NativeMemory.Free((void*)resolved); }
    }

    public static string IdFor(ReadOnlySpan<byte> input)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(input);
        var builder = new System.Text.StringBuilder(IdBytes * 2);
        // Each of the first 16 hash bytes becomes two letters, a nibble 0–15 mapping to a–p,
        // giving 32 letters. For example, 0x3F gives "dp".
        foreach (var value in hash.AsSpan(0, IdBytes))
            builder.Append((char)('a' + (value >> 4))).Append((char)('a' + (value & 0xF)));
        return builder.ToString();
    }

    private static string? IconOf(System.Text.Json.JsonElement element, string property)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !element.TryGetProperty(property, out var icons)) return null;
        // A single string is taken as the icon path whatever its size.
        if (icons.ValueKind == System.Text.Json.JsonValueKind.String) return icons.GetString();
        if (icons.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        string? preferred = null, largest = null;
        var preferredSize = int.MaxValue;
        var largestSize = 0;
        foreach (var icon in icons.EnumerateObject())
        {
            // Keys must be plain unsigned integers, and NumberStyles.None rejects signs and
            // whitespace.
            if (icon.Value.ValueKind != System.Text.Json.JsonValueKind.String ||
                !int.TryParse(icon.Name,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var size)) continue;
            // The choice is the smallest size of at least 32, falling back to the largest size
            // overall. For example, {"16","48","128"} gives 48, and {"16","24"} gives 24.
            if (size >= PreferredIconSize && size < preferredSize)
            {
                var candidate = icon.Value.GetString();
                preferredSize = size;
                preferred = candidate;
            }
            if (size > largestSize)
            {
                var candidate = icon.Value.GetString();
                largestSize = size;
                largest = candidate;
            }
        }
        return preferred ?? largest;
    }

    private static string? FileInside(string folder, string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return null;
        // Leading slashes are stripped so "/icons/a.png" is read relative to the folder.
        // GetFullPath collapses "..", and the prefix check then rejects anything that leaves the
        // folder.
        var candidate = Path.GetFullPath(Path.Combine(folder, relative.TrimStart('/', '\\')));
        return candidate.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && File.Exists(candidate) ? candidate : null;
    }

    private static string? StringOf(System.Text.Json.JsonElement element, string property) =>
        element.TryGetProperty(property, out var value)
        && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
}

public static class WebAddress
{
    public const string DefaultScheme = "https://";

    public static string BuildUrl(Core.Model.Connection connection)
    {
        var basePart = BaseUrl(connection);
        var path = connection.Web.Path.Trim();
        // An empty path returns the base unchanged, keeping any trailing slash that the host text
        // already has.
        if (path.Length == 0) return basePart;
        if (!path.StartsWith('/')) path = "/" + path;
        return basePart.TrimEnd('/') + path;
    }

    public static string BaseUrl(Core.Model.Connection connection)
    {
        var host = connection.Host.Trim();
        if (HasScheme(host)) return host;
        var scheme = connection.Protocol == Core.Model.ConnectionProtocol.Https ? "https" : "http";
        var port = connection.Port;
        // A port of zero or less, or the protocol's default port, is left out of the address.
        var hasPort = port > 0 && port != Core.Model.ProtocolDefaults.Port(connection.Protocol);
        return $"{scheme}://{(hasPort ? $"{host}:{port}" : host)}";
    }

    // Qt's QUrl::fromUserInput added the scheme itself; typing "host/login"
    // must still reach the page, not become a search for it.
    public static string Normalise(string typed)
    {
        var trimmed = typed.Trim();
        return trimmed.Length == 0 || trimmed.Contains("://") ? trimmed : DefaultScheme + trimmed;
    }

    public static string HostNameOf(string address) =>
        TryParse(Normalise(address), out var uri) ? uri.Host : "";

    public static bool TryParse(string address,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Uri? uri)
    {
        // Only absolute http or https addresses with a non-empty host count. On failure, uri is
        // set to null.
        if (Uri.TryCreate(address.Trim(), UriKind.Absolute, out uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
            uri.Host.Length > 0) return true;

        uri = null;
        return false;
    }

    /// <summary>
    /// The comparison ignores case, and only these two schemes are recognised.
    /// </summary>
    private static bool HasScheme(string text) =>
        text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith(DefaultScheme, StringComparison.OrdinalIgnoreCase);
}
