using RenveNex.Desktop.Connections.Sftp;
using static RenveNex.Desktop.Connections.Sftp.Portuguese;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>How the worker's numbers read in the transfer tabs: sizes, durations, the direction
/// arrow and the state of a queued item, all in Portuguese-convention formatting.</summary>
public static class TransferText
{
	static readonly System.Globalization.NumberFormatInfo Portuguese = Sftp.Portuguese.Numbers;

	public static string Size(long bytes)
		=> bytes < 1024 ? $"{bytes} B"
			: bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0.#", Portuguese) + " KB"
			: bytes < 1024 * 1024 * 1024 ? (bytes / (1024.0 * 1024)).ToString("0.#", Portuguese) + " MB"
			: (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", Portuguese) + " GB";

	public static string Duration(TimeSpan duration)
		=> duration.TotalSeconds < 1 ? $"{Math.Max(0, (int)duration.TotalMilliseconds)} ms"
			: duration.TotalSeconds < 60 ? duration.TotalSeconds.ToString("0.#", Portuguese) + " s"
			: $"{(int)duration.TotalMinutes} min {duration.Seconds:00} s";

	/// <summary>Which way the bytes travel: -->> for an upload, &lt;&lt;-- otherwise.</summary>
	public static string Arrow(TransferDirection direction)
		=> direction == TransferDirection.Upload ? "-->>" : "<<--";

	/// <summary>What the state column reads for a queued item: the time of its next try, that it is
	/// waiting, or the percentage moved so far with the attempt number after the first try.</summary>
	public static string QueuedState(TransferItem item)
	{
		if (item.RetryAt is { } at)
			return $"nova tentativa às {at:HH:mm:ss}";
		if (item.State == TransferState.Pending)
			return "em espera";
		var estimated = item.Size == 0 ? "a transferir" : $"{item.Transferred * 100 / item.Size}%";
		return item.Attempt > 1 ? $"{estimated} (tentativa {item.Attempt})" : estimated;
	}
}
