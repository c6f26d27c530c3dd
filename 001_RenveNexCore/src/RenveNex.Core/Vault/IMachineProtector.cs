namespace RenveNex.Core.Vault;

/// <summary>
/// Proteção de dados vinculada à máquina. Injetado para o núcleo ser testável.
/// </summary>
public interface IMachineProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
