/*
 * Represents a signed update-channel entry, its JSON round-trip with web defaults, and the checks
 * ReleaseCheck.Validate applies to it. FromJson turns blank or malformed text into null instead of
 * throwing, IsMandatoryFor compares against an optional minimum version, and IsSafeFileName limits
 * installer names to a pattern plus the platform's extension.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RenveNex.Core.Updates;

// Uma entrada assinada do canal de atualizações: produto, canal, plataforma, versão, ficheiro do
// instalador, tamanho e hash.
public sealed partial record ReleaseEntry(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("notes")] IReadOnlyList<string> Notes,
    [property: JsonPropertyName("published")] DateTimeOffset Published,
    [property: JsonPropertyName("minimumVersion")] string? MinimumVersion = null)
{
    public const string ProductId = "cymenex-connect";
    // Tamanho máximo aceite para um instalador.
    public const long MaximumSize = 2_147_483_648;

    // Opções Web; os nomes das propriedades vêm explícitos nos atributos.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static ReleaseEntry? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ReleaseEntry>(json, Json); }
        catch (JsonException) { return null; }
    }

    public bool IsMandatoryFor(Version installed) =>
        ReleaseCheck.ParseVersion(MinimumVersion) is { } minimum &&
        ReleaseCheck.Normalise(installed) < minimum;

    /// <summary>
    /// One leading letter or digit, then up to 150 name characters, ending in lowercase .msi or
    /// .pkg.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._-]{0,150}\.(msi|pkg)$")]
    private static partial Regex FileNamePattern();

    public static bool IsSafeFileName(string? file, string? platform = null)
    {
        if (file is null || file.Contains("..", StringComparison.Ordinal) ||
            !FileNamePattern().IsMatch(file))
            return false;
        // An unknown platform falls back to a NUL suffix that the pattern never allows, so the
        // name is refused.
        return platform is null || file.EndsWith(Platforms.InstallerExtension(platform) ?? "\0",
            StringComparison.OrdinalIgnoreCase);
    }
}
