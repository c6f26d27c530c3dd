namespace RenveNex.Core.Updates;

/// <summary>
/// Como acabou a última instalação: a versão pedida, se ficou instalada e o código com que o
/// instalador terminou.
/// </summary>
public sealed record InstallResult(string Version, bool Installed, int? Code = null);
