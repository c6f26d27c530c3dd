namespace RenveNex.Core.Gestao360;

/// <summary>
/// Conta do usuário logado no Gestao360: token, nome de usuário, grupo e entidade.
/// </summary>
public sealed record Gestao360Account(string Token, string Username, int GroupId, int EntityId);
