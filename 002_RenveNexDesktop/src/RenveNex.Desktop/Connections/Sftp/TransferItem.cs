namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// One file or folder crossing between here and the remote side, from the moment it was queued.
/// </summary>
public sealed class TransferItem
{
    public Guid Id { get; } = Guid.NewGuid();

    public required TransferDirection Direction { get; init; }

    /// <summary>Where it lives on the server, in /-separated form.</summary>
    public required string RemotePath { get; init; }

    /// <summary>Where it lives on this machine.</summary>
    public required string LocalPath { get; init; }

    public required string Label { get; init; }

    public long Size { get; internal set; }

    public long Transferred { get; internal set; }

    public TransferState State { get; internal set; }

    public string? Error { get; internal set; }

    public int Attempt { get; internal set; }

    /// <summary>
    /// When the next try should start, for an entry waiting to retry; otherwise null.
    /// </summary>
    public DateTime? RetryAt { get; internal set; }

    /// <summary>
    /// When this file actually started moving, which is when its speed means something.
    /// Null until then.
    /// </summary>
    public DateTime? StartedAt { get; internal set; }

    /// <summary>
    /// When it finished; null until then.
    /// </summary>
    public DateTime? FinishedAt { get; internal set; }

    /// <summary>
    /// Set once the entry has been taken off the list.
    /// </summary>
    public bool Removed { get; internal set; }

    // The token source for the attempt in flight.
    internal CancellationTokenSource? Cancellation { get; set; }

    internal bool Reported { get; set; }

    public bool IsFinished => State is TransferState.Completed
        or TransferState.Failed or TransferState.Cancelled;
}
