namespace RenveNex.Desktop.Connections.Sftp;

public sealed partial class TransferQueue
{
    /// <summary>
    /// Corre um item ate ao fim: Running e depois Completed, Failed ou Cancelled. Uma falha
    /// passageira volta a ser tentada, enquanto houver tentativas, apos o intervalo de
    /// <see cref="RetryDelays"/> que lhe cabe.
    /// </summary>
    private async Task RunAsync(TransferItem item)
    {
        while (true)
        {
            CancellationTokenSource cancellation;
            lock (_gate)
            {
                // Cancelado enquanto esperava a vez ou a nova tentativa.
                if (item.IsFinished) break;
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                item.Cancellation = cancellation;
                item.State = TransferState.Running;
                item.Attempt++;
                item.RetryAt = null;
                item.StartedAt = DateTime.Now;
                item.Transferred = 0;
            }
            Started?.Invoke(item);
            Changed?.Invoke();

            Exception? failure = null;
            try
            {
                ByteProgress progress = new(bytes => { item.Transferred = bytes; Changed?.Invoke(); });
                if (item.Direction == TransferDirection.Download)
                    await RunDownloadAsync(item, progress, cancellation.Token).ConfigureAwait(false);
                else
                    await RunUploadAsync(item, progress, cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            TimeSpan? retry = null;
            lock (_gate)
            {
                item.Cancellation = null;
                if (failure is null)
                {
                    item.State = TransferState.Completed;
                    item.Transferred = item.Size;
                    item.Error = null;
                }
                else if (cancellation.IsCancellationRequested || failure is OperationCanceledException)
                    item.State = TransferState.Cancelled;
                else if (item.Attempt < MaxAttempts && IsTemporary?.Invoke(failure) == true && RetryDelays.Count > 0)
                {
                    retry = RetryDelays[Math.Min(item.Attempt - 1, RetryDelays.Count - 1)];
                    item.State = TransferState.Pending;
                    item.RetryAt = DateTime.Now + retry;
                    item.Error = Describe(failure);
                }
                else
                {
                    item.State = TransferState.Failed;
                    item.Error = Describe(failure);
                }

                if (item.IsFinished) item.FinishedAt = DateTime.Now;
            }
            cancellation.Dispose();

            if (retry is not { } delay) break;

            Retrying?.Invoke(item, failure!, delay);
            Changed?.Invoke();

            // A espera tambem se cancela: o item fica Pending e quem o para marca-o Cancelled.
            // Se o parou antes de a espera ter o seu sinal, ela nem comeca.
            using CancellationTokenSource waiting = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            lock (_gate) { item.Cancellation = waiting; if (item.IsFinished) waiting.Cancel(); }
            try { await Task.Delay(delay, waiting.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            lock (_gate) item.Cancellation = null;
        }

        Changed?.Invoke();
        Report(item);
    }
}
