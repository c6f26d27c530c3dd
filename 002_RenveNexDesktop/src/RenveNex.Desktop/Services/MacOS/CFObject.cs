namespace RenveNex.Desktop.Services.MacOS;

/// <summary>Releases on Dispose — the one ownership rule both CoreFoundation and Security follow.</summary>
/// <remarks>Not thread-safe.</remarks>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class CFObject(IntPtr handle) : IDisposable
{
    public IntPtr Handle { get; private set; } = handle;
    public bool IsNull => Handle == IntPtr.Zero;

    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            CoreFoundation.CFRelease(Handle);
            // Clearing the handle turns a second Dispose into a no-op rather than a second
            // CFRelease.
            Handle = IntPtr.Zero;
        }
    }
}
