using System.IO;
using System.Reflection;
using CefSharp;
using CefSharp.Wpf;

using RenveNex.Core.Storage;

namespace RenveNex.App.Connections.Web;

/// <summary>CefSharp, initialised once per process.</summary>
public static class CefRuntime
{
    /// <summary>
    /// The first start failure is kept for the rest of the process. Later calls report it and never
    /// try to start the engine again.
    /// </summary>
    static string? _failure;

    /// <summary>The Chromium release the engine reports. This is empty while the engine is not
    /// initialised.</summary>
    public static string ChromiumVersion => Cef.IsInitialized == true ? Cef.ChromiumVersion : "";

    /// <summary>Command-line switches handed to the engine. They turn off speculative preconnect
    /// and prerendering. They also stop Chromium from relaunching itself at the user's level when
    /// the application runs elevated.</summary>
    public static IReadOnlyDictionary<string, string> CommandLineArgs { get; } =
        new Dictionary<string, string>
        {
            ["disable-features"] = "NetworkPrediction,Prerender2",
            ["do-not-de-elevate"] = "",
        };

    /// <summary>The custom scheme the new-tab page is served under, <c>renvenex://nova-tab/</c>.
    /// It is registered before the engine starts.</summary>
    public static CefCustomScheme NewTabScheme() => new()
    {
        SchemeName     = "renvenex",
        DomainName     = "nova-tab",
        IsStandard     = true,   // http-shaped URI, so scripts and links resolve as they would there
        IsLocal        = true,
        IsSecure       = true,
        IsCorsEnabled  = false,
        IsFetchEnabled = false,
    };

    public static void ConfigureCefSharp()
    {
        CefSharpSettings.ShutdownOnExit             = true;
        CefSharpSettings.ConcurrentTaskExecution    = true;
    }

    /// <summary>Starts the engine if it is not running. It returns null once the engine runs. When
    /// the engine could not start, it returns the message to show, and the same message on every
    /// later call.</summary>
    public static string? EnsureInitialised()
    {
        // IsInitialized is a nullable bool, so only an explicit true counts as running.
        if (Cef.IsInitialized == true) return null;
        if (_failure is not null) return _failure;

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var settings = new CefSettings
        {
            RootCachePath          = AppPaths.ProfilesDirectory,
            CachePath              = Path.Combine(AppPaths.ProfilesDirectory, "_default"),
            LogSeverity            = LogSeverity.Warning,
            LogFile                = AppPaths.ChromiumLogFile,
            UserAgentProduct       = "RenveNex/" + version,

            Locale                 = "pt-PT",
            AcceptLanguageList     = "pt-PT,pt,en",

            // The application's own executable doubles as the browser subprocess.
            BrowserSubprocessPath  = Environment.ProcessPath,
        };

        foreach (var (name, value) in CommandLineArgs)
            settings.CefCommandLineArgs.Add(name, value);

        // The extension is only picked up if it is unpacked before this call. Switches take effect
        // only when the engine starts, and it starts once.
        if (UnpackedExtension.Current is { } extension)
            settings.CefCommandLineArgs.Add("load-extension", extension.Folder);
        // The scheme has to be on the settings before Cef.Initialize, or the new-tab addresses
        // will not resolve.
        settings.RegisterScheme(NewTabScheme());

        // CefSharpSettings must be set before Cef.Initialize to take effect.
        ConfigureCefSharp();
        if (Cef.Initialize(settings, performDependencyCheck: true))
            return null;

        // The message is shown to the user, in the same language as the Locale above. It carries
        // the engine's exit code and the log path.
        _failure = $"O Chromium não arrancou (código {Cef.GetExitCode()}). Veja o registo em {AppPaths.ChromiumLogFile}.";
        return _failure;
    }
}
