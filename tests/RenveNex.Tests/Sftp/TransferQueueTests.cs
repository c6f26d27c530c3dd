/*
 * Runs TransferQueue against the loopback sshd and checks its retry and cancel rules and its
 * collision policies. Each test enqueues uploads or downloads, awaits DrainAsync, and then
 * inspects the items passed to Finished, the Retrying events and the files left on disk.
 */
using RenveNex.Desktop.Connections.Sftp;

namespace RenveNex.Tests.Sftp;

public class TransferQueueTests
{
    [Fact]
    public async Task A_temporary_failure_is_retried_until_the_attempts_run_out_and_a_lasting_one_is_not()
    {
        using var scratch = await SftpScratch.OpenAsync();
        var locked = RemotePath.Combine(scratch.Remote, "fechada");
        await scratch.Files.CreateDirectoryAsync(locked);
        // Mode 500 (octal) leaves the owner read and execute but no write, so uploading into this
        // folder fails with permission denied.
        await scratch.Files.ChangePermissionsAsync(locked, Convert.ToInt16("500", 8));
        var file = Path.Combine(scratch.Local, "a.txt");
        File.WriteAllText(file, "olá");

        // IsTemporary is overridden to classify the same permission error first as temporary and
        // then as lasting.
        foreach (var temporary in new[] { true, false })
        {
            using var queue = new TransferQueue(scratch.Session)
            {
                MaxAttempts = 3, RetryDelays = [TimeSpan.FromMilliseconds(5)], IsTemporary = _ => temporary,
            };
            var retries = 0;
            var finished = new List<TransferItem>();
            queue.Retrying += (_, _, delay) => { retries++; Assert.Equal(TimeSpan.FromMilliseconds(5), delay); };
            queue.Finished += finished.Add;

            await queue.EnqueueUploadAsync([file], locked);
            await queue.DrainAsync();

            var item = Assert.Single(finished);
            Assert.Equal(TransferState.Failed, item.State);
            Assert.Equal(temporary ? 3 : 1, item.Attempt);
            Assert.Equal(temporary ? 2 : 0, retries);
            Assert.Equal("Sem permissão para esta operação no servidor.", item.Error);
            Assert.NotNull(item.FinishedAt);
            // An item that has finished has no pending retry time left.
            Assert.Null(item.RetryAt);
        }
    }

    [Fact]
    public async Task Cancelling_an_item_waiting_to_retry_ends_it_once_as_cancelled()
    {
        using var scratch = await SftpScratch.OpenAsync();
        using var queue = new TransferQueue(scratch.Session)
        {
            MaxAttempts = 5, RetryDelays = [TimeSpan.FromMinutes(1)], IsTemporary = _ => true,
        };
        // Continuations run asynchronously, so the test doesn't resume inside the queue's Retrying
        // handler.
        var waiting = new TaskCompletionSource<TransferItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        var finished = 0;
        queue.Retrying += (item, _, _) => waiting.TrySetResult(item);
        queue.Finished += _ => finished++;

        await queue.EnqueueDownloadAsync([new RemoteEntry("falta", scratch.Remote + "/falta", false, 1, default, 0)], scratch.Local);
        var pending = await waiting.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.NotNull(pending.RetryAt);
        queue.Cancel(pending.Id);
        await queue.DrainAsync().WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(TransferState.Cancelled, pending.State);
        Assert.Equal(1, pending.Attempt);
        // Finished is raised exactly once, for the cancellation, and no partial file is left in
        // the local folder.
        Assert.Equal(1, finished);
        Assert.Empty(Directory.GetFiles(scratch.Local));
    }

    [Theory]
    [InlineData(CollisionPolicy.Rename, "novo", "velho")]
    [InlineData(CollisionPolicy.Overwrite, "novo", null)]
    [InlineData(CollisionPolicy.Skip, "velho", null)]
    public async Task An_upload_onto_an_existing_name_follows_the_policy(CollisionPolicy policy, string atName, string? atRenamed)
    {
        using var scratch = await SftpScratch.OpenAsync();
        await scratch.PutAsync("a.txt", "velho");
        File.WriteAllText(Path.Combine(scratch.Local, "a.txt"), "novo");
        // Without an OnCollision callback, the queue follows the policy. Rename writes the new
        // file as a (2).txt and keeps the old a.txt, Overwrite replaces a.txt, and Skip leaves it
        // unchanged.
        using var queue = new TransferQueue(scratch.Session) { Collision = policy };

        await queue.EnqueueUploadAsync([Path.Combine(scratch.Local, "a.txt")], scratch.Remote);
        await queue.DrainAsync();

        Assert.Equal(atName, File.ReadAllText(Path.Combine(scratch.Remote, policy == CollisionPolicy.Rename ? "a (2).txt" : "a.txt")));
        if (atRenamed != null) Assert.Equal(atRenamed, File.ReadAllText(Path.Combine(scratch.Remote, "a.txt")));
        // Only Rename adds a second file.
        Assert.Equal(policy == CollisionPolicy.Rename ? 2 : 1, Directory.GetFiles(scratch.Remote).Length);
    }

    [Fact]
    public async Task A_download_asks_once_when_told_to_apply_to_the_rest_and_renames_beside_what_is_there()
    {
        using var scratch = await SftpScratch.OpenAsync();
        await scratch.PutAsync("a.txt", "A");
        await scratch.PutAsync("b.txt", "B");
        File.WriteAllText(Path.Combine(scratch.Local, "a.txt"), "local a");
        File.WriteAllText(Path.Combine(scratch.Local, "b.txt"), "local b");
        var questions = new List<CollisionQuestion>();
        using var queue = new TransferQueue(scratch.Session)
        {
            Collision = CollisionPolicy.Skip,
            OnCollision = question => { questions.Add(question); return Task.FromResult(new CollisionAnswer(CollisionChoice.Rename, true)); },
        };

        var entries = await scratch.Session.ListAsync(scratch.Remote, CancellationToken.None);
        await queue.EnqueueDownloadAsync(entries, scratch.Local);
        await queue.DrainAsync();

        var question = Assert.Single(questions);
        Assert.False(question.Local);
        // Existing describes the local a.txt: the seven bytes of "local a" and its write time.
        Assert.Equal(new FileFacts(7, File.GetLastWriteTime(Path.Combine(scratch.Local, "a.txt"))), question.Existing);
        Assert.Equal("A", File.ReadAllText(Path.Combine(scratch.Local, "a (2).txt")));
        Assert.Equal("B", File.ReadAllText(Path.Combine(scratch.Local, "b (2).txt")));
        Assert.Equal("local a", File.ReadAllText(Path.Combine(scratch.Local, "a.txt")));
        // No .renvenex-part files are left behind once the queue has drained.
        Assert.Empty(Directory.GetFiles(scratch.Local, "*.renvenex-part"));
    }
}
