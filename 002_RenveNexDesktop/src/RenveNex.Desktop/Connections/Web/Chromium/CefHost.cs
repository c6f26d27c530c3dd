using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;
using RenveNex.Core.Storage;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// The one Chromium a Remote Desktop process has, shared by every <see cref="ChromiumView"/>.
/// <para/>
/// It is loaded on first use, pumped from the UI thread through an external message pump, and
/// shut down once.
/// </summary>
public static partial class CefHost
{
    const int PumpHertz = 30;

    /// <summary>Why the runtime could not be started, or null.</summary>
    static string _failure;

    /// <summary>The Chromium framework, held open for the rest of the process's life.</summary>
    static nint _framework;

    /// <summary>The thirty-per-second clock that runs the runtime's queues.</summary>
    static DispatcherTimer _pump;

    static bool _working;
    static bool _shutDown;

    /// <summary>
    /// Whether a '0 ms' post is already queued for OnScheduleMessagePumpWork. One pending post is
    /// enough: it drains the runtime's entire queue in one call.
    /// </summary>
    static int _posted;

    /// <summary>
    /// Why it could not be started, or null. The string is safe to put in front of the user.
    /// </summary>
    public static string EnsureInitialised()
    {
        if (CefRuntime.IsInitialized)
        {
            return _shutDown ? "O Chromium já foi encerrado." : null;
        }

        // The same answer every time: a framework that would not open is no more likely to open on
        // the tenth attempt.
        return _failure ??= Initialise();
    }

    /// <summary>The Chromium version, or empty before the runtime is initialised.</summary>
    public static string ChromiumVersion => CefRuntime.IsInitialized ? CefRuntime.ChromeVersion : "";

    /// <summary>Whether the runtime is up and has not been told it is shutting down.</summary>
    public static bool IsRunning => CefRuntime.IsInitialized && !_shutDown;

