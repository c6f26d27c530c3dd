using System.IO;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Um pedido de transferencia de um ficheiro, num dos dois sentidos, feito por outro meio
/// que nao arrastar e largar.
/// </summary>
public sealed record TransferRequest(
    TransferDirection Direction, string LocalPath, string RemotePath, string Label, long Size);

public sealed partial class TransferQueue : IDisposable
{
    /// <summary>
    /// Sufixo do ficheiro enquanto recebe bytes. O destino so aparece quando o ficheiro
    /// esta completo.
    /// </summary>
    private const string PartialSuffix = ".renvenex-part";

    private readonly IRemoteFileSystem _fileSystem;
    private readonly Queue<TransferItem> _pending = new();
    private readonly List<TransferItem> _all = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Lock _gate = new();
    private Task _pump = Task.CompletedTask;
    private bool _running;

    public TransferQueue(IRemoteFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public int MaxAttempts { get; set; } = 1;

    public IReadOnlyList<TimeSpan> RetryDelays { get; set; } = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    public Func<Exception, string> Describe { get; set; } = SftpSession.Describe;

    /// <summary>Avisa de qualquer mudanca na lista ou no progresso de um item.</summary>
    public event Action? Changed;

    /// <summary>O que fazer quando o destino ja existe. <see cref="CollisionPolicy.Ask"/> leva-os ao ecra.</summary>
    public CollisionPolicy Collision { get; set; }

    /// <summary>Quem resolve as colisoes marcadas a <see cref="CollisionPolicy.Ask"/>: a aplicacao, que e o que pinta.</summary>
    public Func<CollisionQuestion, Task<CollisionAnswer>>? OnCollision { get; set; }

    /// <summary>Avisa antes de a transferencia comecar.</summary>
    public event Action<TransferItem>? Started;

    /// <summary>
    /// Avisa quando um item fica em estado final. Corre uma unica vez por item ainda que
    /// dois caminhos o fechem.
    /// </summary>
    public event Action<TransferItem>? Finished;

    /// <summary>Avisa que um ficheiro falhou e vai ser tentado outra vez, e ao fim de quanto tempo.</summary>
    public event Action<TransferItem, Exception, TimeSpan>? Retrying;

    /// <summary>Decide se uma falha e passageira e merece nova tentativa.</summary>
    public Func<Exception, bool>? IsTemporary { get; set; }

    /// <summary>
    /// Tira cada item da lista mal termina, em vez de o deixar em <see cref="Items"/> para
    /// o dono varrer.
    /// </summary>
    public bool DropFinished { get; set; }

    private async Task<RemoteEntry?> DescribeRemoteAsync(string path, CancellationToken token)
    {
        try { return await _fileSystem.StatAsync(path, token).ConfigureAwait(false); }
        catch (Exception) { return null; }
    }

    /// <summary>Tamanho e data de um ficheiro ou pasta local; nulo se nao existir ou nao se puder ler.</summary>
    private static FileFacts? FactsOf(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                FileInfo info = new(path);
                return new(info.Length, info.LastWriteTime);
            }
            return Directory.Exists(path) ? new(0, Directory.GetLastWriteTime(path)) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Instantaneo para a camada visual; a tabela nao fica exposta.</summary>
    public IReadOnlyList<TransferItem> Items
    {
        get
        {
            lock (_gate) return _all.ToArray();
        }
    }

    public bool IsBusy
    {
        get
        {
            lock (_gate) return _running || _pending.Count > 0;
        }
    }

    /// <summary>Percorre a arvore antes de enfileirar: so entao a barra global sabe o total.</summary>
    public async Task EnqueueDownloadAsync(IEnumerable<RemoteEntry> entries, string localDirectory,
        CancellationToken token = default, IProgress<WalkProgress>? progress = null)
    {
        List<TransferItem> queued = new();
        List<RemoteEntry> picked = entries.ToList();
        CollisionResolver resolver = new(OnCollision, Collision);

        // Um a um; nada entra na fila antes de todos estarem resolvidos.
        for (int index = 0; index < picked.Count; index++)
        {
            RemoteEntry entry = picked[index];
            token.ThrowIfCancellationRequested();

            string root = Path.Combine(localDirectory, RemotePath.ToSafeLocalName(entry.Name));
            bool dir = Directory.Exists(root);
            if (File.Exists(root) || dir)
            {
                CollisionChoice choice = await resolver.ResolveAsync(new CollisionQuestion(
                    Path.GetFileName(root), entry.IsDirectory, dir, Local: false,
                    New: new(entry.Size, entry.Modified.ToLocalTime().DateTime), Existing: FactsOf(root),
                    picked.Count - index - 1)).ConfigureAwait(false);
                if (choice == CollisionChoice.Cancel) throw new OperationCanceledException();
                if (choice == CollisionChoice.Skip) continue;
                // Uma pasta nao cabe num ficheiro, e ficar ao lado do que esta no disco e o
                // mesmo que renomear quando so ele e falta.
                if (choice == CollisionChoice.Rename) root = RemoteOperations.UniqueLocalPath(root);
            }
            string rootName = Path.GetFileName(root);

            IReadOnlyList<RemoteFileRef> files =
                await RemoteOperations.EnumerateFilesAsync(_fileSystem, entry, token, progress, queued.Count).ConfigureAwait(false);
            foreach (RemoteFileRef file in files)
            {
                // A primeira parte segue o nome escolhido: cada ficheiro sabe a sua raiz, e
                // num conflito multiplo a raiz tem uma folha que o nome de origem nao tem.
                string[] parts = file.RelativePath.Split('/').Select(RemotePath.ToSafeLocalName).ToArray();
                parts[0] = rootName;

                queued.Add(new(){
                    Direction = TransferDirection.Download,
                    RemotePath = file.Entry.FullPath,
                    LocalPath = Path.Combine(localDirectory, string.Join(Path.DirectorySeparatorChar, parts)),
                    Label = file.RelativePath,
                    Size = file.Entry.Size
                });
            }
        }
        Admit(queued);
    }

    /// <summary>
    /// Uma lista de caminhos soltos no explorador: ficheiros, pastas, o que couber. Uma
    /// pasta e perguntada uma vez pela raiz e so depois aberta em ficheiros, e o que se
    /// soltou ao mesmo tempo espera por vez, nao em paralelo.
    /// </summary>
    public async Task EnqueueUploadAsync(IEnumerable<string> localPaths, string remoteDirectory,
        CancellationToken token = default, IProgress<WalkProgress>? progress = null)
    {
        List<TransferItem> queued = new();
        string directory = RemotePath.Normalise(remoteDirectory);
        List<string> picked = localPaths.ToList();
        CollisionResolver resolver = new(OnCollision, Collision);

        for (int index = 0; index < picked.Count; index++)
        {
            string local = picked[index];
            token.ThrowIfCancellationRequested();

            // A raiz e o que se soltou, sem os pais: uma pasta parte no nome por baixo do
            // diretorio remoto; um ficheiro so.
            string rootName = Path.GetFileName(local.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (rootName.Length == 0) continue;

            string target = RemotePath.Combine(directory, rootName);
            if (await _fileSystem.ExistsAsync(target, token).ConfigureAwait(false))
            {
                RemoteEntry? existing = OnCollision is null ? null : await DescribeRemoteAsync(target, token).ConfigureAwait(false);
                CollisionChoice choice = await resolver.ResolveAsync(new CollisionQuestion(
                    rootName, Directory.Exists(local), existing?.IsDirectory ?? Directory.Exists(local), Local: true,
                    New: FactsOf(local), Existing: existing is null ? null
                        : new(existing.Size, existing.Modified.ToLocalTime().DateTime),
                    picked.Count - index - 1)).ConfigureAwait(false);
                if (choice == CollisionChoice.Cancel) throw new OperationCanceledException();
                if (choice == CollisionChoice.Skip) continue;
                if (choice == CollisionChoice.Rename) rootName = await RemoteOperations.UniqueRemoteNameAsync(_fileSystem, directory, rootName, token).ConfigureAwait(false);
            }

            foreach ((string source, string relative) in ExpandLocal(local))
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(new(queued.Count, Path.GetDirectoryName(source) ?? local));

                // O caminho relativo do que se abriu volta a apontar para a raiz resolvida.
                string[] parts = relative.Split('/');
                parts[0] = rootName;

                queued.Add(new(){
                    Direction = TransferDirection.Upload,
                    RemotePath = RemotePath.Combine(directory, string.Join('/', parts)),
                    LocalPath = source,
                    Label = relative,
                    Size = new FileInfo(source).Length
                });
            }
        }
        Admit(queued);
    }

    /// <summary>Nomes de ficheiro ou pasta soltos, nos dois sentidos e com quantos se quiser.</summary>
    public async Task EnqueueFilesAsync(IEnumerable<TransferRequest> requests, bool replaceExisting, CancellationToken token)
    {
        List<TransferItem> queued = new();
        List<TransferRequest> picked = requests.ToList();
        CollisionResolver resolver = new(OnCollision, Collision);

        for (int index = 0; index < picked.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            TransferRequest request = picked[index];
            string localPath = request.LocalPath;
            string remotePath = RemotePath.Normalise(request.RemotePath);
            bool toRemote = request.Direction == TransferDirection.Upload;

            if (!replaceExisting &&
                (toRemote ? await _fileSystem.ExistsAsync(remotePath, token).ConfigureAwait(false)
                          : File.Exists(localPath) || Directory.Exists(localPath)))
            {
                RemoteEntry? existing = OnCollision is null ? null : await DescribeRemoteAsync(remotePath, token).ConfigureAwait(false);
                FileFacts? remote = existing is null ? null : new(existing.Size, existing.Modified.ToLocalTime().DateTime);
                CollisionChoice choice = await resolver.ResolveAsync(new CollisionQuestion(
                    toRemote ? NameOf(remotePath) : Path.GetFileName(localPath), false,
                    toRemote ? (existing?.IsDirectory ?? false) : Directory.Exists(localPath), Local: toRemote,
                    toRemote ? FactsOf(localPath) : remote, toRemote ? remote : FactsOf(localPath),
                    picked.Count - index - 1)).ConfigureAwait(false);
                if (choice == CollisionChoice.Cancel) throw new OperationCanceledException();
                if (choice == CollisionChoice.Skip) continue;
                if (choice == CollisionChoice.Rename)
                    if (toRemote)
                    {
                        string parent = RemotePath.Parent(remotePath);
                        remotePath = RemotePath.Combine(parent, await RemoteOperations.UniqueRemoteNameAsync(_fileSystem, parent, NameOf(remotePath), token).ConfigureAwait(false));
                    }
                    else
                        localPath = RemoteOperations.UniqueLocalPath(localPath);
            }

            queued.Add(new(){
                Direction = request.Direction,
                RemotePath = remotePath,
                LocalPath = localPath,
                Label = request.Label,
                // Num envio, o tamanho vem do disco e nao do pedido.
                Size = toRemote && File.Exists(localPath) ? new FileInfo(localPath).Length : request.Size
            });
        }
        Admit(queued);
    }

    private static string NameOf(string remotePath) => remotePath[(remotePath.LastIndexOf('/') + 1)..];

    public void Cancel(Guid id) => Stop([id], removed: false);

    /// <summary>Cancela os indicados e marca-os como removidos.</summary>
    public void Remove(IReadOnlyCollection<Guid> ids) => Stop(ids, removed: true);

    public void CancelAll()
    {
        List<TransferItem> cancelled;
        lock (_gate)
        {
            cancelled = StopLocked(_all.Where(item => !item.IsFinished).ToList(), false);
            _pending.Clear();
        }

        Changed?.Invoke();
        ReportAll(cancelled);
    }

    private void Stop(IReadOnlyCollection<Guid> ids, bool removed)
    {
        HashSet<Guid> wanted = ids.ToHashSet();
        List<TransferItem> cancelled;
        lock (_gate)
            cancelled = StopLocked(_all.Where(item => !item.IsFinished && wanted.Contains(item.Id)).ToList(), removed);

        Changed?.Invoke();
        ReportAll(cancelled);
    }

    private static List<TransferItem> StopLocked(List<TransferItem> items, bool removed)
    {
        List<TransferItem> cancelled = new();
        foreach (TransferItem item in items)
        {
            item.Removed |= removed;
            item.Cancellation?.Cancel();

            // So o que ainda nao correu: o da vez recolhe o sinal quando largar o
            // ficheiro, e dar-lhe o estado aqui serve de nada.
            if (item.State == TransferState.Pending)
            {
                item.State = TransferState.Cancelled;
                item.FinishedAt = DateTime.Now;
                cancelled.Add(item);
            }
        }
        return cancelled;
    }

    private void ReportAll(List<TransferItem> items)
    {
        foreach (var item in items) Report(item);
    }

    /// <summary>Limpa a lista dos que ja acabaram; os em curso ficam.</summary>
    public void ClearFinished()
    {
        lock (_gate)
            _all.RemoveAll(item => item.IsFinished);

        Changed?.Invoke();
    }

    /// <summary>Espera que a fila fique vazia.</summary>
    public async Task DrainAsync()
    {
        while (true)
        {
            Task current;
            lock (_gate)
            {
                if (!_running && _pending.Count == 0) return;
                current = _pump;
            }
            await current.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        CancelAll();
        _shutdown.Cancel();
        _shutdown.Dispose();
    }

    private void Admit(List<TransferItem> queued)
    {
        if (queued.Count == 0) { Changed?.Invoke(); return; }

        lock (_gate)
        {
            foreach (TransferItem item in queued)
            {
                _all.Add(item);
                _pending.Enqueue(item);
            }
            if (!_running)
            {
                _running = true;
                _pump = Task.Run(PumpAsync);
            }
        }
        Changed?.Invoke();
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            TransferItem item;
            lock (_gate)
            {
                if (_pending.Count == 0) { _running = false; return; }
                item = _pending.Dequeue();
            }
            await RunAsync(item).ConfigureAwait(false);
        }
    }

    // Uma vez so por item, venha de onde vier o fecho.
    private void Report(TransferItem item)
    {
        lock (_gate)
        {
            if (item.Reported || !item.IsFinished) return;
            item.Reported = true;
            if (DropFinished) _all.Remove(item);
        }
        Finished?.Invoke(item);
    }

    /// <summary>Recebe para um parcial e move-o para o sitio definitivo.</summary>
    private async Task RunDownloadAsync(
        TransferItem item, IProgress<long> progress, CancellationToken token)
    {
        string? directory = Path.GetDirectoryName(item.LocalPath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        string partial = item.LocalPath + PartialSuffix;
        try
        {
            await using (FileStream destination = new(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await _fileSystem.DownloadAsync(item.RemotePath, destination, progress, token).ConfigureAwait(false);
            }

            // Sobre o existente: o impedimento foi avisado antes de a transferencia comecar.
            File.Move(partial, item.LocalPath, overwrite: true);
        }
        catch (Exception)
        {
            // Nao deixa o parcial para tras; o ficheiro real fica onde esta.
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>Cria os pais que faltam e transfere. Um ficheiro depende de a pasta existir.</summary>
    private async Task RunUploadAsync(TransferItem item, IProgress<long> progress, CancellationToken token)
    {
        await EnsureRemoteDirectoryAsync(RemotePath.Parent(item.RemotePath), token).ConfigureAwait(false);

        await using FileStream source = new(item.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await _fileSystem.UploadAsync(source, item.RemotePath, overwrite: true, progress, token).ConfigureAwait(false);
    }

    private async Task EnsureRemoteDirectoryAsync(string path, CancellationToken token)
    {
        string normalised = RemotePath.Normalise(path);
        if (normalised == "/" || await _fileSystem.ExistsAsync(normalised, token).ConfigureAwait(false)) return;

        await EnsureRemoteDirectoryAsync(RemotePath.Parent(normalised), token).ConfigureAwait(false);
        try
        {
            await _fileSystem.CreateDirectoryAsync(normalised, token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Outra ponta criou entretanto: confirma antes de rebentar com a transferencia.
            if (!await _fileSystem.ExistsAsync(normalised, token).ConfigureAwait(false)) throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { /* limpeza best-effort */ }
    }

    /// <summary>Um ficheiro vale por si; uma pasta abre-se pelo caminho relativo de cada interior.</summary>
    private static IEnumerable<(string Source, string Relative)> ExpandLocal(string path)
    {
        if (File.Exists(path))
        {
            yield return (path, Path.GetFileName(path));
            yield break;
        }
        if (!Directory.Exists(path)) yield break;

        string root = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            string within = Path.GetRelativePath(path, file).Replace(Path.DirectorySeparatorChar, '/');
            yield return (file, root + "/" + within);
        }
    }

    /// <summary>A ponte que converte a contagem de bytes do destino no avanco de um item.</summary>
    private sealed class ByteProgress : IProgress<long>
    {
        private readonly Action<long> _handler;
        public ByteProgress(Action<long> handler) => _handler = handler;
        public void Report(long value) => _handler(value);
    }
}
