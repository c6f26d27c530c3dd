namespace RenveNex.Core.Updates;

/// <summary>
/// Onde o Connect procura as versões, e as chaves com que elas têm de vir assinadas.
/// </summary>
/// <remarks>
/// Nem o endereço verdadeiro nem as chaves vêm nas fontes: o endereço é um nome reservado que
/// nunca resolve (<c>.invalid</c>) e a lista de chaves está vazia, logo toda a oferta é recusada
/// até o dono as pôr aqui. Um endereço nas definições (<c>UpdateFeed</c>) aponta para outro
/// servidor.
/// </remarks>
public static class UpdateFeed
{
    public static readonly Uri PublicBase = new("https://atualizacoes.cymenex.invalid/connect/");

    /// <summary>As chaves públicas SPKI (Base64) das versões publicadas.</summary>
    public static readonly IReadOnlyList<string> ReleaseKeys = [];

    /// <summary>O <c>latest.json</c> de um canal e plataforma: a entrada e a sua assinatura.</summary>
    public static Uri Latest(Uri feed, string channel, string platform) => In(feed, $"{channel}/{platform}/latest.json");

    /// <summary>O instalador que uma entrada nomeia, ao lado do seu <c>latest.json</c>.</summary>
    public static Uri Installer(Uri feed, string channel, string platform, string file) =>
        In(feed, $"{channel}/{platform}/{Uri.EscapeDataString(file)}");

    /// <summary>O histórico do canal; a assinatura vem em <c>historico.json.sig</c>.</summary>
    public static Uri History(Uri feed, string channel) => In(feed, $"{channel}/historico.json");

    private static Uri In(Uri feed, string relative) => new(feed.AbsoluteUri.TrimEnd('/') + "/" + relative);
}
