using RenveNex.Desktop.Connections.Sftp;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>One finished transfer: what it was, where it came from and how it ended.</summary>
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
	string? Reason);

/// <summary>Which log a record sits in.</summary>
public enum TransferList { Failed, Completed }

/// <summary>
/// The history behind the transfer tabs. A transfer joins one of the two lists the instant it ends:
/// completed ones in the completed list, everything else in the failure list. Records come out of
/// <see cref="TransferQueue"/>'s finish events, so an interrupted transfer counts as a failure.
/// </summary>
public sealed class TransferHistory
{
	/// <remarks>The reason recorded for a transfer that ended neither completed nor failed.</remarks>
	public const string InterruptedReason = "Ligação interrompida antes de a transferência terminar.";

	readonly List<TransferRecord> _failed = [];
	readonly List<TransferRecord> _completed = [];
	readonly Lock _gate = new();
	TransferQueue? _queue;

	/// <summary>Raised whenever either log or the attached queue changes.</summary>
	public event Action? Changed;

	/// <summary>Raised with each freshly recorded transfer and the list it joined.</summary>
	public event Action<TransferRecord, TransferList>? Recorded;

	/// <summary>Starts watching a queue's finish and change events.</summary>
	public void Attach(TransferQueue queue)
	{
		queue.Finished += OnFinished;
		queue.Changed += OnQueueChanged;
		using (_gate.EnterScope())
			_queue = queue;
		Changed?.Invoke();
	}

	/// <summary>The transfers in the attached queue that are neither finished nor removed, in queue order.</summary>
	public IReadOnlyList<TransferItem> Queued
	{
		get
		{
			TransferQueue? queue;
			lock (_gate)
				queue = _queue;
			return queue?.Items.Where(item => !item.IsFinished && !item.Removed).ToArray() ?? [];
		}
	}

	public IReadOnlyList<TransferRecord> Failed => In(TransferList.Failed);
	public IReadOnlyList<TransferRecord> Completed => In(TransferList.Completed);

	public IReadOnlyList<TransferRecord> In(TransferList list)
	{
		lock (_gate)
			return Of(list).ToArray();
	}

	/// <summary>Discards the records with the given identities from a log.</summary>
	public void Remove(TransferList list, IEnumerable<Guid> ids)
	{
		var wanted = ids.ToHashSet();
		lock (_gate)
			Of(list).RemoveAll(record => wanted.Contains(record.Id));
		Changed?.Invoke();
	}

	/// <summary>Discards everything in a log.</summary>
	public void Clear(TransferList list)
	{
		lock (_gate)
			Of(list).Clear();
		Changed?.Invoke();
	}

	/// <summary>The requests that would run the given records again, in order. Queueing them is the
	/// caller's choice, not this object's.</summary>
	public static IReadOnlyList<TransferRequest> RequestsFor(IEnumerable<TransferRecord> records)
		=> records.Select(record => new TransferRequest(
			record.Direction, record.LocalPath, record.RemotePath, record.Label, record.Size)).ToArray();

	List<TransferRecord> Of(TransferList list) => list == TransferList.Completed ? _completed : _failed;

	void OnQueueChanged() => Changed?.Invoke();

	void OnFinished(TransferItem item)
	{
		// An item removed from the queue is not recorded.
		if (item.Removed)
			return;
		var list = item.State == TransferState.Completed ? TransferList.Completed : TransferList.Failed;
		var reason = item.State switch
		{
			TransferState.Completed => null,
			TransferState.Failed => item.Error ?? "Erro desconhecido.",
			_ => InterruptedReason,
		};
		var finished = item.FinishedAt ?? DateTime.Now;
		var record = new TransferRecord(item.Id, item.Direction, item.LocalPath, item.RemotePath,
			item.Label, item.Size, finished, item.StartedAt is { } started ? finished - started : null,
			item.Attempt, reason);
		lock (_gate)
			Of(list).Add(record);
		Recorded?.Invoke(record, list);
		Changed?.Invoke();
	}
}
