using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;

namespace RenveNex.App.Connections.Web;

/// <summary>What the extension's pages call into. It covers the address of the active page,
/// filling it, the login captured there, and opening a tab. Results cross as JSON text. Filling
/// and opening run on the dispatcher.</summary>
public sealed class ExtensionHostBridge
{
    const string NoPage = "Não há nenhuma página aberta onde preencher.";

    ExtensionPageAgent? _page;
    readonly Dispatcher _dispatcher;
    readonly Func<string, bool> _openAddress;

    public ExtensionHostBridge(ExtensionPageAgent? page, Dispatcher dispatcher,
                               Func<string, bool> openAddress)
    {
        _page        = page;
        _dispatcher  = dispatcher;
        _openAddress = openAddress;
    }

    /// <summary>The name the bridge object is bound under in the extension's popups.</summary>
    public const string ObjectName = "renvenex";

    /// <summary>A fresh name for one popup's bridge object.</summary>
    public static string NextObjectName() =>
        ObjectName + Interlocked.Increment(ref _opened).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The counter is shared by all bridges, so the first name is "renvenex1". Interlocked keeps
    /// names unique across threads.
    /// </summary>
    static long _opened;

    /// <summary>The popup address with <c>renvenex=<i>name</i></c> appended.</summary>
    public static string PopupAddress(string popupUrl, string objectName) =>
        popupUrl + (popupUrl.Contains('?') ? '&' : '?')
        + $"{ObjectName}={Uri.EscapeDataString(objectName)}";

    /// <summary>Where an address the extension opens goes. The extension's own pages open as a
    /// popup. Web addresses open in the quick tab. Anything else is refused.</summary>
    public static ExtensionOpenTarget TargetOf(string url, string extensionId)
    {
        // The trailing slash stops an extension whose id merely starts with this id from matching.
        // Case is ignored.
        if (url.StartsWith("chrome-extension://" + extensionId + "/", StringComparison.OrdinalIgnoreCase))
            return ExtensionOpenTarget.Popup;
        // Any address that HostOf finds no host in is refused.
        return SiteAddress.HostOf(url) is null ? ExtensionOpenTarget.Refused : ExtensionOpenTarget.QuickTab;
    }

    public string? ActivePage()
    {
        var url = _page?.CurrentUrl;
        // Returns null, not JSON, when there is no page or the page has no address.
        return url is null ? null : JsonSerializer.Serialize(new Reply<string>(url));
    }

    public Task<string?> Fill(string host, string origin, string source,
                          string username, string password)
    {
        // Without a page the extension still gets a not-filled outcome with a reason to show, not
        // null.
        if (_page is null)
            return Task.FromResult<string?>(new FillOutcome(false, false, NoPage).ToJson());
        // InvokeAsync gives a task of a task. Unwrap makes the caller wait for the fill to finish,
        // not just for it to start.
        return _dispatcher.InvokeAsync(() => _page.FillAsync(host, origin, source, username, password)).Task.Unwrap();
    }

    /// <summary>The captured login as JSON, or null when none is waiting.</summary>
    public string? TakeCapture() =>
        _page?.TakeCapture()?.ToJson();

    /// <summary>
    /// The open callback runs on the dispatcher thread. Its true or false is passed back.
    /// </summary>
    public Task<bool> OpenTab(string url) =>
        _dispatcher.InvokeAsync(() => _openAddress(url)).Task;
}
