using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenveNex.App.Connections.Web;

/// <summary>What the page's fill function answers about a fill. <c>Filled</c> and
/// <c>Partial</c> tell how much of the form was filled. <c>Reason</c> is what to show
/// otherwise.</summary>
public sealed record FillOutcome(bool Filled, bool Partial, string? Reason)
{
    /// <summary>
    /// Null Reason is left out when writing, so a full fill becomes
    /// {"filled":true,"partial":false}. Web defaults give camelCase names and case-insensitive
    /// reading.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static FillOutcome? Parse(string? json)
    {
        // Null input, malformed JSON and the literal null all give null.
        if (json is null) return null;
        try { return JsonSerializer.Deserialize<FillOutcome>(json, Json); }
        catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
