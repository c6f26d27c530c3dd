/*
 * Tests the FTP transfer rules, some with fixed inputs and some against a local test server. It
 * covers how sizes, durations, directions and queue states are worded, and how transfers are
 * written as semicolon-separated CSV. It checks how TransferHistory sorts finished transfers into
 * completed and failed lists and turns them back into requests. It shows how certificate trust is
 * asked about and remembered through KnownHosts, how library trace lines are classified for the
 * session log, and which errors count as temporary. The history and certificate tests connect to
 * the server.
 */
using FluentFTP;
using FluentFTP.Exceptions;
using RenveNex.Core.Model;
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Ftp;
using RenveNex.Desktop.Connections.Sftp;

namespace RenveNex.Tests.Ftp;

public class FtpRulesTests
{
    /// <summary>
    /// Builds an upload item with fixed paths; size, bytes moved, state and attempt number are the
    /// only fields that vary.
    /// </summary>
    static TransferItem Item(long size = 0, long moved = 0, TransferState state = TransferState.Running, int attempt = 1) =>
        new() { Direction = TransferDirection.Upload, RemotePath = "/r", LocalPath = "/l", Label = "l", Size = size, Transferred = moved, State = state, Attempt = attempt };

    [Fact]
    public void Transfer_text_reads_sizes_durations_arrows_and_queue_states_the_portuguese_way()
    {
        // 1536 bytes is 1.5 KB and 5 << 28 is 1.25 GB, both with a decimal comma; 1023 stays in
        // bytes, and 2 << 20 is exactly 2 MB with no decimals.
        Assert.Equal(["1023 B", "1,5 KB", "2 MB", "1,25 GB"], new[] { 1023L, 1536, 2 << 20, 5L << 28 }.Select(TransferText.Size));
        // Under a second is shown in ms and under a minute in seconds with a decimal comma; 125 s
        // becomes 2 min with the seconds padded to 05.
        Assert.Equal(["250 ms", "1,5 s", "2 min 05 s"], new[] { 0.25, 1.5, 125 }.Select(s => TransferText.Duration(TimeSpan.FromSeconds(s))));
        Assert.Equal(("-->>", "<<--"), (TransferText.Arrow(TransferDirection.Upload), TransferText.Arrow(TransferDirection.Download)));

        Assert.Equal("em espera", TransferText.QueuedState(Item(state: TransferState.Pending)));
        Assert.Equal("a transferir", TransferText.QueuedState(Item()));
        // 50 of 200 bytes gives 25%; from the second attempt on, the attempt number is added, and
        // a set RetryAt replaces both with the retry time.
        Assert.Equal("25%", TransferText.QueuedState(Item(200, 50)));
        Assert.Equal("25% (tentativa 2)", TransferText.QueuedState(Item(200, 50, attempt: 2)));
        var retry = Item(200, 50, attempt: 2);
        retry.RetryAt = new DateTime(2026, 1, 1, 9, 5, 7);
        Assert.Equal("nova tentativa às 09:05:07", TransferText.QueuedState(retry));
    }

    [Fact]
    public void Transfer_csv_quotes_only_what_needs_it_and_disarms_formulas()
    {
        // A cell containing a semicolon or a quote is quoted, with inner quotes doubled. A cell
        // starting with =, - or + gets an apostrophe so that spreadsheets do not read it as a
        // formula. "+1;2" gets both, with the apostrophe inside the quotes.
        Assert.Equal(["simples", "\"a;b\"", "\"diz \"\"olá\"\"\"", "'=SOMA(A1)", "'-x", "\"'+1;2\""],
            new[] { "simples", "a;b", "diz \"olá\"", "=SOMA(A1)", "-x", "+1;2" }.Select(TransferCsv.Cell));

        var record = new TransferRecord(Guid.NewGuid(), TransferDirection.Download, "/aqui/a.txt", "/lá/a.txt", "a.txt",
            1234, new DateTime(2026, 3, 4, 5, 6, 7), null, 3, "550 não;existe");
        // Each row holds time, direction, both paths, size, attempts and reason, ending in CRLF;
        // the id, the a.txt label and the null field are not written, and the reason is quoted
        // because of its semicolon.
        Assert.Equal(TransferCsv.Header + "\r\n2026-03-04 05:06:07;Recepção;/aqui/a.txt;/lá/a.txt;1234;3;\"550 não;existe\"\r\n",
            TransferCsv.Format([record]));
    }

