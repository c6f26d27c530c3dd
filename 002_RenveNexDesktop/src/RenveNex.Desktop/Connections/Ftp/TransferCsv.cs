using System.Globalization;
using System.Text;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>
/// The CSV export of the log tabs: a header, then one row per transfer, with cells quoted only when
/// they need to be and values that spreadsheets would happily turn into formulas disarmed.
/// </summary>
public static class TransferCsv
{
	public static readonly Encoding FileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

	public const string Header = "Hora;Sentido;Ficheiro local;Ficheiro remoto;Tamanho (bytes);Tentativas;Motivo";

	public static string Format(IEnumerable<TransferRecord> records)
	{
		var text = new StringBuilder();
		text.Append(Header).Append("\r\n");
		foreach (var record in records)
			text.AppendJoin(';',
				record.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
				record.Direction == Sftp.TransferDirection.Upload ? "Envio" : "Recepção",
				Cell(record.LocalPath),
				Cell(record.RemotePath),
				record.Size.ToString(CultureInfo.InvariantCulture),
				record.Attempts.ToString(CultureInfo.InvariantCulture),
				Cell(record.Reason ?? ""))
			   .Append("\r\n");
		return text.ToString();
	}

	/// <summary>Quotes a cell only when it holds a separator, a quote or a line break, and stops Excel
	/// from reading it as a formula.</summary>
	public static string Cell(string value)
	{
		if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
			value = "'" + value;
		return value.IndexOfAny([';', '"', '\r', '\n']) < 0
			? value
			: "\"" + value.Replace("\"", "\"\"") + "\"";
	}
}
