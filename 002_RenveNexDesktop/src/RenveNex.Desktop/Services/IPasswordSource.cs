using Avalonia.Controls;

namespace RenveNex.Desktop.Services;

/// <summary>Uma origem de senhas que o editor de ligações pode abrir para escolher uma credencial.</summary>
public interface IPasswordSource
{
    bool IsAvailable { get; }

    Task<PickedPassword?> PickAsync(Window owner);
}