    static string Initialise()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return "O Chromium só está disponível no macOS.";
        }

        if (ObjC.Application == nint.Zero)
        {
            return "O Chromium precisa da aplicação do macOS a correr.";
        }

        var locations = CefLocations.ForThisProcess();
        if (locations.Problem() is { } problem)
        {
            return problem;
        }

        try
        {
            _framework = NativeLibrary.Load(locations.FrameworkBinary);
            // Every libcef import of the binding is resolved to the framework opened above.
            NativeLibrary.SetDllImportResolver(typeof(CefRuntime).Assembly,
                (name, _, _) => name == "libcef" ? _framework : nint.Zero);
            CefRuntime.Load();
        }
        catch (Exception error)
        {
            return $"Não foi possível carregar o Chromium de {locations.Framework}: {error.Message}";
        }

        MacApplication.Install();

        string shellVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        var settings = new CefSettings
        {
            NoSandbox = true,
            MultiThreadedMessageLoop = false,
            ExternalMessagePump = true,
            BrowserSubprocessPath = locations.Helper,
            FrameworkDirPath = locations.Framework,
            MainBundlePath = locations.AppBundle,
            RootCachePath = AppPaths.ProfilesDirectory,
            CachePath = Path.Combine(AppPaths.ProfilesDirectory, "_default"),
            LogSeverity = CefLogSeverity.Warning,
            LogFile = AppPaths.ChromiumLogFile,
            UserAgentProduct = $"RenveNex/{shellVersion}",
            Locale = "pt-PT",
            AcceptLanguageList = "pt-PT,pt,en",
            DisableSignalHandlers = true,
        };

        try
        {
            var args = new CefMainArgs(new[] { Environment.ProcessPath ?? "RenveNex" });

            CefRuntime.Initialize(args, settings, new BrowserApp(), nint.Zero);
        }
        catch (Exception error)
        {
            int exit = NativeLibrary.TryGetExport(_framework, "cef_get_exit_code", out var export)
                ? GetExitCode(export)
                : 0;

            return $"O Chromium não arrancou (código {exit}: {error.Message}). Veja o registo em {AppPaths.ChromiumLogFile}.";
        }

        _pump = new DispatcherTimer(
            TimeSpan.FromMilliseconds(1000.0 / PumpHertz),
            DispatcherPriority.Normal,
            (_, _) => DoWork());
        _pump.Start();

        return null;
    }

    static readonly HashSet<ChromiumView> Live = [];

    static readonly Dictionary<int, CefBrowser> Browsers = [];

    internal static void Opened(ChromiumView view) => Live.Add(view);
    internal static void Closed(ChromiumView view) => Live.Remove(view);

    /// <summary>
    /// The browsers CEF has actually handed us, by identifier.
    /// </summary>
    internal static void Created(CefBrowser browser) => Browsers[browser.Identifier] = browser;
    internal static void Destroyed(CefBrowser browser) => Browsers.Remove(browser.Identifier);

    /// <summary>
    /// The options the <c>renvenex</c> scheme is registered with: STANDARD | LOCAL | SECURE.
    /// </summary>
    public static CefSchemeOptions NewTabSchemeOptions =>
        CefSchemeOptions.Standard | CefSchemeOptions.Local | CefSchemeOptions.Secure;

    /// <summary>
    /// The work CEF asked to be done after <paramref name="delayMs"/> milliseconds (0 for
    /// "as soon as possible").
    /// </summary>
    internal static void Schedule(long delayMs)
    {
        if (_shutDown)
        {
            return;
        }
        if (delayMs <= 0)
        {
            // Posting once, not once per call. The flag is cleared inside the posted block, so any
            // work scheduled while it drains gets its own chance rather than being lost.
            if (Interlocked.Exchange(ref _posted, 1) == 0)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Volatile.Write(ref _posted, 0);
                    DoWork();
                }, DispatcherPriority.Normal);
            }
        }
        else if (delayMs < 1000 / PumpHertz)
        {
            Dispatcher.UIThread.Post(() => DispatcherTimer.RunOnce(
                DoWork,
                TimeSpan.FromMilliseconds(delayMs)), DispatcherPriority.Normal);
        }
        // else: deliberately ignored. The pump timer already wakes at the 33 ms cadence.
    }

    static void DoWork()
    {
        if (_working || _shutDown || !CefRuntime.IsInitialized)
        {
            return;
        }

        _working = true;
        try
        {
            CefRuntime.DoMessageLoopWork();
        }
        finally
        {
            _working = false;
        }
    }

    /// <summary>
    /// Close live browsers, pump until they are gone or three seconds have passed, pump a few
    /// more times, then shut the runtime down.
    /// </summary>
    public static void Shutdown()
    {
        if (!CefRuntime.IsInitialized || _shutDown)
        {
            return;
        }

        _pump?.Stop();

        foreach (var view in Live.ToList())
        {
            view.CloseBrowser();
        }

        foreach (var orphan in Browsers.Values.ToList())
        {
            orphan.GetHost().CloseBrowser(forceClose: true);
        }

        var start = DateTime.UtcNow;

        while ((Live.Count > 0 || Browsers.Count > 0)
            && DateTime.UtcNow < start.AddSeconds(3))
        {
            CefRuntime.DoMessageLoopWork();
            Thread.Sleep(10);
        }

        for (int i = 0; i < 10; i++)
        {
            CefRuntime.DoMessageLoopWork();
            Thread.Sleep(5);
        }

        _shutDown = true;

        CefRuntime.Shutdown(false);
    }

    public static IReadOnlyDictionary<string, string> CommandLineArgs { get; } =
        new Dictionary<string, string>
        {
            ["disable-features"] = "NetworkPrediction,Prerender2",
            ["use-mock-keychain"] = "",
        };

    sealed class BrowserApp : CefApp
    {
        readonly BrowserProcess _process = new();

        /// <summary>
        /// Runs again in every renderer and GPU process. Anything added here that should only
        /// apply to the browser process must check <paramref name="processType"/> first.
        /// </summary>
        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            if (!string.IsNullOrEmpty(processType))
            {
                return;
            }

            foreach (var (name, value) in CommandLineArgs)
            {
                if (value.Length == 0)
                {
                    commandLine.AppendSwitch(name);
                }
                else
                {
                    commandLine.AppendSwitch(name, value);
                }
            }

            if (UnpackedExtension.Current is { } extension)
            {
                commandLine.AppendSwitch("load-extension", extension.Folder);
            }
        }

        protected override void OnRegisterCustomSchemes(CefSchemeRegistrar registrar)
        {
            registrar.AddCustomScheme("renvenex", NewTabSchemeOptions);
        }

        protected override CefBrowserProcessHandler GetBrowserProcessHandler() => _process;
    }

    sealed class BrowserProcess : CefBrowserProcessHandler
    {
        protected override void OnScheduleMessagePumpWork(long delayMs) => Schedule(delayMs);
    }
}
