namespace RenveNex.App.Connections.Web;

/// <summary>A captured login waiting to be put up for saving.</summary>
/// <remarks><see cref="Filled"/> names the site the extension just filled. The next login
/// captured there is passed over. A login captured on another site within the same time is
/// still taken.</remarks>
public sealed class CaptureHold(TimeProvider clock)
{
    /// <summary>How long a fill passes over the next capture on its site, and how long a
    /// captured login stays available to <see cref="Take"/>.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    readonly object _gate = new();
    CapturedLogin? _login;
    DateTimeOffset _capturedAt;
    string? _filledHost;
    DateTimeOffset _filledAt;

    /// <summary>Remember that the extension just filled this host.</summary>
    public void Filled(string host)
    {
        lock (_gate)
        {
            _filledHost = host;
            _filledAt = clock.GetUtcNow();
        }
    }

    public void Offer(CapturedLogin login)
    {
        lock (_gate)
        {
            var now = clock.GetUtcNow();
            // A fill passes over a capture only within Lifetime and only when its host matches the
            // host taken from the login's Origin, not from login.Host. An older fill mark stays
            // set but no longer counts.
            if (_filledHost is not null && now - _filledAt <= Lifetime
                && _filledHost == SiteAddress.HostOf(login.Origin))
            {
                _filledHost = null;   // only the one capture is passed over; the next login counts
                return;
            }
            // Only one login is held, so a newer capture replaces one still waiting.
            _login = login;
            _capturedAt = now;
        }
    }

    public CapturedLogin? Take()
    {
        lock (_gate)
        {
            var login = _login;
            // The slot is cleared even when the login has expired. A login captured at 0:00 and
            // taken at 2:01 is dropped and gives null.
            _login = null;
            return login is not null && clock.GetUtcNow() - _capturedAt <= Lifetime ? login : null;
        }
    }
}
