using System.Text.Json;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>What the injected helper reads of a login form, through the message router.</summary>
public sealed record CapturedLogin(
    string Origin,
    string Host,
    string Username,
    string Password,
    string Title)
{
    // The page writes it; nothing here runs until the payload reads as our shape.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static CapturedLogin? Parse(string? payload)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<CapturedLogin>(payload ?? "", Json);
            return parsed is { Origin.Length: > 0, Host.Length: > 0, Password.Length: > 0, Username: not null, Title: not null }
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The shape the injected helper reads back in <see cref="WebConnectionPage"/>.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Leaves the password out.</summary>
    public override string ToString() => $"CapturedLogin {{ Host = {Host}, Username = {Username} }}";
}
