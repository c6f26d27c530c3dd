using RenveNex.Core.Model;

namespace RenveNex.Core.Web;

/// <summary>As regras de destino de uma ligação, copiadas e comparadas regra a regra.</summary>
public static class HostRules
{
    /// <summary>Cópia independente: mexer nela não muda as regras da ligação.</summary>
    public static List<HostOverride> Copy(IEnumerable<HostOverride> rules)
        => rules.Select(rule => new HostOverride
        {
            Pattern = rule.Pattern, Target = rule.Target, Port = rule.Port, Enabled = rule.Enabled,
        }).ToList();

    /// <summary>As mesmas regras, pela mesma ordem.</summary>
    public static bool Same(IReadOnlyList<HostOverride> a, IReadOnlyList<HostOverride> b)
        => a.Count == b.Count && a.Zip(b).All(pair =>
            pair.First.Pattern == pair.Second.Pattern && pair.First.Target == pair.Second.Target
            && pair.First.Port == pair.Second.Port && pair.First.Enabled == pair.Second.Enabled);
}
