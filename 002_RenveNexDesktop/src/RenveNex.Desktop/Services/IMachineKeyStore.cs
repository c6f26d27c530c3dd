namespace RenveNex.Desktop.Services;

/// <summary>Onde a chave desta máquina fica guardada.</summary>
public interface IMachineKeyStore
{
    byte[]? Read();

    byte[] ReadOrCreate();
}
