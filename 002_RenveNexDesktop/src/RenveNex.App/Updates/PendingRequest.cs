using RenveNex.Core.Updates;
namespace RenveNex.App.Updates;

/// <summary>
/// A situação de uma instalação pedida ao serviço e cujo resultado ainda não
/// chegou.
/// </summary>
/// <param name="Session">A sessão a avisar — a do pedido, não a do utilizador.</param>
/// <param name="Log">
/// O ficheiro de registo da instalação, e só se chegar no registo do resultado;
/// <see langword="null"/> se o resultado desceu sem ele.
/// </param>
internal sealed record PendingRequest(
    string? Version,
    int Session,
    int MsiexecPid,
    DateTime MsiexecStarted,
    string? Log,
    DateTimeOffset When);

/// <summary>Um instalador pronto para a pasta de instaladores do serviço.</summary>
/// <param name="ClientPid">O processo do cliente.</param>
internal sealed record PreparedInstallation(
    ReleaseEntry Entry,
    string Installer,
    int Session,
    int ClientPid);
