namespace RenveNex.App.Connections.Ftp;

using RenveNex.App.Connections.Sftp;

/// <summary>One transfer that ended, kept until removed.</summary>
/// <param name="Id">The same id the transfer had while running; keeps the lists unambiguous.</param>
/// <param name="Direction">Which way it went.</param>
/// <param name="LocalPath">The file on this computer.</param>
/// <param name="RemotePath">The file on the other computer.</param>
/// <param name="Label">How a person refers to it.</param>
/// <param name="Size">Bytes.</param>
/// <param name="Time">When it ended.</param>
/// <param name="Duration">How long it took; <see langword="null"/> when it never started moving.</param>
/// <param name="Attempts">Attempts it had taken.</param>
/// <param name="Reason"><see langword="null"/> when it completed; otherwise why it did not.</param>
public sealed record TransferRecord(
    Guid Id,
    TransferDirection Direction,
    string LocalPath,
    string RemotePath,
    string Label,
    long Size,
    DateTime Time,
    TimeSpan? Duration,
    int Attempts,
    string? Reason
);

/// <summary>
/// The completed and the failed lists of the Transferências window.
/// <para>They are not the queue: a queue item is forgotten the moment its window
/// closes, but a row that failed must keep its reason so it can be retried later.
/// They are kept in memory only.</para>
/// </summary>
public sealed class TransferHistory {
    /// <summary>
    /// The reason that is neither a failure nor a completion: the link closed
    /// while the transfer was in flight, which is not the same as losing the
    /// server's answer (that one has a code or an exception).
    /// </summary>
    public const string InterruptedReason = "Ligação interrompida antes de a transferência terminar.";

    private readonly List<TransferRecord> _failed = new();
    private readonly List<TransferRecord> _completed = new();
    private readonly Lock _gate = new();
    private TransferQueue? _queue;

    /// <summary>Either list, or the transfers on course, changed.</summary>
    public event Action? Changed;

    /// <summary>A transfer ended and was kept.</summary>
    public event Action<TransferRecord, TransferList>? Recorded;

    /// <summary>Starts keeping what the queue finishes, and what is running now.</summary>
    public void Attach(TransferQueue queue) {
        queue.Finished += OnFinished;
        queue.Changed += OnQueueChanged;
        lock (_gate) _queue = queue;
        Changed?.Invoke();
    }

    /// <summary>
    /// The transfers the queue has not finished (running or waiting). An empty
    /// list until the queue is attached.
    /// </summary>
    public IReadOnlyList<TransferItem> Queued {
        get {
            TransferQueue? queue;
            lock (_gate) queue = _queue;
            return queue == null
                ? []
                : [.. queue.Items.Where(item => !item.IsFinished && !item.Removed)];
        }
    }

    /// <summary>The transfers that failed, the oldest first.</summary>
    public IReadOnlyList<TransferRecord> Failed => In(TransferList.Failed);

    /// <summary>The transfers that completed, the oldest first.</summary>
    public IReadOnlyList<TransferRecord> Completed => In(TransferList.Completed);

    /// <summary>A copy of one of the lists.</summary>
    public IReadOnlyList<TransferRecord> In(TransferList list) {
        lock (_gate) return Of(list).ToArray();
    }

    /// <summary>Removes the rows with these ids from one of the lists.</summary>
    public void Remove(TransferList list, IEnumerable<Guid> ids) {
        var wanted = ids.ToHashSet();
        lock (_gate) Of(list).RemoveAll(record => wanted.Contains(record.Id));
        Changed?.Invoke();
    }

    /// <summary>Empties one of the lists.</summary>
    public void Clear(TransferList list) {
        lock (_gate) Of(list).Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// What it takes to transfer the same things again: one request per row,
    /// with the size it had.
    /// </summary>
    public static IReadOnlyList<TransferRequest> RequestsFor(IEnumerable<TransferRecord> records)
        => records.Select(record => new TransferRequest(record.Direction, record.LocalPath, record.RemotePath, record.Label, record.Size)).ToArray();

    private List<TransferRecord> Of(TransferList list) => list == TransferList.Completed ? _completed : _failed;

    private void OnQueueChanged() => Changed?.Invoke();

    private void OnFinished(TransferItem item) {
        if (item.Removed) return;

        // A stopped transfer (for instance, the link closed) is neither a
        // failure nor a completion: it is kept as a failure with the reason at
        // hand, so the person can retry it.
        var list = item.State == TransferState.Completed ? TransferList.Completed : TransferList.Failed;
        var reason = item.State switch {
            TransferState.Completed => null,
            TransferState.Failed => item.Error ?? "Erro desconhecido.",
            _ => InterruptedReason,
        };
        var end = item.FinishedAt ?? DateTime.Now;
        var record = new TransferRecord(
            item.Id,
            item.Direction,
            item.LocalPath,
            item.RemotePath,
            item.Label,
            item.Size,
            end,
            item.StartedAt is { } start ? end - start : null,
            item.Attempt,
            reason
        );
        lock (_gate) Of(list).Add(record);
        Recorded?.Invoke(record, list);
        Changed?.Invoke();
    }
}

/// <summary>Which of the two lists a row is in.</summary>
public enum TransferList {
    /// <summary>Did not finish.</summary>
    Failed,

    /// <summary>Finished.</summary>
    Completed,
}
