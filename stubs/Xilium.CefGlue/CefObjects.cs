// Stand-in for Xilium.CefGlue (CEF runtime). These objects only ever come from a running Chromium,
// which is not here: none can be had (the factories throw NotSupportedException), and every member
// throws NotSupportedException.
using System.Collections.Specialized;

namespace Xilium.CefGlue;

public sealed class CefBrowser
{
    private CefBrowser() { }
    public int Identifier => throw CefRuntime.Missing();
    public bool CanGoBack => throw CefRuntime.Missing();
    public bool CanGoForward => throw CefRuntime.Missing();
    public CefBrowserHost GetHost() => throw CefRuntime.Missing();
    public CefFrame GetMainFrame() => throw CefRuntime.Missing();
    public void GoBack() => throw CefRuntime.Missing();
    public void GoForward() => throw CefRuntime.Missing();
    public void Reload() => throw CefRuntime.Missing();
    public void ReloadIgnoreCache() => throw CefRuntime.Missing();
}

public sealed class CefBrowserHost
{
    private CefBrowserHost() { }
    public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings,
        string url = "", CefDictionaryValue? extraInfo = null, CefRequestContext? requestContext = null)
        => throw CefRuntime.Missing();
    public void CloseBrowser(bool forceClose = false) => throw CefRuntime.Missing();
    public CefRequestContext GetRequestContext() => throw CefRuntime.Missing();
    public nint GetWindowHandle() => throw CefRuntime.Missing();
    public void SetFocus(bool focus) => throw CefRuntime.Missing();
    public void ShowDevTools(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, CefPoint inspectElementAt)
        => throw CefRuntime.Missing();
    public bool SendDevToolsMessage(string message) => throw CefRuntime.Missing();
    public CefRegistration AddDevToolsMessageObserver(CefDevToolsMessageObserver observer) => throw CefRuntime.Missing();
}

public sealed class CefFrame
{
    private CefFrame() { }
    public bool IsMain => throw CefRuntime.Missing();
    public string Url => throw CefRuntime.Missing();
    public void LoadUrl(string url) => throw CefRuntime.Missing();
    public void ExecuteJavaScript(string code, string url, int line) => throw CefRuntime.Missing();
}

public sealed class CefRequest
{
    private CefRequest() { }
    public static CefRequest Create() => throw CefRuntime.Missing();
    public string Url { get => throw CefRuntime.Missing(); set => throw CefRuntime.Missing(); }
    public string Method { get => throw CefRuntime.Missing(); set => throw CefRuntime.Missing(); }
    public CefResourceType ResourceType => throw CefRuntime.Missing();
    public NameValueCollection GetHeaderMap() => throw CefRuntime.Missing();
    public void SetHeaderMap(NameValueCollection headers) => throw CefRuntime.Missing();
}

public sealed class CefResponse
{
    private CefResponse() { }
    public int Status { get => throw CefRuntime.Missing(); set => throw CefRuntime.Missing(); }
    public string StatusText { get => throw CefRuntime.Missing(); set => throw CefRuntime.Missing(); }
    public string MimeType { get => throw CefRuntime.Missing(); set => throw CefRuntime.Missing(); }
    public string Charset { get => throw CefRuntime.Missing(); set => throw CefRuntime.Missing(); }
    public string? GetHeaderByName(string name) => throw CefRuntime.Missing();
}

public sealed class CefRequestContext : IDisposable
{
    private CefRequestContext() { }
    public static CefRequestContext CreateContext(CefRequestContextSettings settings, CefRequestContextHandler? handler)
        => throw CefRuntime.Missing();
    public void CloseAllConnections(CefCompletionCallback? callback) => throw CefRuntime.Missing();
    public bool SetPreference(string name, CefValue? value, out string error) => throw CefRuntime.Missing();
    public CefValue? GetPreference(string name) => throw CefRuntime.Missing();
    public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory? factory)
        => throw CefRuntime.Missing();
    public CefCookieManager GetCookieManager(CefCompletionCallback? callback) => throw CefRuntime.Missing();
    /// <summary>
    /// Dispose does nothing here and, unlike the other members, does not throw; in CefGlue it
    /// releases the native CEF reference the object holds. CefRegistration and
    /// CefBeforeDownloadCallback behave the same way.
    /// </summary>
    public void Dispose() { }
}

