using System.Globalization;
using System.Text.Json;
using Avalonia.Threading;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>What an extension's pages and popup reach the desktop through.</summary>
/// <remarks>The active page, the fill, the capture, and a new tab.</remarks>
public sealed class ExtensionHostBridge(
    IExtensionPage? page,
    Dispatcher dispatcher,
    Func<string, bool> openAddress)
{
    /// <summary>The name the popup page finds the bridge under on its window.</summary>
    public const string ObjectName = "renvenex";

    private const string NoPage = "Não há nenhuma página aberta onde preencher.";
    private static long _opened;

    /// <summary>The window a popup is cast into, and so the object its script finds.</summary>
    /// <remarks>A single object would be shared by every popup, and Chromium keeps one view
    /// connected -- so a second popup would end up talking to whichever opened last. Each opening
    /// gets its own name, and targets it by that in every message it sends.</remarks>
    public static string NextObjectName() => ObjectName + Interlocked.Increment(ref _opened).ToString(CultureInfo.InvariantCulture);

    /// <summary>The popup's page, addressed to the object it will be looked up on.</summary>
    public static string PopupAddress(string popupUrl, string objectName)
    {
        var separator = popupUrl.Contains('?') ? '&' : '?';
        return $"{popupUrl}{separator}{ObjectName}={Uri.EscapeDataString(objectName)}";
    }

    /// <summary>Where an address opens.</summary>
    /// <remarks>
    /// One of the extension's own pages becomes a popup of its own. Any other web address opens
    /// in a tab of the application; anything else is refused.
    /// </remarks>
    public static ExtensionOpenTarget TargetOf(string url, string extensionId)
    {
        if (url.StartsWith("chrome-extension://" + extensionId + "/", StringComparison.OrdinalIgnoreCase))
            return ExtensionOpenTarget.Popup;
        return SiteAddress.HostOf(url) is null ? ExtensionOpenTarget.Refused : ExtensionOpenTarget.QuickTab;
    }

    /// <summary>The address of the open page, or null when there is none.</summary>
    public string? ActivePage()
    {
        var url = page?.CurrentUrl;
        return url is null ? null : JsonSerializer.Serialize(new { url });
    }

    public Task<string> Fill(string host, string origin, string source, string username, string password)
    {
        if (page is null)
            return Task.FromResult(new FillOutcome(false, false, NoPage).ToJson());
        return dispatcher.InvokeAsync(() => page.FillAsync(host, origin, source, username, password));
    }

    public string? TakeCapture() => page?.TakeCapture()?.ToJson();

    public Task<bool> OpenTab(string url) => dispatcher.InvokeAsync(() => openAddress(url)).GetTask();
}
