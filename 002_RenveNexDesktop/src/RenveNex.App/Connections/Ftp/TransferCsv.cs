using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RenveNex.App.Connections.Ftp;

/// <summary>
/// O registo de transferências em CSV — sete colunas, separador {@code ;}, para abrir no Excel.
/// </summary>
public static class TransferCsv
{
    // O BOM não é embelezamento: um CSV UTF-8 sem ele, aberto no Excel de Portugal, sai
    // em Latin-1 — e esta grelha guarda muitas vezes nomes de ficheiros com acentos.
    public static readonly Encoding FileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    /// <summary>Nomes das colunas, na ordem em que aparecem no ficheiro.</summary>
    public const string Header =
        "Hora;Sentido;Ficheiro local;Ficheiro remoto;Tamanho (bytes);Tentativas;Motivo";

    public static string Format(IEnumerable<TransferRecord> records)
    {
        var csv = new StringBuilder();
        // Every row ends in CRLF, the last one included.
        csv.Append(Header).Append("\r\n");

        foreach (var record in records)
        {
            // Only the paths and the reason go through Cell. Time, size and attempts use the
            // invariant culture and the direction is a fixed word, so none of them can hold a
            // separator.
            csv.AppendJoin(';', new[]
            {
                record.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                record.Direction == Sftp.TransferDirection.Upload ? "Envio" : "Recepção",
                Cell(record.LocalPath),
                Cell(record.RemotePath),
                record.Size.ToString(CultureInfo.InvariantCulture),
                record.Attempts.ToString(CultureInfo.InvariantCulture),
                Cell(record.Reason ?? ""),
            });
            csv.Append("\r\n");
        }

        return csv.ToString();
    }

    /// <summary>
    /// Uma célula que começa por {@code =}, {@code +}, {@code -} ou {@code @} é uma
    /// fórmula no Excel — e o servidor escreve os nomes dos ficheiros. Um nome com
    /// {@code =HYPERLINK("...")} é código a correr na máquina do operador. Usa-se a
    /// convenção do próprio Excel: um apóstrofo à frente, que não aparece na grelha.
    /// </summary>
    public static string Cell(string value)
    {
        // An empty value is left as it is. Tab and carriage return at the start also get the
        // apostrophe.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        // The apostrophe is added before this step, so it ends up inside the quotes. Only values
        // holding the separator, a quote or a line break are quoted, and inner quotes are doubled:
        // a"b becomes "a""b".
        return value.IndexOfAny([';', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
