using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>The few CoreFoundation entry points the Keychain needs, and nothing else.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class CoreFoundation
{
    private const string LibraryPath =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // kCFNumberSInt32Type, from CFNumber.h.
    private const int NumberSInt32Type = 3;

    #region Values this module creates and must release
    // What a Create or Copy function returns belongs to whoever receives it.

    [DllImport(LibraryPath)]
    public static extern void CFRelease(IntPtr value);

    /// <param name="bytes">Copied by CoreFoundation before this returns.</param>
    [DllImport(LibraryPath)]
    private static extern unsafe IntPtr CFDataCreate(IntPtr allocator, byte* bytes, nint length);

    [DllImport(LibraryPath)]
    private static extern nint CFDataGetLength(IntPtr data);

    [DllImport(LibraryPath)]
    private static extern unsafe byte* CFDataGetBytePtr(IntPtr data);

    [DllImport(LibraryPath)]
    private static extern unsafe IntPtr CFStringCreateWithCharacters(
        IntPtr allocator, char* characters, nint length);

    [DllImport(LibraryPath)]
    private static extern nint CFStringGetLength(IntPtr value);

    [DllImport(LibraryPath)]
    private static extern unsafe void CFStringGetCharacters(
        IntPtr value, CFRange range, char* buffer);

    [DllImport(LibraryPath)]
    private static extern unsafe IntPtr CFNumberCreate(
        IntPtr allocator, IntPtr type, int* value);

    [DllImport(LibraryPath)]
    private static extern IntPtr CFDictionaryCreateMutable(
        IntPtr allocator, IntPtr capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);

    [DllImport(LibraryPath)]
    private static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);

    [DllImport(LibraryPath)]
    private static extern IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);

    #endregion

    #region Errors

    [DllImport(LibraryPath)]
    private static extern IntPtr CFErrorCopyDescription(IntPtr error);

    [DllImport(LibraryPath)]
    private static extern IntPtr CFErrorGetCode(IntPtr error);

    [DllImport(LibraryPath)]
    private static extern IntPtr CFErrorGetDomain(IntPtr error);

    #endregion

    #region Constants

    /// <summary>Reads a constant pointer (such as a <c>CFStringRef</c>) out of the variable a framework exports under <paramref name="name"/>.</summary>
    public static nint Constant(nint library, string name)
        => Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));

    #endregion

    private static readonly nint Library = NativeLibrary.Load(LibraryPath);
    private static readonly nint KeyCallBacks = NativeLibrary.GetExport(Library, "kCFTypeDictionaryKeyCallBacks");
    private static readonly nint ValueCallBacks = NativeLibrary.GetExport(Library, "kCFTypeDictionaryValueCallBacks");

    public static readonly nint True = Constant(Library, "kCFBooleanTrue");
    public static readonly nint False = Constant(Library, "kCFBooleanFalse");

    #region Helpers

    /// <param name="bytes">The bytes the new data object copies.</param>
    public static unsafe CFObject Data(ReadOnlySpan<byte> bytes)
    {
        fixed (byte* pointer = &bytes.GetPinnableReference())
        {
            return new(CFDataCreate(IntPtr.Zero, pointer, bytes.Length));
        }
    }

    /// <param name="data">A data object; zero gives an empty array.</param>
    public static unsafe byte[] Bytes(nint data)
    {
        if (data == IntPtr.Zero)
        {
            return [];
        }

        var length = (int)CFDataGetLength(data);
        var copy = new byte[length];
        new ReadOnlySpan<byte>((void*)CFDataGetBytePtr(data), length).CopyTo(copy);
        return copy;
    }

    /// <param name="value">The string to copy in.</param>
    public static unsafe CFObject String(string value)
    {
        fixed (char* pointer = value)
        {
            return new(CFStringCreateWithCharacters(IntPtr.Zero, pointer, value.Length));
        }
    }

    /// <summary>Copies a <c>CFStringRef</c> out; zero gives null.</summary>
    public static unsafe string? Text(nint value)
    {
        if (value == IntPtr.Zero)
        {
            return null;
        }

        var length = CFStringGetLength(value);
        var text = new string('\0', (int)length);
        fixed (char* buffer = text)
        {
            CFStringGetCharacters(value, new CFRange(0, length), buffer);
        }

        return text;
    }

    /// <param name="value">The 32-bit integer to store.</param>
    public static unsafe CFObject Number(int value) => new(CFNumberCreate(IntPtr.Zero, NumberSInt32Type, &value));

    public static CFObject MutableDictionary() => new(
        CFDictionaryCreateMutable(IntPtr.Zero, 0, KeyCallBacks, ValueCallBacks));

    /// <param name="dictionary">The mutable dictionary being modified.</param>
    public static void Set(CFObject dictionary, nint key, nint value) => CFDictionarySetValue(dictionary.Handle, key, value);

    /// <param name="dictionary">The dictionary to read from.</param>
    public static nint Get(nint dictionary, nint key) => CFDictionaryGetValue(dictionary, key);

    /// <summary>Copies the bytes and zeroes the data object's own buffer in the same pass, so the plaintext does not stay behind in freed memory.</summary>
    public static unsafe byte[] BytesAndWipe(nint data)
    {
        var bytes = Bytes(data);
        if (bytes.Length != 0)
        {
            new Span<byte>((void*)CFDataGetBytePtr(data), bytes.Length).Clear();
        }

        return bytes;
    }

    /// <summary>Reads the error's domain, code and description; the error itself is left to the caller.</summary>
    public static (string Domain, long Code, string Message) Describe(IntPtr error)
    {
        if (error == IntPtr.Zero)
        {
            return ("", 0, "");
        }

        using var description = new CFObject(CFErrorCopyDescription(error));
        return (Text(CFErrorGetDomain(error)) ?? "", CFErrorGetCode(error), Text(description.Handle) ?? "");
    }

    /// <summary>Describes the error and releases it.</summary>
    public static (string Domain, long Code, string Message) TakeError(IntPtr error)
    {
        try
        {
            return Describe(error);
        }
        finally
        {
            if (error != IntPtr.Zero)
            {
                CFRelease(error);
            }
        }
    }

    #endregion

    /// <summary>From CFBase.h.</summary>
    private readonly struct CFRange
    {
        public readonly nint Location;
        public readonly nint Length;

        public CFRange(nint location, nint length)
        {
            this.Location = location;
            this.Length = length;
        }
    }
}
