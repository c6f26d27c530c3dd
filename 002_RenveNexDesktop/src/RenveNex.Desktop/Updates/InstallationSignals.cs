/*
 * Carries whether the update service is there and which version it reports installing.
 */
namespace RenveNex.Desktop.Updates;

internal sealed record InstallationSignals(bool DaemonExists, string? DaemonInstalling);
