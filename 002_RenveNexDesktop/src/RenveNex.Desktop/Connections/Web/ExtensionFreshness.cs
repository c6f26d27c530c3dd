namespace RenveNex.Desktop.Connections.Web;

/// <summary>Whether extensions were already installed into a profile of the current shape.</summary>
/// <remarks>Handing an extension to the loader at creation is only a preference; an entry already
/// on record keeps the one an older build put there, and nothing reinstalls it. Recording what the
/// copy was built from tells a profile of this build apart from one an older build lived in.</remarks>
public static class ExtensionFreshness
{
    public const string FileName = "renvenex-extension.sha256";

    /// <param name="fingerprint">
    /// <see cref="ExtensionSet.Fingerprint"/>. Not directory listings: an edit in place leaves
    /// those untouched while changing what is there.
    /// </param>
    public static async Task<bool> IsCurrentAsync(string profileFolder, string fingerprint)
    {
        var recorded = Path.Combine(profileFolder, FileName);
        if (!File.Exists(recorded))
            return false;
        var previous = await File.ReadAllTextAsync(recorded);
        return string.Equals(previous.Trim(), fingerprint, StringComparison.Ordinal);
    }

    public static async Task RememberAsync(string profileFolder, string fingerprint)
    {
        Directory.CreateDirectory(profileFolder);
        await File.WriteAllTextAsync(Path.Combine(profileFolder, FileName), fingerprint);
    }
}