public sealed class CefCookieManager
{
    private CefCookieManager() { }
    public bool SetCookie(string url, CefCookie cookie, CefSetCookieCallback? callback) => throw CefRuntime.Missing();
    public bool VisitUrlCookies(string url, bool includeHttpOnly, CefCookieVisitor visitor) => throw CefRuntime.Missing();
}

public sealed class CefUrlRequest
{
    private CefUrlRequest() { }
    public static CefUrlRequest Create(CefRequest request, CefUrlRequestClient client, CefRequestContext? requestContext)
        => throw CefRuntime.Missing();
    public CefUrlRequestStatus RequestStatus => throw CefRuntime.Missing();
    public CefResponse? GetResponse() => throw CefRuntime.Missing();
}

public sealed class CefValue
{
    private CefValue() { }
    public static CefValue Create() => throw CefRuntime.Missing();
    public bool SetBool(bool value) => throw CefRuntime.Missing();
    public bool SetInt(int value) => throw CefRuntime.Missing();
    public bool SetString(string value) => throw CefRuntime.Missing();
    public bool SetDictionary(CefDictionaryValue value) => throw CefRuntime.Missing();
    public CefValueType GetValueType() => throw CefRuntime.Missing();
    public bool GetBool() => throw CefRuntime.Missing();
}

public sealed class CefDictionaryValue
{
    private CefDictionaryValue() { }
    public static CefDictionaryValue Create() => throw CefRuntime.Missing();
    public bool SetString(string key, string value) => throw CefRuntime.Missing();
}

public sealed class CefRegistration : IDisposable
{
    private CefRegistration() { }
    public void Dispose() { }
}

public sealed class CefSslInfo { private CefSslInfo() { } }
public sealed class CefDownloadItem { private CefDownloadItem() { } }

/// <summary>
/// CEF's callback also has Cancel, which this stub does not define.
/// </summary>
public sealed class CefCallback
{
    private CefCallback() { }
    public void Continue() => throw CefRuntime.Missing();
}

public sealed class CefBeforeDownloadCallback : IDisposable
{
    private CefBeforeDownloadCallback() { }
    public void Continue(string downloadPath, bool showDialog) => throw CefRuntime.Missing();
    public void Dispose() { }
}

public sealed class CefResourceSkipCallback { private CefResourceSkipCallback() { } }
public sealed class CefResourceReadCallback { private CefResourceReadCallback() { } }

/// <summary>
/// A plain settable object here. CEF's cookie also carries creation time, last access time and
/// priority, none of which this stub has.
/// </summary>
public sealed class CefCookie
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string? Domain { get; set; }
    public string? Path { get; set; }
    public bool Secure { get; set; }
    public bool HttpOnly { get; set; }
    public CefBaseTime? Expires { get; set; }
    public CefCookieSameSite SameSite { get; set; }
}

public sealed class CefKeyEvent
{
    public CefKeyEventType EventType { get; set; }
    public CefEventFlags Modifiers { get; set; }
    public int WindowsKeyCode { get; set; }
    public bool FocusOnEditableField { get; set; }
}

/// <summary>
/// Defines only the first of CEF's key event types; KeyDown, KeyUp and Char are not defined here.
/// </summary>
public enum CefKeyEventType { RawKeyDown }

[Flags]
public enum CefEventFlags { None = 0, ShiftDown = 1 << 1, ControlDown = 1 << 2, AltDown = 1 << 3, CommandDown = 1 << 7 }

public enum CefValueType { Bool = 2 }

public enum CefCookieSameSite { Unspecified }

/// <summary>
/// CEF also has ContinueAsync, which this stub omits; Cancel and Continue keep CEF's values 0 and
/// 1.
/// </summary>
public enum CefReturnValue { Cancel, Continue }

public enum CefUrlRequestStatus { Success = 1 }

public enum CefWindowOpenDisposition { Unknown }

public enum CefResourceType { MainFrame = 0, Prefetch = 11, ServiceWorker = 15 }

/// <summary>Chromium's net error codes: the one the program names; the rest arrive as numbers.</summary>
public enum CefErrorCode { Aborted = -3 }
