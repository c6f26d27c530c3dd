using RenveNex.Core.Model;

namespace RenveNex.Core.Web;

/// <summary>
/// Which host a connection actually goes to, and the rule that chose
/// it.
/// </summary>
public readonly record struct ResolvedEndpoint(
    string Target,
    int Port,
    HostOverride? Rule);
