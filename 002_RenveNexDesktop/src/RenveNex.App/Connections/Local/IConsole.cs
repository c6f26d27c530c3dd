namespace RenveNex.App.Connections.Local;

/// <summary>A shell running on this machine.</summary>
public interface IConsole : IDisposable {
    /// <summary>Bytes the shell writes, already read as text.</summary>
    event Action<string>? Output;

    /// <summary>Raised once when the shell goes away.</summary>
    event Action? Exited;

    void Write(string text);
    void Resize(int columns, int rows);
}
