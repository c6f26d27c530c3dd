using System.Buffers.Binary;
using System.IO;

namespace RenveNex.App.Connections.Local;

/// <summary>
/// Quadro de uma mensagem de consola sobre o named pipe: tipo em um byte, comprimento em
/// quatro, depois o conteudo. Liga a janela normal a uma consola elevada.
/// </summary>
internal static class ConsoleFrames
{
    /// <summary>Bytes escritos pelo utilizador para a consola elevada.</summary>
    public const byte Input = 1;

    /// <summary>Novo tamanho da consola.</summary>
    public const byte Resize = 2;

    /// <summary>O administrador abriu a consola.</summary>
    public const byte Ready = 3;

    /// <summary>O administrador nao abriu; o conteudo diz porque.</summary>
    public const byte Failed = 4;

    /// <summary>O que a consola elevada escreveu.</summary>
    public const byte Output = 5;

    /// <summary>O administrador terminou.</summary>
    public const byte Exited = 6;

    // Limite de um quadro; acima disto o par esta fora de sincronia.
    private const int MaxLength = 4 * 1024 * 1024;

    public static void Write(Stream stream, byte type, ReadOnlySpan<byte> payload)
    {
        // The header is the type byte plus a little-endian Int32 length. An 8-byte resize payload
        // gives a 13-byte buffer.
        byte[] buffer = new byte[5 + payload.Length];
        buffer[0] = type;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(1), payload.Length);
        payload.CopyTo(buffer.AsSpan(5));

        // Header and payload go out in one write, and Flush pushes the frame to the peer at once.
        stream.Write(buffer);
        stream.Flush();
    }

    public static void WriteSize(Stream stream, int columns, int rows)
    {
        Span<byte> size = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(size, columns);
        BinaryPrimitives.WriteInt32LittleEndian(size[4..], rows);
        Write(stream, Resize, size);
    }

    /// <summary>
    /// Any payload that is not exactly 8 bytes yields (0, 0).
    /// </summary>
    public static (int Columns, int Rows) ReadSize(byte[] payload) => payload.Length == 8
        ? (BinaryPrimitives.ReadInt32LittleEndian(payload),
           BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)))
        : (0, 0);

    /// <summary>O fecho do lado oposto termina o ciclo limpo; um quadro acima do limite e o par a misturar-se.</summary>
    public static (byte Type, byte[] Payload)? Read(Stream stream)
    {
        byte[] header = new byte[5];
        // A zero-byte read here means the peer closed between frames, so null ends the loop
        // cleanly. A close after this point makes ReadExactly throw.
        if (stream.Read(header, 0, 1) == 0) return null;
        stream.ReadExactly(header, 1, 4);

        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        // The length is checked before allocating, so a desynchronised stream cannot ask for a
        // negative or multi-gigabyte buffer.
        if (length is < 0 or > MaxLength)
            throw new IOException($"Mensagem da consola com tamanho inválido ({length}).");

        byte[] payload = new byte[length];
        stream.ReadExactly(payload);
        return (header[0], payload);
    }
}

/// <summary>
/// Nao se chegou a abrir a janela com privilegios: ou o utilizador recusou o pedido do
/// Windows, ou este nao corre com o nivel mais alto.
/// </summary>
public sealed class ElevatedConsoleException : Exception
{
    public ElevatedConsoleException(string message) : base(message) { }
}
