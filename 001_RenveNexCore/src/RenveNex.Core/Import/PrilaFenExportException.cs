namespace RenveNex.Core.Import;

/// <summary>Uma exportação que não se conseguiu ler, com o motivo em <see cref="Failure"/>.</summary>
public sealed class PrilaFenExportException(PrilaFenExportFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public PrilaFenExportFailure Failure { get; } = failure;
}
