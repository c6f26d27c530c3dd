using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// O instalador já baixado, pronto para entrar em execução.
/// </summary>
/// <param name="Installer">Caminho do pacote.</param>
/// <param name="Session">Sessão de usuário.</param>
/// <param name="ClientPid">PID do processo cliente.</param>
internal sealed record PreparedInstallation(ReleaseEntry Entry, string Installer, int Session, int ClientPid);
