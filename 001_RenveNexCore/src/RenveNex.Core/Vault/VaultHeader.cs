using System.Text.Json.Serialization;

namespace RenveNex.Core.Vault;

// Cabeçalho do cofre em claro: o salt e os parâmetros de Argon2 ficam em claro porque são
// precisos antes de haver chave.
public sealed record VaultHeader(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("memoryKib")] int MemoryKib,
    [property: JsonPropertyName("iterations")] int Iterations,
    [property: JsonPropertyName("parallelism")] int Parallelism,
    [property: JsonPropertyName("salt")] string SaltBase64)
{
    public const int CurrentVersion = 1;

    public Argon2Parameters ToParameters() => new(MemoryKib, Iterations, Parallelism);

    public byte[] Salt => Convert.FromBase64String(SaltBase64);

    public static VaultHeader Create(byte[] salt, Argon2Parameters parameters) => new(
        CurrentVersion, parameters.MemoryKib, parameters.Iterations, parameters.Parallelism,
        Convert.ToBase64String(salt));
}
