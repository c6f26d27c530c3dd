namespace RenveNex.Core.Storage;

/// <summary>As pastas de perfil do navegador, uma por ligação à web.</summary>
public sealed class ProfilePaths(string root)
{
    public string Root { get; } = root;

    public static ProfilePaths Default() => new(AppPaths.ProfilesDirectory);

    public string For(Guid id) => Path.Combine(Root, id.ToString("N"));
}
