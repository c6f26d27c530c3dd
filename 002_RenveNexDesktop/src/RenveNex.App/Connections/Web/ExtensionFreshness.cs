using System.IO;
namespace RenveNex.App.Connections.Web;

/// <summary>Tells whether a folder's extension is still current for a given fingerprint. The
/// check uses only the fingerprint recorded when it was last extracted. It does not look at the
/// folder's present contents.</summary>
/// <remarks>With nothing recorded, the folder counts as not current.</remarks>
public static class ExtensionFreshness
{
    /// <summary>The file holding the fingerprint the folder's extension was last extracted
    /// under.</summary>
    public const string FileName = "renvenex-extension.sha256";

    /// <summary>True only if <paramref name="profileFolder"/> has
    /// <paramref name="fingerprint"/> on record. The comparison is exact, after trimming the
    /// recorded text.</summary>
    public static async Task<bool> IsCurrentAsync(string profileFolder, string fingerprint)
    {
        var recorded = Path.Combine(profileFolder, FileName);
        // A folder that was never extracted, or that lost its record, counts as stale and will be
        // extracted again.
        if (!File.Exists(recorded))
            return false;
        // Trimming lets a trailing newline in the file still match. The ordinal comparison is
        // case-sensitive, so "ABC" and "abc" differ.
        return string.Equals((await File.ReadAllTextAsync(recorded)).Trim(), fingerprint,
            StringComparison.Ordinal);
    }

    /// <summary>Records the fingerprint, creating the folder if needed.</summary>
    public static async Task RememberAsync(string profileFolder, string fingerprint)
    {
        Directory.CreateDirectory(profileFolder);
        // The check reads only this file. Recording it before extraction has finished would make a
        // partly written folder count as current.
        await File.WriteAllTextAsync(Path.Combine(profileFolder, FileName), fingerprint);
    }
}
