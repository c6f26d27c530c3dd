/*
 * Keeps Google cookies across browser contexts: Restore writes each cookie in
 * GoogleConsentKeeper.Kept into a CEF request context under the google.com URL, and CaptureAsync
 * reads that URL's cookies back and passes them to GoogleConsentKeeper.Remember on the UI thread.
 * CookieData and CefCookie are converted field by field, with expiry moved between CEF's
 * microsecond count and .NET FileTime ticks. Both operations swallow every exception, so a failed
 * copy changes nothing.
 */
using Avalonia.Threading;
using RenveNex.Core.Web;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

public static class GoogleConsentCookies
{
    public static void Restore(CefRequestContext context)
    {
        var kept = GoogleConsentKeeper.Kept;
        if (kept.Count == 0) return;

        try
        {
            var manager = context.GetCookieManager(null);
            foreach (var cookie in kept)
                manager.SetCookie("https://www.google.com/", ToCef(cookie), null);
        }
        catch (Exception)
        {
        }
    }

    public static async Task CaptureAsync(CefRequestContext context)
    {
        try
        {
            var visitor = new Visitor();
            if (!context.GetCookieManager(null).VisitUrlCookies("https://www.google.com/", true, visitor))
                return;

            // Waits at most five seconds; on timeout WaitAsync throws and the catch below drops
            // the capture.
            var cookies = await visitor.Done.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Remember runs on the UI thread, not on the CEF thread that completed the visit.
            Dispatcher.UIThread.Post(() => GoogleConsentKeeper.Remember(cookies));
        }
        catch (Exception)
        {
        }
    }

    public static CookieData FromCef(CefCookie cookie)
    {
        return new CookieData(
            cookie.Name,
            cookie.Value,
            cookie.Domain,
            cookie.Path,
            cookie.Expires is { } time ? FromBaseTime(time) : null,
            cookie.Secure,
            cookie.HttpOnly,
            cookie.SameSite.ToString());
    }

    public static CefCookie ToCef(CookieData cookie)
    {
        return new CefCookie
        {
            Name = cookie.Name,
            Value = cookie.Value,
            Domain = cookie.Domain,
            Path = cookie.Path,
            Expires = cookie.Expires is { } time ? ToBaseTime(time) : null,
            Secure = cookie.Secure,
            HttpOnly = cookie.HttpOnly,
            SameSite = Enum.TryParse(cookie.SameSite, out CefCookieSameSite value)
                ? value
                : CefCookieSameSite.Unspecified,
        };
    }

    // CEF marca o timestamp do Chromium (fração de 1601.01.01); a ponte usa o do FileTime.
    public static DateTimeOffset FromBaseTime(CefBaseTime time)
        => new(DateTime.FromFileTimeUtc(time.Ticks * TimeSpan.TicksPerMicrosecond));

    /// <summary>
    /// Integer division truncates: 15 FileTime ticks (1.5 microseconds) become 1 microsecond, so a
    /// round trip can lose sub-microsecond detail.
    /// </summary>
    public static CefBaseTime ToBaseTime(DateTimeOffset time)
        => new(time.UtcDateTime.ToFileTimeUtc() / TimeSpan.TicksPerMicrosecond);

    private sealed class Visitor : CefCookieVisitor
    {
        private readonly List<CookieData> _cookies = new();

        /// <summary>
        /// RunContinuationsAsynchronously keeps the code awaiting in CaptureAsync from running
        /// inline inside Visit on the CEF thread.
        /// </summary>
        public TaskCompletionSource<IReadOnlyList<CookieData>> Done { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override bool Visit(CefCookie cookie, int count, int total, out bool delete)
        {
            delete = false;
            _cookies.Add(FromCef(cookie));
            // count is zero-based, so with total 3 the result is set on count 2, the last cookie.
            if (count + 1 >= total)
                Done.TrySetResult(_cookies);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // A lista pode não ter todos os cookies quando o visitante falha no meio.
            Done.TrySetResult(_cookies);
            base.Dispose(disposing);
        }
    }
}
