using Avalonia.Controls;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Connections;

/// <summary>Everything a protocol tab needs from the host: ownership for dialogs,
/// the open vault session, and where host keys are remembered.</summary>
public sealed class TabServices
{
    /// <summary>
    /// All three must be set when the object is constructed, and they cannot change afterwards.
    /// </summary>
    public required Window Owner { get; init; }
    public required VaultSession Session { get; init; }
    public required KnownHosts KnownHosts { get; init; }
}
