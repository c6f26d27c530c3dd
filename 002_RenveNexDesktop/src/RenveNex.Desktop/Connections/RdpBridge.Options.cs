/*
 * Holds the init-only settings for one RDP session. Only Host is required. The rest default to
 * port 3389, a 1280 by 800 desktop at 32-bit colour, audio playback on and trust-on-first-use on.
 * Unset text fields default to empty strings and Password to null.
 */
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Connections;

public sealed class RdpBridgeOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 3389;
    public string Username { get; init; } = "";
    public string Domain { get; init; } = "";
    public ProtectedSecret? Password { get; init; }
    public string Gateway { get; init; } = "";
    public int Width { get; init; } = 1280;
    public int Height { get; init; } = 800;
    public int ColorDepth { get; init; } = 32;
    public int DesktopScale { get; init; }
    public int DeviceScale { get; init; }
    public uint KeyboardLayout { get; init; }
    public bool RedirectClipboard { get; init; }
    public bool RedirectPrinters { get; init; }
    public string DrivePath { get; init; } = "";
    public string DriveName { get; init; } = "";
    public bool AudioPlayback { get; init; } = true;
    public bool TrustOnFirstUse { get; init; } = true;
    public string ConfigPath { get; init; } = "";
}
