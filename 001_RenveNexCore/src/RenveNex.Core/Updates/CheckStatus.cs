namespace RenveNex.Core.Updates;

#region UpdateCheckResult

/// <summary>
/// Resultado da verificação de atualização.
/// </summary>
public enum CheckStatus
{
    /// <summary>
    /// UpToDate is zero, so an unset CheckStatus reads as up to date.
    /// </summary>
    UpToDate,
    Available,
    NoConnection,
    Rejected
}

public enum ReleaseStatus
{
    Newer,
    UpToDate,
    Rejected
}

#endregion
