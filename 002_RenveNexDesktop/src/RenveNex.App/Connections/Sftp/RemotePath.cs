using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RenveNex.App.Connections.Sftp;

/// <summary>
/// Remote paths always use forward slashes, no matter which system the local code is running
/// on, for both the SFTP and the FTP connection.
/// </summary>
public static class RemotePath
{
    public const char Separator = '/';

    public static string Combine(string directory, string name)
    {
        if (string.IsNullOrEmpty(name))
            return directory;
        // A name that starts with a slash replaces the directory instead of being appended.
        if (name[0] == '/')
            return Normalise(name);

        string parent = string.IsNullOrEmpty(directory) ? "/" : directory.TrimEnd('/');
        return Normalise(parent + "/" + name);
    }

    public static string Parent(string path)
    {
        string normalised = Normalise(path).TrimEnd('/');
        int cut = normalised.LastIndexOf('/');
        // The root is its own parent, and "/a" gives "/".
        return cut <= 0 ? "/" : normalised[..cut];
    }

    public static string Name(string path)
    {
        string normalised = Normalise(path).TrimEnd('/');
        int cut = normalised.LastIndexOf('/');
        // For "/" this returns an empty string.
        return cut < 0 ? normalised : normalised[(cut + 1)..];
    }

    /// <summary>
    /// Collapses repeated separators, converts <c>\</c> to <c>/</c> and keeps a single leading
    /// slash, so two spellings of the same place compare equal.
    /// </summary>
    public static string Normalise(string path)
    {
        // Null, empty and blank paths all mean the root.
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        StringBuilder builder = new(path.Length);
        bool previousWasSeparator = false;
        string unified = path.Replace('\\', '/');

        foreach (char current in unified)
        {
            if (current == '/')
            {
                if (!previousWasSeparator)
                    builder.Append('/');
                previousWasSeparator = true;
                continue;
            }
            builder.Append(current);
            previousWasSeparator = false;
        }

        string result = builder.ToString();
        // A lone "/" is kept, and "a//b/" becomes "/a/b". "." and ".." segments are left as they
        // are.
        if (result.Length > 1)
            result = result.TrimEnd('/');
        return result.StartsWith('/') ? result : "/" + result;
    }

    /// <summary>
    /// A name safe to use as a file on the local machine: separators and other characters that
    /// Windows refuses are replaced so a download never fails on an awkward filename.
    /// </summary>
    public static string ToSafeLocalName(string remoteName)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new(remoteName.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        // Names made only of dots or spaces, such as "..", end up empty and get the fallback name.
        safe = safe.Trim().Trim('.');
        return safe.Length > 0 ? safe : "ficheiro";
    }
}
