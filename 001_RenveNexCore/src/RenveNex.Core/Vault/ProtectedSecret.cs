using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenveNex.Core.Vault;

/// <summary>
/// A secret held separately sealed, never stored as plain text.
/// </summary>
[JsonConverter(typeof(ProtectedSecretJsonConverter))]
public sealed class ProtectedSecret
{
    private static readonly byte[] ProcessEntropy = RandomNumberGenerator.GetBytes(32);
    private static readonly byte[] ProcessKey = RandomNumberGenerator.GetBytes(32);

    private readonly byte[] _ciphertext;

    private ProtectedSecret(byte[] ciphertext) => _ciphertext = ciphertext;

    /// <summary>Wraps <paramref name="value"/> and returns <c>null</c> for empty text.</summary>
    public static ProtectedSecret? FromChars(ReadOnlySpan<char> value)
    {
        if (value.IsEmpty)
        {
            return null;
        }

        var byteCount = Encoding.UTF8.GetByteCount(value);
        var bytes = System.Buffers.ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            Encoding.UTF8.GetBytes(value, bytes);
            return FromUtf8(bytes.AsSpan(0, byteCount));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes.AsSpan(0, byteCount));
            System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
        }
    }

    /// <summary>Wraps <paramref name="utf8"/> and returns <c>null</c> when empty.</summary>
    public static ProtectedSecret? FromUtf8(ReadOnlySpan<byte> utf8)
    {
        if (utf8.IsEmpty)
        {
            return null;
        }

        return new ProtectedSecret(Seal(utf8.ToArray()));
    }

    /// <summary>Plaintext must be zeroed by the caller after use.</summary>
    public byte[] RevealUtf8() => Unseal(_ciphertext);

    private static byte[] Seal(byte[] utf8)
    {
        if (!OperatingSystem.IsWindows())
        {
            return SealPortable(utf8);
        }
        return ProtectedData.Protect(utf8, ProcessEntropy, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unseal(byte[] ciphertext)
    {
        if (!OperatingSystem.IsWindows())
        {
            return UnsealPortable(ciphertext);
        }
        return ProtectedData.Unprotect(ciphertext, ProcessEntropy, DataProtectionScope.CurrentUser);
    }

    internal static byte[] SealPortable(byte[] utf8) => AeadBox.Seal(ProcessKey, utf8, ProcessEntropy);

    internal static byte[] UnsealPortable(byte[] ciphertext) => AeadBox.Open(ProcessKey, ciphertext, ProcessEntropy);

    /// <summary>Reveals the bytes for closure-scoped use, zeroing the scratch afterwards.</summary>
    public void UseUtf8(Action<byte[]> action)
    {
        var utf8 = RevealUtf8();
        try
        {
            action(utf8);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>
    /// Reveals the value as UTF-16 text for closure-scoped use. Strings can
    /// never be zeroed, so the managed char buffer is blanked instead.
    /// </summary>
    public T UseChars<T>(Func<char[], T> function)
    {
        var utf8 = RevealUtf8();
        char[]? chars = null;
        var count = 0;
        try
        {
            count = Encoding.UTF8.GetCharCount(utf8);
            chars = new char[count];
            Encoding.UTF8.GetChars(utf8, chars);
            return function(chars);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
            if (chars is not null)
            {
                Array.Clear(chars);
            }
        }
    }

    public void UseChars(Action<char[]> action) => UseChars<object?>(chars =>
    {
        action(chars);
        return null;
    });
}

/// <summary>
/// Serializes a <see cref="ProtectedSecret"/> as a plain JSON string.
/// The read path copies the text into a pooled char buffer, which is
/// cleared before it is returned to the pool.
/// </summary>
public sealed class ProtectedSecretJsonConverter : JsonConverter<ProtectedSecret?>
{
    public override ProtectedSecret? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        var needed = reader.HasValueSequence
            ? checked((int)reader.ValueSequence.Length)
            : reader.ValueSpan.Length;
        var chars = System.Buffers.ArrayPool<char>.Shared.Rent(Math.Max(1, needed));
        try
        {
            var count = reader.CopyString(chars);
            return ProtectedSecret.FromChars(chars.AsSpan(0, count));
        }
        finally
        {
            Array.Clear(chars);
            System.Buffers.ArrayPool<char>.Shared.Return(chars);
        }
    }

    public override void Write(Utf8JsonWriter writer, ProtectedSecret? value, JsonSerializerOptions options)
    {
        value!.UseChars(chars => writer.WriteStringValue(chars.AsSpan()));
    }
}
