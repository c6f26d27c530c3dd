/*
 * Turns the vault's inner container into bytes and back: a four-byte magic, one format-version
 * byte, then three blocks in fixed order, each prefixed by its Int32 little-endian length. ToBytes
 * sizes the buffer exactly and chains WriteBlock, which returns the next write offset. Parse
 * checks magic and version, then reads the blocks in the same order through ReadBlock, which
 * advances a shared offset. Malformed input ends in a VaultException marked Corrupted or
 * UnsupportedVersion.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace RenveNex.Core.Vault;

// O interior de um cofre: cabeçalho, chave de conteúdo embrulhada e conteúdo selado.
//
//   [0..3]   magic "MCRD"
//   [4]      versão do formato, um byte
//   [5..]    blocos com comprimento Int32 LE: headerJson, wrappedContentKey, sealedContent
public sealed record VaultInner(byte[] HeaderJson, byte[] WrappedContentKey, byte[] SealedContent)
{
    private static readonly byte[] Magic = "MCRD"u8.ToArray();

    public byte[] ToBytes()
    {
        // Exact size is magic, version byte and three 4-byte prefixes plus the block bodies;
        // blocks of 10, 40 and 100 bytes give 4+1+12+150 = 167.
        var buffer = new byte[Magic.Length + 1 + 4 +
                              HeaderJson.Length + 4 + WrappedContentKey.Length + 4 + SealedContent.Length];
        var offset = 0;
        Magic.CopyTo(buffer, offset); offset += Magic.Length;
        buffer[offset++] = (byte)VaultHeader.CurrentVersion;
        offset = WriteBlock(buffer, offset, HeaderJson);
        offset = WriteBlock(buffer, offset, WrappedContentKey);
        // The returned offset is dropped because the third block ends the buffer.
        WriteBlock(buffer, offset, SealedContent);
        return buffer;
    }

    public static VaultInner Parse(ReadOnlySpan<byte> bytes)
    {
        // At least five bytes are needed before the version byte at index 4 is read.
        if (bytes.Length < Magic.Length + 1 || !bytes[..Magic.Length].SequenceEqual(Magic))
            throw new VaultException(VaultFailure.Corrupted, "Not an CYMENEX Connect vault file.");

        var version = bytes[Magic.Length];
        if (version != VaultHeader.CurrentVersion)
            throw new VaultException(VaultFailure.UnsupportedVersion,
                $"Unsupported vault version {version}.");

        var offset = Magic.Length + 1;
        var header = ReadBlock(bytes, ref offset);
        var wrapped = ReadBlock(bytes, ref offset);
        // Any bytes after the third block are left unread.
        var sealedContent = ReadBlock(bytes, ref offset);
        return new VaultInner(header, wrapped, sealedContent);
    }

    // HeaderJson é o JSON do cabeçalho em claro, por isso desserializa-se aqui.
    public VaultHeader ReadHeader()
    {
        try
        {
            return JsonSerializer.Deserialize<VaultHeader>(HeaderJson)
                   ?? throw new VaultException(VaultFailure.Corrupted, "Empty vault header.");
        }
        catch (JsonException e)
        {
            // The JsonException is kept as the inner exception.
            throw new VaultException(VaultFailure.Corrupted, "Malformed vault header.", e);
        }
    }

    private static int WriteBlock(byte[] buffer, int offset, byte[] block)
    {
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset), block.Length);
        offset += 4;
        block.CopyTo(buffer, offset);
        return offset + block.Length;
    }

    private static byte[] ReadBlock(ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 4 > bytes.Length)
            throw new VaultException(VaultFailure.Corrupted, "Truncated vault file.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes[offset..]);
        offset += 4;
        // With offset 9, length 20 and 25 bytes in total, 29 > 25, so the block is rejected.
        if (length < 0 || offset + length > bytes.Length)
            throw new VaultException(VaultFailure.Corrupted, "Truncated vault block.");
        // ToArray copies the slice, so the record does not keep the caller's span.
        var block = bytes.Slice(offset, length).ToArray();
        offset += length;
        return block;
    }

    public static byte[] SerializeHeader(VaultHeader header) => JsonSerializer.SerializeToUtf8Bytes(header);

    public static byte[] Utf8(string value) => System.Text.Encoding.UTF8.GetBytes(value);
}
