namespace RenveNex.Desktop.Connections.Web;

/// <summary>A captured login, held for a short while until it is taken.</summary>
public sealed class CaptureHold(TimeProvider clock)
{
    /// <summary>Long enough to leave the page after a login.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private CapturedLogin? _login;
    private DateTimeOffset _capturedAt;
    private string? _filledHost;
    private DateTimeOffset _filledAt;

    /// <summary>Remembers the host that was just filled, so its echo is not taken for a new capture.</summary>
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
            // Our own fill echoes back from the same host; it is not a new capture.
            if (_filledHost is not null && now - _filledAt <= Lifetime && _filledHost == SiteAddress.HostOf(login.Origin))
            {
                _filledHost = null;
                return;
            }
            _login = login;
            _capturedAt = now;
        }
    }

    public CapturedLogin? Take()
    {
        lock (_gate)
        {
            var login = _login;
            _login = null;
            return login is not null && clock.GetUtcNow() - _capturedAt <= Lifetime ? login : null;
        }
    }
}
