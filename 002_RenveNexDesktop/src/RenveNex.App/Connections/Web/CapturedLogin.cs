using System.Text.Json;

namespace RenveNex.App.Connections.Web;

/// <summary>A login that a page's sign-in form submitted, as the capture script reports it.
/// <c>Origin</c> is the page's origin.</summary>
public sealed record CapturedLogin(string Origin, string Host, string Username, string Password, string Title)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static CapturedLogin? Parse(string payload)
    {
        try
        {
            // A null payload becomes empty text. Parsing that throws JsonException, so the method
            // returns null instead of throwing.
            var login = JsonSerializer.Deserialize<CapturedLogin>(payload ?? "", Json);
            // Origin, Host and Password must be non-empty. Username and Title may be empty but
            // must be present. Anything else is refused like malformed JSON.
            return login is { Origin.Length: > 0, Host.Length: > 0, Password.Length: > 0, Username: not null, Title: not null }
                ? login
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Leaves the password out.</summary>
    public override string ToString() => $"CapturedLogin {{ Host = {Host}, Username = {Username} }}";
}
