/*
 * Loads a native RDP bridge library and exposes its C functions as unmanaged function pointers.
 * Candidates yields library paths in search order: an environment-variable override first, then a
 * freerdp/lib subfolder, then the application folder. Load runs at most once, on first use of
 * IsAvailable or Native. Api resolves its exports by name when constructed. Settings and Callbacks
 * are the blittable layouts passed to New, each starting with a Size field. The constants are the
 * integer codes shared with the native side for connection state, certificate handling and cursor
 * kind.
 */
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections;

public static partial class RdpBridge
{
    /// <summary>
    /// The expected ABI version; the library reports its own through the AbiVersion export.
    /// </summary>
    public const uint AbiVersion = 1;
    public const string LibraryFile = "libmksrd_rdp.dylib";
    /// <summary>
    /// A non-blank value of this variable is tried as the library path before the bundled
    /// locations.
    /// </summary>
    public const string OverrideVariable = "RENVENEX_RDP_BRIDGE";

    /// <summary>
    /// These codes cross the native boundary, so their values must match the library's definitions.
    /// </summary>
    internal const int StateConnecting = 1;
    internal const int StateConnected = 2;
    internal const int StateReconnecting = 3;
    internal const int StateDisconnected = 4;
    internal const int CertificateAsk = 0;
    internal const int CertificateTrustOnFirstUse = 1;
    internal const uint CertificateReject = 0;
    internal const uint CertificateAcceptAndStore = 1;
    /// <summary>
    /// A bit flag with value 64 (1 &lt;&lt; 6), unlike the plain codes above it.
    /// </summary>
    internal const uint CertificateFlagChanged = 1 << 6;
    internal const int CursorImage = 0;
    internal const int CursorHidden = 1;
    internal const int CursorDefault = 2;
    /// <summary>
    /// A null result means the library could not be used; later reads return the same cached value.
    /// </summary>
    private static readonly Lazy<Api?> Loaded = new(Load);
    /// <summary>
    /// The OS check comes first, so no load is ever attempted off macOS.
    /// </summary>
    public static bool IsAvailable => OperatingSystem.IsMacOS() && Loaded.Value is not null;
    /// <summary>
    /// Throws rather than returning null, so callers check IsAvailable first or handle the
    /// exception.
    /// </summary>
    internal static Api Native => Loaded.Value
        ?? throw new InvalidOperationException("A biblioteca RDP não está disponível.");

    /// <summary>
    /// Only RdpBridge code can set these, and both stay empty until it does.
    /// </summary>
    public static string UnavailableReason { get; private set; } = "";
    public static string LoadedFrom { get; private set; } = "";

    /// <summary>
    /// Yields paths lazily in priority order and skips a whitespace-only override. With the
    /// variable unset and base directory B, it yields B/freerdp/lib/libmksrd_rdp.dylib and then
    /// B/libmksrd_rdp.dylib.
    /// </summary>
    public static IEnumerable<string> Candidates()
    {
        var @override = Environment.GetEnvironmentVariable(OverrideVariable);
        if (!string.IsNullOrWhiteSpace(@override))
            yield return @override;
        yield return Path.Combine(AppContext.BaseDirectory, "freerdp", "lib", LibraryFile);
        yield return Path.Combine(AppContext.BaseDirectory, LibraryFile);
    }

    /// <summary>
    /// A zero pointer and a failed decode both become an empty string, so callers never receive
    /// null.
    /// </summary>
    internal static string Text(nint utf8) => utf8 == 0 ? "" : Marshal.PtrToStringUTF8(utf8) ?? "";

    internal sealed class Api
    {
        /// <summary>
        /// Every export is resolved up front, and GetExport throws when a symbol is missing, so an
        /// incomplete library fails here rather than at call time.
        /// </summary>
        public unsafe Api(nint handle)
        {
            Handle = handle;
            AbiVersion = (delegate* unmanaged[Cdecl]<uint>)Export("renvenex_rdp_abi_version");
            SettingsSize = (delegate* unmanaged[Cdecl]<uint>)Export("renvenex_rdp_settings_size");
            CallbacksSize = (delegate* unmanaged[Cdecl]<uint>)Export("renvenex_rdp_callbacks_size");
            FreeRdpVersion = (delegate* unmanaged[Cdecl]<nint>)Export("renvenex_rdp_freerdp_version");
            New = (delegate* unmanaged[Cdecl]<Settings*, Callbacks*, nint, nint>)Export("renvenex_rdp_new");
            Connect = (delegate* unmanaged[Cdecl]<nint, int>)Export("renvenex_rdp_connect");
            Disconnect = (delegate* unmanaged[Cdecl]<nint, void>)Export("renvenex_rdp_disconnect");
            Free = (delegate* unmanaged[Cdecl]<nint, void>)Export("renvenex_rdp_free");
            Key = (delegate* unmanaged[Cdecl]<nint, uint, int, int, int>)Export("renvenex_rdp_key");
            Unicode = (delegate* unmanaged[Cdecl]<nint, uint, int, int>)Export("renvenex_rdp_unicode");
            MouseMove = (delegate* unmanaged[Cdecl]<nint, int, int, int>)Export("renvenex_rdp_mouse_move");
            MouseButton = (delegate* unmanaged[Cdecl]<nint, int, int, int, int, int>)Export("renvenex_rdp_mouse_button");
            MouseWheel = (delegate* unmanaged[Cdecl]<nint, int, int, int, int, int>)Export("renvenex_rdp_mouse_wheel");
            Focus = (delegate* unmanaged[Cdecl]<nint, int, int>)Export("renvenex_rdp_focus");
            Resize = (delegate* unmanaged[Cdecl]<nint, int, int, int, int, int>)Export("renvenex_rdp_resize");
            SetClipboardText = (delegate* unmanaged[Cdecl]<nint, byte*, int>)Export("renvenex_rdp_set_clipboard_text");
            CheckCrypto = (delegate* unmanaged[Cdecl]<int>)Export("renvenex_rdp_check_crypto");
            ErrorName = (delegate* unmanaged[Cdecl]<uint, nint>)Export("renvenex_rdp_error_name");
            ErrorString = (delegate* unmanaged[Cdecl]<uint, nint>)Export("renvenex_rdp_error_string");
            ErrorInfoName = (delegate* unmanaged[Cdecl]<uint, nint>)Export("renvenex_rdp_error_info_name");
            MacKeyboardLayout = (delegate* unmanaged[Cdecl]<uint>)Export("renvenex_rdp_mac_keyboard_layout");
            MacKeyboardIsIso = (delegate* unmanaged[Cdecl]<int>)Export("renvenex_rdp_mac_keyboard_is_iso");
        }

