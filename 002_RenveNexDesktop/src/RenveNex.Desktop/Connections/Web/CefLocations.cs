using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>Where the Chromium the web connections run on is, both when packaged and while
/// hacking on it by hand.</summary>
/// <remarks>Packaged, it is inside this bundle. Otherwise it is the application named in
/// <see cref="FolderVariable"/>, or the one a source checkout prepares under the caches.</remarks>
public sealed record CefLocations(string AppBundle, bool Installed)
{
    /// <summary>Where a locally started copy finds them instead.</summary>
    public const string FolderVariable = "RENVENEX_CEF_DIR";

    /// <summary>The Chromium the packaged copy carries.</summary>
    public const string PinnedVersion = "154.0.34";

    /// <summary>The framework's binary inside its folder.</summary>
    public const string FrameworkName = "Chromium Embedded Framework";

    /// <summary>The helper's executable.</summary>
    public const string HelperName = "RenveNex Helper";

    /// <summary>The application a source checkout prepares.</summary>
    public const string DevelopmentBundleName = "RenveNex.app";

    public string Frameworks => Path.Combine(AppBundle, "Contents", "Frameworks");

    public string Framework => Path.Combine(Frameworks, FrameworkName + ".framework");

    public string FrameworkBinary => Path.Combine(Framework, FrameworkName);

    public string Helper => Path.Combine(Frameworks, HelperName + ".app", "Contents", "MacOS", HelperName);

    public static CefLocations For(string executable, string? variable, string caches)
    {
        var bundle = BundleOf(executable);
        if (bundle is not null)
            return new CefLocations(bundle, true);
        return new CefLocations(
            Path.TrimEndingDirectorySeparator(string.IsNullOrWhiteSpace(variable) ? DevelopmentBundle(caches) : variable.Trim()),
            false);
    }

    public static CefLocations ForThisProcess() =>
        For(
            Environment.ProcessPath ?? AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable(FolderVariable),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches"));

    public static string DevelopmentBundle(string caches) =>
        Path.Combine(
            caches,
            "renvenex-build",
            "cef",
            PinnedVersion + "-" + (RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "x64" : "arm64"),
            DevelopmentBundleName);

    /// <summary>The application around the executable, or null when it runs outside one.</summary>
    public static string? BundleOf(string executable)
    {
        var macOs = Path.GetDirectoryName(executable);
        var contents = macOs is null ? null : Path.GetDirectoryName(macOs);
        var bundle = contents is null ? null : Path.GetDirectoryName(contents);
        return bundle is not null
            && Path.GetFileName(macOs) == "MacOS"
            && Path.GetFileName(contents) == "Contents"
            && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? bundle
                : null;
    }

    /// <summary>What is missing, or null when the framework and its helper are both there.</summary>
    public string? Problem()
    {
        if (File.Exists(FrameworkBinary) && File.Exists(Helper))
            return null;
        if (!Installed)
            return $"O Chromium não está preparado em {AppBundle}. Corra installer/macos/cef.sh, ou indique em {FolderVariable} uma aplicação que o tenha.";
        return "O Chromium não está dentro da aplicação (" + Frameworks + "). Volte a instalar o CYMENEX Connect.";
    }
}
