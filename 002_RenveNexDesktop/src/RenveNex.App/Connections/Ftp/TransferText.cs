namespace RenveNex.App.Connections.Ftp;

using System.Globalization;
using RenveNex.App.Connections.Sftp;

/// <summary>Reading the numbers and the words of a transfer, the same way for every window that lists them.</summary>
public static class TransferText {
    private static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-PT");

    /// <summary>Bytes, written in the largest unit they fill.</summary>
    public static string Size(long bytes) => bytes switch {
        < 1024L => $"{bytes} B",
        < 1024L * 1024L => (bytes / 1024.0).ToString("0.#", Portuguese) + " KB",
        < 1024L * 1024L * 1024L => (bytes / (1024.0 * 1024.0)).ToString("0.#", Portuguese) + " MB",
        _ => (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##", Portuguese) + " GB",
    };

    /// <summary>How long something took, written in the largest unit it filled.</summary>
    public static string Duration(TimeSpan duration) {
        if (duration.TotalSeconds < 1d) return $"{Math.Max(0, (int)duration.TotalMilliseconds)} ms";
        if (duration.TotalSeconds < 60d) return duration.TotalSeconds.ToString("0.#", Portuguese) + " s";
        return $"{(int)duration.TotalMinutes} min {duration.Seconds:00} s";
    }

    /// <summary>The arrow that shows which way a transfer goes.</summary>
    public static string Arrow(TransferDirection direction) => direction == TransferDirection.Upload ? "-->>" : "<<--";

    /// <summary>
    /// How far an item that is not finished has got: waiting for a retry,
    /// waiting its turn, or the percentage moved.
    /// </summary>
    public static string QueuedState(TransferItem item) {
        if (item.RetryAt is { } moment) return $"nova tentativa às {moment:HH:mm:ss}";
        if (item.State == TransferState.Pending) return "em espera";
        var percentage = item.Size == 0 ? "a transferir" : $"{item.Transferred * 100 / item.Size}%";
        return item.Attempt > 1 ? $"{percentage} (tentativa {item.Attempt})" : percentage;
    }
}