    [Fact]
    public async Task History_puts_each_finished_transfer_in_its_list_and_gives_them_back_as_requests()
    {
        using var scratch = new FtpScratch();
        var file = Path.Combine(scratch.Local, "a.txt");
        File.WriteAllText(file, "olá");
        await using var ftp = new FtpFileSystem(FtpHost.Vsftpd(TestServers.Ftp, FtpSecurity.None), TestServers.Password);
        await ftp.ConnectAsync(CancellationToken.None);
        // FtpFileSystem.Describe and IsTemporary tell the queue how to word a failure and whether
        // to retry it.
        using var queue = new TransferQueue(ftp) { Describe = FtpFileSystem.Describe, IsTemporary = FtpFileSystem.IsTemporary };
        var history = new TransferHistory();
        var recorded = new List<TransferList>();
        history.Recorded += (_, list) => recorded.Add(list);
        // Attach subscribes the history to the queue, so transfers that finish from here on are
        // recorded.
        history.Attach(queue);

        await queue.EnqueueUploadAsync([file], scratch.Remote);
        // A download of a file that is not on the server, so exactly one of the two transfers
        // fails.
        await queue.EnqueueDownloadAsync([new RemoteEntry("falta", scratch.Remote + "/falta", false, 3, default, 0)], scratch.Local);
        // DrainAsync lets both transfers finish before the lists are checked.
        await queue.DrainAsync();

        // Recorded fires once per finished transfer with the list it went into: the upload
        // completes and the download fails.
        Assert.Equal([TransferList.Completed, TransferList.Failed], recorded);
        var done = Assert.Single(history.Completed);
        // The file holds "olá", which is 4 bytes as written, since á takes two bytes in UTF-8.
        Assert.Equal((file, scratch.Remote + "/a.txt", 1, 4L), (done.LocalPath, done.RemotePath, done.Attempts, done.Size));
        Assert.NotNull(done.Duration);
        var failed = Assert.Single(history.Failed);
        Assert.EndsWith(scratch.Remote + "/falta", failed.Reason);
        Assert.Empty(history.Queued);

        // RequestsFor turns each failed record back into a request with the same direction, paths,
        // name and size, ready to be queued again.
        var again = Assert.Single(TransferHistory.RequestsFor(history.Failed));
        Assert.Equal(new TransferRequest(TransferDirection.Download, failed.LocalPath, scratch.Remote + "/falta", "falta", 3), again);
        history.Remove(TransferList.Failed, [failed.Id]);
        history.Clear(TransferList.Completed);
        Assert.Empty(history.Failed.Concat(history.Completed));
    }

