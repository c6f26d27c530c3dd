/*
 * Runs `Updater` against a real HTTP feed on loopback. `LoopbackFeed` keeps a map from relative
 * path to bytes, serves it with `HttpListener`, and signs whatever it publishes with its own ECDsa
 * key. The `Updater`s it builds trust only that key. Each test publishes a signed or spoiled
 * release, or a signed history, then checks what `CheckAsync`, `DownloadAsync` and `HistoryAsync`
 * report, and what is left in `Available` afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RenveNex.Core.Updates;

namespace RenveNex.Tests.Updates;

/// <summary>A feed on 127.0.0.1 that the test fills and signs with its own key.</summary>
internal sealed class LoopbackFeed : IDisposable
{
    /// <summary>
    /// Served paths are relative to `Base`, and lookups are case-sensitive.
    /// </summary>
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);

    public ECDsa Key { get; } = ReleaseSignature.NewKey();
    public Uri Base { get; }
    /// <summary>
    /// 4096 random bytes stand as the package file; `Publish` serves these bytes under every
    /// entry's file name.
    /// </summary>
    public byte[] Package { get; } = RandomNumberGenerator.GetBytes(4096);

    public LoopbackFeed()
    {
        // Binding a `TcpListener` to port 0 lets the OS choose a free port, which is then released
        // for `HttpListener`; an `HttpListener` prefix must name a concrete port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // `HttpListener` prefixes must end in a slash, and the served path is whatever follows
        // this base path.
        Base = new Uri($"http://127.0.0.1:{port}/feed/");
        _listener.Prefixes.Add(Base.AbsoluteUri);
        _listener.Start();
        // The serving loop runs unobserved until `Dispose` closes the listener.
        _ = ServeAsync();
    }

    /// <summary>
    /// Size and lowercase SHA-256 hex come from the bytes given. Passing a changed copy therefore
    /// yields an entry that disagrees with the `Package` the feed actually serves.
    /// </summary>
    public static ReleaseEntry Entry(string version, byte[] package) => new(ReleaseEntry.ProductId, Channels.Stable,
        Platforms.MacArm64, version, "CYMENEX Connect " + version + ".pkg", package.Length,
        Convert.ToHexStringLower(SHA256.HashData(package)), ["Novidade"], DateTimeOffset.UtcNow);

    /// <summary>Publishes <paramref name="entry"/> with <paramref name="signer"/> (the feed's key by default).</summary>
    public void Publish(ReleaseEntry entry, ECDsa? signer = null, bool tamper = false)
    {
        var text = entry.ToJson();
        // Signing comes before the optional tampering, so a tampered text no longer matches its
        // signature.
        var signature = ReleaseSignature.Sign(text, signer ?? Key);
        if (tamper) text = text.Replace("Novidade", "Novidadf");
        // Each publish replaces the single `latest.json` for the stable channel and the macOS
        // arm64 platform.
        Put($"{Channels.Stable}/{Platforms.MacArm64}/latest.json", ServiceProtocol.Line(new SignedRelease(text, signature)));
        // The key is the escaped file name because the request's `AbsolutePath` keeps the spaces
        // in «CYMENEX Connect x.pkg» escaped.
        _files[$"{Channels.Stable}/{Platforms.MacArm64}/{Uri.EscapeDataString(entry.File)}"] = Package;
    }

    public void Put(string path, string text) => _files[path] = Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// The updater trusts only this feed's public key; `installed` is parsed with `Version.Parse`,
    /// so two to four parts are accepted.
    /// </summary>
    public Updater Updater(string installed, string folder) => new(new HttpClient(), Base, Platforms.MacArm64,
        Channels.Stable, Version.Parse(installed), folder, [ReleaseSignature.PublicKey(Key)]);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // `Dispose` closes the listener, which faults the pending `GetContextAsync`; that ends
            // the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            // For example, a request for «/feed/stable/…/latest.json» becomes the key
            // «stable/…/latest.json».
            var path = context.Request.Url!.AbsolutePath[Base.AbsolutePath.Length..];
            if (_files.TryGetValue(path, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it, whether a body was written or the status is 404.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Key.Dispose();
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own feed, key and download
/// folder.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly LoopbackFeed _feed = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("updater-").FullName;

    public void Dispose()
    {
        _feed.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task NewerSignedRelease_IsOffered_AndItsDownloadMatches()
    {
        _feed.Publish(LoopbackFeed.Entry("1.2.0", _feed.Package));
        var updater = _feed.Updater("1.1.9.0", _folder);

        var result = await updater.CheckAsync(TestContext.Current.CancellationToken);

        Assert.Equal(CheckStatus.Available, result.Status);
        Assert.Equal("1.2.0", updater.Available?.Version);
        Assert.NotNull(updater.Signed);
        var path = await updater.DownloadAsync(null, TestContext.Current.CancellationToken);
        Assert.Equal(_folder, Path.GetDirectoryName(path));
        Assert.True(await Updater.MatchesAsync(path, updater.Available!, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task SameVersion_IsUpToDate_AndWithdrawsTheOffer()
    {
        _feed.Publish(LoopbackFeed.Entry("1.2.0", _feed.Package));
        var updater = _feed.Updater("1.1.0", _folder);
        await updater.CheckAsync(TestContext.Current.CancellationToken);
        // The feed now offers the installed version itself, so the second check must both say up
        // to date and withdraw the 1.2.0 offer from the first.
        _feed.Publish(LoopbackFeed.Entry("1.1.0", _feed.Package));

        var result = await updater.CheckAsync(TestContext.Current.CancellationToken);

        Assert.Equal(CheckStatus.UpToDate, result.Status);
        Assert.Null(updater.Available);
    }

    [Fact]
    public async Task BadSignature_WrongKey_AndTheProductsEmptyKeys_AreRejectedWithTheReason()
    {
        var entry = LoopbackFeed.Entry("1.2.0", _feed.Package);
        var updater = _feed.Updater("1.0.0", _folder);
        var ct = TestContext.Current.CancellationToken;

        _feed.Publish(entry, tamper: true);
        var tampered = await updater.CheckAsync(ct);
        using (var other = ReleaseSignature.NewKey()) _feed.Publish(entry, other);
        var otherKey = await updater.CheckAsync(ct);
        _feed.Publish(entry);
        // This updater is built without a key list, so even a correctly signed release has nothing
        // to verify against.
        var withoutKeys = await new Updater(new HttpClient(), _feed.Base, Platforms.MacArm64, Channels.Stable,
            new Version(1, 0, 0), _folder).CheckAsync(ct);

        foreach (var result in new[] { tampered, otherKey, withoutKeys })
        {
            Assert.Equal(CheckStatus.Rejected, result.Status);
            Assert.Equal("assinatura inválida", result.Reason);
        }
        // None of the three checks may leave an offer behind.
        Assert.Null(updater.Available);
    }

    [Fact]
    public async Task NoServer_IsNoConnection_AndKeepsTheLastOffer()
    {
        _feed.Publish(LoopbackFeed.Entry("1.2.0", _feed.Package));
        var updater = _feed.Updater("1.0.0", _folder);
        await updater.CheckAsync(TestContext.Current.CancellationToken);
        // With the listener closed, the next request cannot connect.
        _feed.Dispose();

        var result = await updater.CheckAsync(TestContext.Current.CancellationToken);

        Assert.Equal(CheckStatus.NoConnection, result.Status);
        // A failed connection keeps the offer from the earlier successful check.
        Assert.Equal("1.2.0", updater.Available?.Version);
    }

    [Fact]
    public async Task DownloadedFileWithAnotherHash_IsRefused()
    {
        var other = (byte[])_feed.Package.Clone();
        other[0] ^= 1;
        // The entry describes the changed copy, but the feed serves the original `Package`, so the
        // download completes and only the hash comparison catches it.
        _feed.Publish(LoopbackFeed.Entry("1.2.0", other));
        var updater = _feed.Updater("1.0.0", _folder);
        await updater.CheckAsync(TestContext.Current.CancellationToken);

        var path = await updater.DownloadAsync(null, TestContext.Current.CancellationToken);

        Assert.False(await Updater.MatchesAsync(path, updater.Available!, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task History_IsReadOnlyWhenItsSignatureVerifies()
    {
        var text = ReleaseHistoryDocument.Empty(Channels.Stable)
            .With(new HistoryRelease("1.2.0", DateTimeOffset.UtcNow, ["Novidade"])).ToJson();
        _feed.Put($"{Channels.Stable}/historico.json", text);
        // The history signature is a separate file over the exact JSON text.
        _feed.Put($"{Channels.Stable}/historico.json.sig", ReleaseSignature.Sign(text, _feed.Key));
        var updater = _feed.Updater("1.0.0", _folder);

        var history = await updater.HistoryAsync(TestContext.Current.CancellationToken);
        // Changing the served text after signing must make `HistoryAsync` return null instead of a
        // history.
        _feed.Put($"{Channels.Stable}/historico.json", text.Replace("1.2.0", "9.9.9"));
        var forged = await updater.HistoryAsync(TestContext.Current.CancellationToken);

        Assert.Equal("1.2.0", Assert.Single(history!.Releases).Version);
        Assert.Null(forged);
    }
}