        public nint Handle { get; }
        public readonly unsafe delegate* unmanaged[Cdecl]<uint> AbiVersion;
        public readonly unsafe delegate* unmanaged[Cdecl]<uint> SettingsSize;
        public readonly unsafe delegate* unmanaged[Cdecl]<uint> CallbacksSize;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint> FreeRdpVersion;
        public readonly unsafe delegate* unmanaged[Cdecl]<Settings*, Callbacks*, nint, nint> New;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, int> Connect;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, void> Disconnect;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, void> Free;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, uint, int, int, int> Key;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, uint, int, int> Unicode;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int, int> MouseMove;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int, int, int, int> MouseButton;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int, int, int, int> MouseWheel;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int> Focus;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int, int, int, int> Resize;
        public readonly unsafe delegate* unmanaged[Cdecl]<nint, byte*, int> SetClipboardText;
        public readonly unsafe delegate* unmanaged[Cdecl]<int> CheckCrypto;
        public readonly unsafe delegate* unmanaged[Cdecl]<uint, nint> ErrorName;
        public readonly unsafe delegate* unmanaged[Cdecl]<uint, nint> ErrorString;
        public readonly unsafe delegate* unmanaged[Cdecl]<uint, nint> ErrorInfoName;
        public readonly unsafe delegate* unmanaged[Cdecl]<uint> MacKeyboardLayout;
        public readonly unsafe delegate* unmanaged[Cdecl]<int> MacKeyboardIsIso;
        private nint Export(string name) => NativeLibrary.GetExport(Handle, name);
    }

    /// <summary>
    /// Field order and types must match the native struct exactly because it is passed by pointer;
    /// the library exports CallbacksSize as its own size for this struct.
    /// </summary>
    internal struct Callbacks
    {
        public uint Size;
        public unsafe delegate* unmanaged[Cdecl]<nint, int, uint, uint, void> State;
        public unsafe delegate* unmanaged[Cdecl]<nint, byte*, int, int, int, int, int, int, int, void> Frame;
        public unsafe delegate* unmanaged[Cdecl]<nint, int, byte*, int, int, int, int, void> Cursor;
        public unsafe delegate* unmanaged[Cdecl]<nint, nint, void> Clipboard;
        public unsafe delegate* unmanaged[Cdecl]<nint, nint, int, nint, nint, nint, nint, nint, uint, uint> Certificate;
        public unsafe delegate* unmanaged[Cdecl]<nint, int, nint, void> Log;
    }

    /// <summary>
    /// Strings travel as nint pointers and flags as int, which keeps the struct blittable;
    /// SettingsSize is the library's size for it.
    /// </summary>
    internal struct Settings
    {
        public uint Size;
        public nint Host;
        public int Port;
        public nint Username;
        public nint Domain;
        public nint Password;
        public nint Gateway;
        public int Width;
        public int Height;
        public int ColorDepth;
        public int DesktopScale;
        public int DeviceScale;
        public int KeyboardLayout;
        public int RedirectClipboard;
        public int RedirectDrive;
        public nint DrivePath;
        public nint DriveName;
        public int RedirectPrinters;
        public int AudioPlayback;
        public int CertificateMode;
        public nint ConfigPath;
    }
}

/// <summary>
/// Its int-plus-two-uint shape mirrors the State callback's arguments after the leading pointer.
/// </summary>
public readonly record struct RdpBridgeState(RdpBridgeStateKind Kind, uint Error, uint ErrorInfo);

/// <summary>
/// The seven fields line up with the Certificate callback's arguments after its leading pointer: a
/// host pointer, an int port and five more pointers. These are followed in the callback by a uint
/// argument and a uint result.
/// </summary>
public sealed record RdpCertificate(
    string Host, int Port, string CommonName, string Subject, string Issuer, string Fingerprint, string OldFingerprint);
