using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>What the fill sends back to the extension's popup.</summary>
/// <remarks>A failure says why, because the popup is the only place that can.</remarks>
public sealed record FillOutcome(bool Filled, bool Partial, string? Reason)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static FillOutcome? Parse(string? json)
    {
        try
        {
            return json is null ? null : JsonSerializer.Deserialize<FillOutcome>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
