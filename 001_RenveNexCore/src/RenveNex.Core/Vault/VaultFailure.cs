namespace RenveNex.Core.Vault;

#region VaultFailure

/// <summary>
/// Zero is WrongPassword, so an unset VaultFailure reports a wrong password.
/// </summary>
public enum VaultFailure
{
    /// <summary>Senha diferente de quem cifrou.</summary>
    WrongPassword,

    /// <summary>Envelope truncado ou malformado.</summary>
    Corrupted,

    /// <summary>Cofre de outra máquina.</summary>
    ForeignMachine,

    /// <summary>Versão que não reconhecemos.</summary>
    UnsupportedVersion
}

#endregion
