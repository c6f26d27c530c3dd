/*
 * Unit tests for the panel's pure rules: parsing permission modes, POSIX path handling and
 * remembered collision answers. They also check trust-on-first-use host keys backed by a
 * known-hosts file in a fresh temporary folder.
 */
using RenveNex.Desktop.Connections;
using RenveNex.Desktop.Connections.Sftp;

namespace RenveNex.Tests.Sftp;

public class SftpRulesTests
{
    [Fact]
    public void ParsePermissions_takes_three_or_four_octal_digits_only()
    {
        // Octal 600 is 6×64 = 384, which sets the owner read and write bits.
        Assert.Equal((short)0b110_000_000, RemoteEntry.ParsePermissions("600"));
        // Surrounding spaces are trimmed and four digits are accepted: 0755 gives 7×64 + 5×8 + 5 =
        // 493.
        Assert.Equal((short)493, RemoteEntry.ParsePermissions(" 0755 "));
        Assert.Null(RemoteEntry.ParsePermissions("9x9"));
        // 8 is not an octal digit, 75 has too few digits and 17777 has too many, so each returns
        // null.
        Assert.Null(RemoteEntry.ParsePermissions("648"));
        Assert.Null(RemoteEntry.ParsePermissions("75"));
        Assert.Null(RemoteEntry.ParsePermissions("17777"));
    }

    [Fact]
    public void RemotePath_stays_posix_whatever_is_typed()
    {
        // Backslashes and doubled slashes collapse into single slashes, a leading slash is added
        // and the trailing one is dropped.
        Assert.Equal("/home/tester/a", RemotePath.Normalise(@"home\\tester//a/"));
        // An absolute second part replaces the base instead of being appended to it.
        Assert.Equal("/etc", RemotePath.Combine("/x", "/etc"));
        Assert.Equal("/x/y", RemotePath.Combine("/x/", "y"));
        Assert.Equal("/", RemotePath.Parent("/home"));
        Assert.Equal("/home", RemotePath.Parent("/home/tester/"));
        Assert.Equal("tester", RemotePath.Name("/home/tester/"));
        Assert.Equal("a_b_c", RemotePath.ToSafeLocalName("a:b\\c"));
        // A name that is nothing but dots and spaces falls back to ficheiro.
        Assert.Equal("ficheiro", RemotePath.ToSafeLocalName(" .. "));
    }

    [Fact]
    public async Task CollisionResolver_remembers_apply_to_rest_and_cancel_and_falls_back_to_policy()
    {
        var question = new CollisionQuestion("a.txt", false, false, true, null, null, 1);
        int asked = 0;
        // The answer carries apply-to-rest, so the second ResolveAsync returns Skip without
        // asking; asked stays at 1.
        var once = new CollisionResolver(_ => { asked++; return Task.FromResult(new CollisionAnswer(CollisionChoice.Skip, true)); }, CollisionPolicy.Rename);
        Assert.Equal(CollisionChoice.Skip, await once.ResolveAsync(question));
        Assert.Equal(CollisionChoice.Skip, await once.ResolveAsync(question));
        Assert.Equal(1, asked);

        // Cancel is remembered even though apply-to-rest is false: two calls ask only once, taking
        // asked from 1 to 2.
        var cancel = new CollisionResolver(_ => { asked++; return Task.FromResult(new CollisionAnswer(CollisionChoice.Cancel, false)); }, CollisionPolicy.Rename);
        await cancel.ResolveAsync(question);
        Assert.Equal(CollisionChoice.Cancel, await cancel.ResolveAsync(question));
        Assert.Equal(2, asked);

        // With no callback, the resolver uses the policy.
        Assert.Equal(CollisionChoice.Rename, await new CollisionResolver(null, CollisionPolicy.Rename).ResolveAsync(question));
        Assert.Equal(CollisionChoice.Overwrite, CollisionResolver.Without(CollisionPolicy.Overwrite));
        Assert.Equal(CollisionChoice.Skip, CollisionResolver.Without(CollisionPolicy.Skip));
    }

    [Fact]
    public void TrustOnFirstUse_remembers_a_new_host_key_and_refuses_a_changed_one()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "known_hosts.json");
        var trust = SftpLogin.TrustOnFirstUse(new KnownHosts(file), "127.0.0.1");

        // The first key is stored and then accepted again; a different key for the same host is
        // refused, and the stored one remains Known.
        Assert.True(trust("SHA256:um"));
        Assert.True(trust("SHA256:um"));
        Assert.False(trust("SHA256:outro"));
        Assert.Equal(KnownHostDecision.Known, new KnownHosts(file).Evaluate("127.0.0.1", "SHA256:um"));
    }
}
