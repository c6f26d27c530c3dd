using RenveNex.Core.Model;

namespace RenveNex.Core.Web;

/// <summary>
/// As regras de destino de uma ligação à web, prontas a consultar: um anfitrião exacto ganha a
/// <c>*.site.pt</c> (que só apanha os subdomínios), e esta ganha a <c>*</c>. Só contam as ativas.
/// </summary>
public sealed class HostOverrideSet
{
    private readonly List<HostOverride> _rules;

    public HostOverrideSet(IEnumerable<HostOverride> rules)
        => _rules = rules.Where(rule => rule.Enabled).ToList();

    /// <summary>Para onde vai <paramref name="host"/>; <c>null</c> quando nenhuma regra o leva (DNS).</summary>
    public ResolvedEndpoint? Resolve(string host, int port)
    {
        host = host.Trim().TrimEnd('.');
        var rule = _rules.FirstOrDefault(r => string.Equals(r.Pattern.Trim(), host, StringComparison.OrdinalIgnoreCase))
            ?? _rules.Where(r => r.Pattern.Trim().StartsWith("*.", StringComparison.Ordinal)
                                 && host.EndsWith(r.Pattern.Trim()[1..], StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(r => r.Pattern.Trim().Length)
                     .FirstOrDefault()
            ?? _rules.FirstOrDefault(r => r.Pattern.Trim() == "*");
        return rule is null ? null : new ResolvedEndpoint(rule.Target.Trim(), rule.Port ?? port, rule);
    }

    /// <summary>O que está mal na regra, para o editor mostrar; <c>null</c> quando está boa.</summary>
    public static string? Validate(HostOverride rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Pattern)) return "Indique o anfitrião da regra.";
        if (string.IsNullOrWhiteSpace(rule.Target)) return "Indique o destino da regra.";
        if (rule.Port is < 1 or > 65535) return "Porta inválida: entre 1 e 65535.";
        return null;
    }
}