    [Fact]
    public async Task An_untrusted_certificate_is_asked_about_refused_fails_the_login_changed_says_so_and_known_passes_silently()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("certs-").FullName, "known.json");
        var asked = new List<CertificateQuestion>();
        // Each call uses a fresh FtpFileSystem and KnownHosts over the same file, so any trust
        // written between calls is read back; ConfirmCertificate records every question and always
        // refuses.
        async Task<Exception?> Connect()
        {
            await using var ftp = new FtpFileSystem(FtpHost.Vsftpd(TestServers.Ftps, FtpSecurity.Explicit), TestServers.Password)
            {
                Known = new KnownHosts(file), ConfirmCertificate = question => { asked.Add(question); return false; },
            };
            try { await ftp.ConnectAsync(CancellationToken.None); return null; }
            catch (Exception e) { return e; }
        }

        // With no known fingerprint the user is asked, and the refusal makes the connection fail.
        Assert.NotNull(await Connect());
        var first = Assert.Single(asked);
        Assert.Equal(("127.0.0.1:2122", "CN=localhost", false), (first.Address, first.Subject, first.Changed));
        // The fingerprint is written as 32 upper-case hex bytes separated by colons.
        Assert.Matches("^([0-9A-F]{2}:){31}[0-9A-F]{2}$", first.Fingerprint);

        // A fingerprint of 64 zeros is trusted for the address, so the real certificate now counts
        // as changed, and the second question says so.
        new KnownHosts(file).Trust("127.0.0.1:2122", new string('0', 64));
        Assert.NotNull(await Connect());
        Assert.True(asked[1].Changed);

        // Trusting the real fingerprint, stored without colons, lets the connection through
        // without a third question.
        new KnownHosts(file).Trust("127.0.0.1:2122", first.Fingerprint.Replace(":", ""));
        Assert.Null(await Connect());
        Assert.Equal(2, asked.Count);
    }

    [Fact]
    public void Session_log_sorts_library_lines_drops_its_housekeeping_and_keeps_the_newest_lines()
    {
        // The Command and Response prefixes are stripped and the rest kept; a library trace
        // starting with '>' is dropped and gives null.
        Assert.Equal((LogKind.Command, "PWD"), FtpSessionLog.Classify(FtpTraceLevel.Info, "Command:  PWD", null));
        Assert.Equal((LogKind.Response, "257 \"/\""), FtpSessionLog.Classify(FtpTraceLevel.Verbose, "Response: 257 \"/\"", null));
        Assert.Null(FtpSessionLog.Classify(FtpTraceLevel.Verbose, "> GetListing(\"/\")", null));
        Assert.Equal((LogKind.Warning, "Lento"), FtpSessionLog.Classify(FtpTraceLevel.Warn, "Lento", null));
        // An exception's message is appended after an em dash.
        Assert.Equal((LogKind.Error, "Falhou — fim"), FtpSessionLog.Classify(FtpTraceLevel.Error, "Falhou", new IOException("fim")));
        // The TLS success trace is reworded in Portuguese, keeping only the cipher suite.
        Assert.Equal((LogKind.Status, "Ligação TLS estabelecida (TLS_AES_256_GCM_SHA384)"), FtpSessionLog.Classify(FtpTraceLevel.Info,
            "FTPS authentication successful, protocol = Tls13, cipher suite = TLS_AES_256_GCM_SHA384, lib = .NET", null));

        var log = new FtpSessionLog();
        // Capacity + 1 lines are appended, so the first is dropped; Since counts positions over
        // all lines ever appended, so Since(Capacity) yields only the last one.
        for (var i = 0; i <= FtpSessionLog.Capacity; i++) log.Append(LogKind.Status, "linha " + i);
        Assert.Equal(FtpSessionLog.Capacity, log.Lines.Count);
        Assert.Equal("linha 1", log.Lines[0].Text);
        Assert.Equal(["linha 10000"], log.Since(FtpSessionLog.Capacity).Select(l => l.Text));
    }

    [Fact]
    public void Only_a_4xx_reply_or_a_broken_connection_is_worth_another_try()
    {
        // A 4xx reply counts as temporary and a 5xx does not; an FtpException wrapping an
        // IOException counts too, while an unrelated exception does not.
        Assert.True(FtpFileSystem.IsTemporary(new FtpCommandException("421", "Cheio")));
        Assert.False(FtpFileSystem.IsTemporary(new FtpCommandException("550", "Não existe")));
        Assert.True(FtpFileSystem.IsTemporary(new FtpException("x", new IOException("cortada"))));
        Assert.False(FtpFileSystem.IsTemporary(new FileNotFoundException()));
        // Describe starts its text with the server's reply code.
        Assert.StartsWith("O servidor respondeu 550: ", FtpFileSystem.Describe(new FtpCommandException("550", "Não existe")));
    }
}
