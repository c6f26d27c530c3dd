// Stand-in for Xilium.CefGlue (CEF runtime). No Chromium is here: CefRuntime.IsInitialized is always
// false, and every member that would need Chromium throws NotSupportedException.
using System.Runtime.InteropServices;

namespace Xilium.CefGlue;

public static class CefRuntime
{
    internal static NotSupportedException Missing() => new("O Chromium (CEF) não faz parte desta compilação.");

    public static bool IsInitialized => false;
    /// <summary>
    /// ChromeVersion is an empty string in this stub, while the real runtime reports the loaded
    /// Chromium's version.
    /// </summary>
    public static string ChromeVersion => "";
    public static void Load() => throw Missing();
    public static void Initialize(CefMainArgs args, CefSettings settings, CefApp? application, nint windowsSandboxInfo) => throw Missing();
    public static void DoMessageLoopWork() => throw Missing();
    public static void Shutdown(bool force) => throw Missing();
}

public sealed class CefMainArgs
{
    /// <summary>
    /// The arguments are dropped in this stub, while the real class keeps them to pass on to
    /// Chromium.
    /// </summary>
    public CefMainArgs(string[] args) { }
}

public enum CefLogSeverity { Warning = 4 }

public sealed class CefSettings
{
    public bool NoSandbox { get; set; }
    public bool MultiThreadedMessageLoop { get; set; }
    public bool ExternalMessagePump { get; set; }
    public string? BrowserSubprocessPath { get; set; }
    public string? FrameworkDirPath { get; set; }
    public string? MainBundlePath { get; set; }
    public string? RootCachePath { get; set; }
    public string? CachePath { get; set; }
    public CefLogSeverity LogSeverity { get; set; }
    public string? LogFile { get; set; }
    public string? UserAgentProduct { get; set; }
    public string? Locale { get; set; }
    public string? AcceptLanguageList { get; set; }
    public bool DisableSignalHandlers { get; set; }
}

public sealed class CefRequestContextSettings
{
    public string? CachePath { get; set; }
    public bool PersistSessionCookies { get; set; }
    public string? AcceptLanguageList { get; set; }
}

public sealed class CefBrowserSettings;

[Flags]
public enum CefSchemeOptions { Standard = 1, Local = 2, Secure = 8 }

public sealed class CefCommandLine
{
    public void AppendSwitch(string name) => throw CefRuntime.Missing();
    public void AppendSwitch(string name, string value) => throw CefRuntime.Missing();
}

public sealed class CefSchemeRegistrar
{
    public bool AddCustomScheme(string schemeName, CefSchemeOptions options) => throw CefRuntime.Missing();
}

public abstract class CefApp
{
    protected virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine) { }
    protected virtual void OnRegisterCustomSchemes(CefSchemeRegistrar registrar) { }
    protected virtual CefBrowserProcessHandler? GetBrowserProcessHandler() => null;
}

public abstract class CefBrowserProcessHandler
{
    protected virtual void OnScheduleMessagePumpWork(long delayMs) { }
}

public sealed class CefWindowInfo
{
    public static CefWindowInfo Create() => new();
    public void SetAsChild(nint parentHandle, CefRectangle rect) => throw CefRuntime.Missing();
}

[StructLayout(LayoutKind.Sequential)]
public struct CefRectangle(int x, int y, int width, int height)
{
    public int X = x, Y = y, Width = width, Height = height;
}

[StructLayout(LayoutKind.Sequential)]
public struct CefPoint(int x, int y)
{
    public int X = x, Y = y;
}

/// <summary>Chromium's time: microseconds since 1601-01-01 UTC.</summary>
public readonly struct CefBaseTime(long ticks)
{
    public long Ticks { get; } = ticks;
}
