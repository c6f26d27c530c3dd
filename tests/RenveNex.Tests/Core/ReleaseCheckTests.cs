/*
 * Tests ReleaseCheck.Validate, which takes a release entry's JSON, its ECDSA signature, this
 * install's channel, platform and version, and the trusted public keys. It answers Newer, UpToDate
 * or Rejected with a reason. A single key pair is made once for the class. Validate signs each
 * entry's JSON with it before checking, so in most tests the signature holds and only the field
 * under test decides the outcome.
 */
using System.Security.Cryptography;
using RenveNex.Core.Updates;

namespace RenveNex.Tests.Core;

public class ReleaseCheckTests
{
    private static readonly ECDsa Key = ReleaseSignature.NewKey();
    private static readonly string[] Keys = [ReleaseSignature.PublicKey(Key)];

    /// <summary>
    /// The default entry is stable Windows x64 1.10.0 with a size of 1,000,000 and a 64-character
    /// lower-case hash. Each Rejected row changes one field of it with "with".
    /// </summary>
    private static ReleaseEntry Entry(string version = "1.10.0") => new(
        ReleaseEntry.ProductId, Channels.Stable, Platforms.WindowsX64, version, "CYMENEX-Connect-" + version + ".msi",
        1_000_000, new string('a', 64), ["Correções"], DateTimeOffset.UnixEpoch);

    private static ReleaseValidation Validate(ReleaseEntry entry, string installed = "1.9.0")
    {
        var json = entry.ToJson();
        return ReleaseCheck.Validate(json, ReleaseSignature.Sign(json, Key), Channels.Stable, Platforms.WindowsX64,
            Version.Parse(installed), Keys);
    }

    [Fact]
    public void A_signature_holds_only_for_its_text_and_its_key()
    {
        var signature = ReleaseSignature.Sign("{\"version\":\"1.0.0\"}", Key);
        using var other = ReleaseSignature.NewKey();

        Assert.True(ReleaseSignature.IsValid("{\"version\":\"1.0.0\"}", signature, Keys));
        Assert.False(ReleaseSignature.IsValid("{\"version\":\"9.0.0\"}", signature, Keys));
        // A valid signature checked against a list that holds only another key's public key must
        // fail.
        Assert.False(ReleaseSignature.IsValid("{\"version\":\"1.0.0\"}", signature, [ReleaseSignature.PublicKey(other)]));
    }

    [Fact]
    public void Versions_compare_by_number_not_by_text()
    {
        // Versions are compared as numbers: 10 > 9, so 1.10.0 beats 1.9.0, although "1.9" sorts
        // after "1.10" as text.
        Assert.Equal(ReleaseStatus.Newer, Validate(Entry("1.10.0"), installed: "1.9.0").Status);
        Assert.Equal(ReleaseStatus.UpToDate, Validate(Entry("1.9.0"), installed: "1.10.0").Status);
        Assert.Equal(ReleaseStatus.UpToDate, Validate(Entry("1.10.0"), installed: "1.10.0.7").Status);
    }

    /// <summary>
    /// Each row pairs the start of the expected reason with one broken field: product, test
    /// channel, other platform, two-part version, non-numeric minimum version, a path or a .pkg
    /// file name, zero size, or an upper-case hash.
    /// </summary>
    public static TheoryData<string, ReleaseEntry> Rejected => new()
    {
        { "produto", Entry() with { Product = "outro" } },
        { "canal", Entry() with { Channel = Channels.Test } },
        { "plataforma", Entry() with { Platform = Platforms.MacArm64 } },
        { "versão", Entry() with { Version = "1.10" } },
        { "versão mínima", Entry() with { MinimumVersion = "1.x.0" } },
        { "ficheiro", Entry() with { File = "../CYMENEX-Connect.msi" } },
        { "ficheiro", Entry() with { File = "CYMENEX-Connect.pkg" } },
        { "tamanho", Entry() with { Size = 0 } },
        { "sha256", Entry() with { Sha256 = new string('A', 64) } },
    };

    [Theory]
    [MemberData(nameof(Rejected))]
    public void Entries_that_do_not_fit_this_install_are_rejected_with_the_reason(string reason, ReleaseEntry entry)
    {
        var validation = Validate(entry);

        Assert.Equal(ReleaseStatus.Rejected, validation.Status);
        Assert.StartsWith(reason, validation.Reason);
    }

    [Fact]
    public void An_entry_whose_signature_does_not_match_is_rejected_before_it_is_read()
    {
        var json = Entry().ToJson();
        // The text is altered after the original was signed, so the signature check must fail
        // before the JSON is parsed.
        var validation = ReleaseCheck.Validate(json.Replace("1.10.0", "9.10.0"), ReleaseSignature.Sign(json, Key),
            Channels.Stable, Platforms.WindowsX64, new Version(1, 9, 0), Keys);

        // Entry is null because nothing was read from the refused text.
        Assert.Equal((ReleaseStatus.Rejected, null, "assinatura inválida"), (validation.Status, validation.Entry, validation.Reason));
    }
}
