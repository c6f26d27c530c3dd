namespace RenveNex.Core.Model;

/// <summary>Uma utilidade: um comando guardado no cofre, que se envia a um terminal.</summary>
public sealed class Snippet
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>Grupo onde a utilidade aparece; em branco, nenhum.</summary>
    public string Group { get; set; } = "";

    public string Command { get; set; } = "";
}
