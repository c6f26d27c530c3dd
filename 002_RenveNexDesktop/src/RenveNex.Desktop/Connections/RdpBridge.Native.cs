using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections;

/// <summary>The states the bridge reports, numbered as its <c>State*</c> constants.</summary>
public enum RdpBridgeStateKind
{
    Connecting = RdpBridge.StateConnecting,
    Connected = RdpBridge.StateConnected,
    Reconnecting = RdpBridge.StateReconnecting,
    Disconnected = RdpBridge.StateDisconnected,
}

/// <summary>The other half of the bridge: finding and checking the library, and the questions
/// that need nothing but it.</summary>
public static partial class RdpBridge
{
    /// <summary>The first candidate that loads and matches this build's ABI and struct sizes.</summary>
    private static unsafe Api? Load()
    {
        var reasons = new List<string>();
        foreach (var candidate in Candidates())
        {
            if (!File.Exists(candidate) || !NativeLibrary.TryLoad(candidate, out nint handle))
            {
                reasons.Add(candidate + ": não encontrada");
                continue;
            }
            try
            {
                var api = new Api(handle);
                uint abi = api.AbiVersion();
                if (abi != AbiVersion)
                    reasons.Add($"{candidate}: versão {abi} da interface, esperava {AbiVersion}");
                else if (api.SettingsSize() != sizeof(Settings) || api.CallbacksSize() != sizeof(Callbacks))
                    reasons.Add(candidate + ": estruturas de outro tamanho");
                else
                {
                    LoadedFrom = candidate;
                    UnavailableReason = "";
                    return api;
                }
            }
            catch (EntryPointNotFoundException ex)
            {
                reasons.Add(candidate + ": " + ex.Message);
            }
            NativeLibrary.Free(handle);
        }
        UnavailableReason = "A biblioteca RDP não está disponível (" + string.Join("; ", reasons) + ").";
        return null;
    }

    /// <summary>The FreeRDP version the library was built with; empty without the library.</summary>
    public static unsafe string FreeRdpVersion => Loaded.Value is { } api ? Text(api.FreeRdpVersion()) : "";

    /// <summary>FreeRDP's name for an error code (ERRCONNECT_…); empty for none or without the library.</summary>
    public static unsafe string ErrorName(uint error) =>
        error != 0 && Loaded.Value is { } api ? Text(api.ErrorName(error)) : "";

    /// <summary>Whether the crypto NTLM needs (MD4) is there.</summary>
    public static unsafe bool CryptoWorks() => Loaded.Value is { } api && api.CheckCrypto() != 0;

    /// <summary>The Windows keyboard layout id matching the Mac's input source.</summary>
    public static unsafe uint MacKeyboardLayout() => Loaded.Value is { } api ? api.MacKeyboardLayout() : 0;

    /// <summary>Whether the Mac keyboard is an ISO one (the key left of 1 and the one beside left Shift swap).</summary>
    public static unsafe bool MacKeyboardIsIso() => Loaded.Value is { } api && api.MacKeyboardIsIso() != 0;
}
