namespace RenveNex.Core.Vault;

/// <summary>Argon2id cost parameters; stored per vault so they can be raised later.</summary>
public sealed record Argon2Parameters(int MemoryKib, int Iterations, int Parallelism)
{
    /// <summary>64 MiB, 4 passes, 4 lanes.</summary>
    public static readonly Argon2Parameters Default = new(MemoryKib: 64 * 1024, Iterations: 4, Parallelism: 4);
}
