/*
 * Checks how HostOverrideSet picks the rule for a host and port, and how Validate words what is
 * wrong with a single rule.
 */
using RenveNex.Core.Model;
using RenveNex.Core.Web;

namespace RenveNex.Tests.Core;

public class HostOverrideSetTests
{
    [Fact]
    public void An_exact_host_beats_a_subdomain_pattern_which_beats_the_catch_all()
    {
        // Rules are listed from widest to narrowest, so the results below come from how specific
        // each rule is and not from list order.
        var set = new HostOverrideSet([
            new HostOverride { Pattern = "*", Target = "10.0.0.9" },
            new HostOverride { Pattern = "*.site.pt", Target = "10.0.0.2", Port = 8443 },
            new HostOverride { Pattern = "app.site.pt", Target = "10.0.0.1" },
            new HostOverride { Pattern = "off.site.pt", Target = "10.0.0.3", Enabled = false },
        ]);

        // The exact rule matches despite the upper-case "APP". It has no port, so the requested
        // 443 is kept.
        Assert.Equal(("10.0.0.1", 443), Endpoint(set.Resolve("APP.site.pt", 443)));
        // The exact rule for off.site.pt is disabled and skipped, so "*.site.pt" wins and its 8443
        // replaces 443.
        Assert.Equal(("10.0.0.2", 8443), Endpoint(set.Resolve("off.site.pt", 443)));
        Assert.Equal(("10.0.0.9", 80), Endpoint(set.Resolve("site.pt", 80)));
        // "*.site.pt" does not cover the bare "site.pt". Without the "*" rule, Resolve gives null.
        Assert.Null(new HostOverrideSet([new HostOverride { Pattern = "*.site.pt", Target = "10.0.0.2" }]).Resolve("site.pt", 80));
    }

    /// <summary>
    /// Unwraps the nullable, so a null result fails the test here.
    /// </summary>
    private static (string, int) Endpoint(ResolvedEndpoint? endpoint) => (endpoint!.Value.Target, endpoint.Value.Port);

    /// <summary>
    /// Each row breaks one field: a blank pattern, an empty target, or a port of 0 or 65536. The
    /// edge port 65535 and a missing port both pass with null.
    /// </summary>
    [Theory]
    [InlineData(" ", "10.0.0.1", null, "Indique o anfitrião da regra.")]
    [InlineData("*.site.pt", "", null, "Indique o destino da regra.")]
    [InlineData("*.site.pt", "10.0.0.1", 0, "Porta inválida: entre 1 e 65535.")]
    [InlineData("*.site.pt", "10.0.0.1", 65536, "Porta inválida: entre 1 e 65535.")]
    [InlineData("*.site.pt", "10.0.0.1", 65535, null)]
    [InlineData("app.site.pt", "10.0.0.1", null, null)]
    public void Validate_names_what_is_wrong_with_a_rule(string pattern, string target, int? port, string? message)
    {
        Assert.Equal(message, HostOverrideSet.Validate(new HostOverride { Pattern = pattern, Target = target, Port = port }));
    }
}
