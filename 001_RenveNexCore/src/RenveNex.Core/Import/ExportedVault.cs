using System.Collections.Generic;

using RenveNex.Core.Model;

namespace RenveNex.Core.Import;

/// <summary>Tudo o que estava num ficheiro de exportação, já da forma que os outros leitores usam.</summary>
/// <remarks>
/// Não <c>VaultDocument</c>: o que o leitor não guarda, diz-o. <see cref="Unsupported"/> conta as ligações
/// que não conseguiu ler.
/// </remarks>
public sealed record ExportedVault(
    IReadOnlyList<ConnectionGroup> Groups,
    IReadOnlyList<Connection> Connections,
    int Unsupported = 0)
{
    /// <summary>
    /// Os snippets, fora dos argumentos posicionais para que quem já constrói este registo não tenha de mudar.
    /// </summary>
    public IReadOnlyList<Snippet> Snippets { get; init; } = System.Array.Empty<Snippet>();
}
