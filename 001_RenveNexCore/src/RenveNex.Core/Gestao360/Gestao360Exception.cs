namespace RenveNex.Core.Gestao360;

/// <summary>Uma chamada ao Gestão 360 que falhou, com o motivo em <see cref="Failure"/>.</summary>
public sealed class Gestao360Exception(Gestao360Failure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public Gestao360Failure Failure { get; } = failure;
}
