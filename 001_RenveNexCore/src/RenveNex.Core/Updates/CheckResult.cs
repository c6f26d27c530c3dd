namespace RenveNex.Core.Updates;

/// <summary>
/// O que uma verificação achou. <see cref="Reason"/> diz porquê, quando não há ligação ou a
/// oferta foi recusada.
/// </summary>
public sealed record CheckResult(CheckStatus Status, ReleaseEntry? Entry, string? Reason);
