namespace RenveNex.Core.Gestao360;

/// <summary>
/// Resumo de um registro do cofre, usado em listagens.
/// Indica apenas se há senha ou notas, sem guardar o conteúdo delas.
/// </summary>
public sealed record VaultRecord(
    int Id,
    string Titulo,
    string Name,
    string? Url,
    bool HasPassword,
    bool HasNotas,
    int IdToolsSafe,
    string Trail);
