using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Services;

/// <summary>
/// Uma credencial escolhida para preencher: a senha num buffer cifrado e os
/// campos do registo de onde veio, para sugerir host e utilizador ao ligar.
/// </summary>
public sealed record PickedPassword(
    ProtectedSecret Password,
    string? PlainPassword,
    string RecordTitle,
    string Username,
    string Host,
    int? Port,
    string Origin);
