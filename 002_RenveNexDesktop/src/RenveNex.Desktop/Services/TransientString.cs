using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Services;

/// <summary>Working copies of secret text live only as long as the operation that needs them, and are zeroed as soon as it ends.</summary>
public static class TransientString
{
    /// <summary>Keep the callback short: the string handed to <paramref name="action"/> is wiped as soon as it returns.</summary>
    public static void Use(char[] characters, Action<string> action)
    {
        var value = new string(characters);
        try
        {
            action(value);
        }
        finally
        {
            Wipe(value);
        }
    }

    /// <summary>Overwrites the string's own buffer in place. Only meant for strings built at run time, never for literals.</summary>
    public static void Wipe(string value)
    {
        if (value.Length == 0)
        {
            return;
        }

        var span = MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(value.AsSpan()), value.Length);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(span));
    }
}
