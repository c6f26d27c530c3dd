using System.Globalization;

namespace RenveNex.Core.Updates;

// Resultado da validação de uma entrada assinada.
// Reason diz por que o estado é Rejected; null nos outros.
public sealed record ReleaseValidation(ReleaseStatus Status, ReleaseEntry? Entry = null, string? Reason = null);

// A decisão sobre o que fazer com uma entrada assinada.
//
// Nada de comparação de strings pelas versões: cada componente conta como número (1.10 > 1.9).
public static class ReleaseCheck
{
    public static ReleaseValidation Validate(string entry, string signature, string channel,
        string platform, Version installed, IEnumerable<string> keys)
    {
        if (!ReleaseSignature.IsValid(entry, signature, keys))
            return new(ReleaseStatus.Rejected, Reason: "assinatura inválida");
        if (ReleaseEntry.FromJson(entry) is not { } release)
            return new(ReleaseStatus.Rejected, Reason: "entrada ilegível");
        if (release.Product != ReleaseEntry.ProductId)
            return new(ReleaseStatus.Rejected, release, "produto " + release.Product);
        if (release.Channel != channel)
            return new(ReleaseStatus.Rejected, release, "canal " + release.Channel + " em vez de " + channel);
        if (release.Platform != platform)
            return new(ReleaseStatus.Rejected, release, "plataforma " + release.Platform + " em vez de " + platform);
        if (ParseVersion(release.Version) is not { } available)
            return new(ReleaseStatus.Rejected, release, "versão " + release.Version);
        if (release.MinimumVersion is not null && ParseVersion(release.MinimumVersion) is null)
            return new(ReleaseStatus.Rejected, release, "versão mínima " + release.MinimumVersion);
        if (!ReleaseEntry.IsSafeFileName(release.File, platform))
            return new(ReleaseStatus.Rejected, release, "ficheiro " + release.File);
        if (release.Size is <= 0 or > ReleaseEntry.MaximumSize)
            return new(ReleaseStatus.Rejected, release, "tamanho " + release.Size.ToString(CultureInfo.InvariantCulture));
        if (release.Sha256 is not { Length: 64 } h || !h.All(Uri.IsHexDigit) || h != h.ToLowerInvariant())
            return new(ReleaseStatus.Rejected, release, "sha256 mal formado");
        return available > Normalise(installed) ? new(ReleaseStatus.Newer, release) : new(ReleaseStatus.UpToDate, release);
    }

    // X.Y.Z, cada componente decimal com 1 a 5 dígitos.
    public static Version? ParseVersion(string? text)
    {
        if (text is null) return null;
        var parts = text.Split('.');
        if (parts.Length != 3) return null;
        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (parts[i].Length is > 5 or 0 || !parts[i].All(char.IsAsciiDigit) ||
                !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new Version(numbers[0], numbers[1], numbers[2]);
    }

    // Compara-se só até ao componente Build; a revisão da versão instalada é ignorada.
    public static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    public static string Text(Version v) => Normalise(v).ToString(3);
}
