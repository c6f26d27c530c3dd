using System.Text.Json;

namespace RenveNex.Core.Updates;

/// <summary>
/// O documento que a janela de novidades lê, no mesmo canal HTTPS do instalador. Ele é uma
/// informação a mais, e por isso a leitura não tem escape: se a assinatura não bate nas chaves do
/// executável, a janela não mostra nada. Campo sem assinatura não é campo verdadeiro, e este
/// documento é lido a cada vez que a janela abre.
/// </summary>
public sealed record ReleaseHistoryDocument(
    string Product,
    string Channel,
    IReadOnlyList<HistoryRelease> Releases)
{
    public static ReleaseHistoryDocument Empty(string channel)
        => new(ReleaseEntry.ProductId, channel, []);

    public string ToJson() => JsonSerializer.Serialize(this, ReleaseEntry.Json);

    public static ReleaseHistoryDocument? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ReleaseHistoryDocument>(json, ReleaseEntry.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// O documento com <paramref name="release"/> anexado, a mais nova primeiro. Ordenado pelo
    /// número e não pela data, porque a história serve a quem já está numa versão antiga e
    /// pergunta o que passou depois dela. Uma versão de mesmo número é substituída.
    /// </summary>
    public ReleaseHistoryDocument With(HistoryRelease release)
    {
        // Removing the same number before appending makes a republished version replace its entry.
        // The sort is stable, so unreadable numbers, all tied at 0.0.0, keep their relative order.
        var kept = Releases.Where(r => r.Version != release.Version).Append(release)
            .OrderByDescending(r => ReleaseCheck.ParseVersion(r.Version) ?? new Version(0, 0, 0));
        return this with { Releases = [.. kept] };
    }

    /// <summary>
    /// A leitura do documento depois de verificada. Verificar sobre os bytes recebidos e só então
    /// ler, porque ler antes assinaria a interpretação, e não o que chegou.
    /// </summary>
    public static ReleaseHistoryDocument? Verified(
        string text, string? signature, string channel, IEnumerable<string> keys)
    {
        // The signature is checked first, over the raw text. Parsing happens only for bytes that
        // already verified.
        if (!ReleaseSignature.IsValid(text, signature, keys) || FromJson(text) is not { } history)
            return null;

        // A valid signature is not enough. A document signed for another product or channel is
        // refused, and Releases can still be null when the JSON holds an explicit null.
        return history.Product == ReleaseEntry.ProductId && history.Channel == channel && history.Releases is not null
            ? history
            : null;
    }
}

/// <summary>
/// Uma versão como o canal dela é, e só a publicada.
///
/// <para>
/// <see cref="Version"/> é o número puro, sem <c>+commit</c>. Um número que não se lê ordena
/// como 0.0.0. A data é de quando o canal publicou.
/// </para>
/// </summary>
public sealed record HistoryRelease(
    string Version,
    DateTimeOffset Published,
    IReadOnlyList<string> Notes,
    bool Mandatory = false);
