using RenveNex.Core.Web;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>Google's consent cookies, saved so one answer holds for every session.</summary>
/// <remarks>What gets stored is the allow-list's business; this is only when it is looked at and
/// where it lives.</remarks>
public static class GoogleConsentKeeper
{
    private static AppSettings? _settings;
    private static IReadOnlyList<CookieData> _kept = [];

    /// <summary>What seeds the next profile.</summary>
    public static IReadOnlyList<CookieData> Kept => _kept;

    /// <summary>Reads what is stored -- once, for the settings it will write back to.</summary>
    public static void Use(AppSettings settings)
    {
        if (ReferenceEquals(_settings, settings))
            return;
        _settings = settings;
        _kept = GoogleConsent.Keep(settings.GoogleConsent ?? [], DateTimeOffset.UtcNow);
        settings.GoogleConsent = _kept.ToList();
    }

    /// <summary>Takes what a stored profile holds and saves it where every session can use it.</summary>
    public static void Remember(IEnumerable<CookieData> cookies)
    {
        var kept = GoogleConsent.Keep(cookies, DateTimeOffset.UtcNow);
        if (kept.Count == 0 || kept.SequenceEqual(_kept) || _settings is null)
            return;
        _kept = kept;
        _settings.GoogleConsent = kept.ToList();
        _settings.Save();
    }
}
