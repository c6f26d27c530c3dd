using System.Text;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Remote paths are always POSIX strings (<c>/</c>), even when the client runs on Windows, so the
/// usual <c>Path.Combine</c> cannot be used: it would produce backslashes. Local paths keep using
/// the platform's own conventions.
/// </summary>
public static class RemotePath
{
    public const char Separator = '/';

    /// <summary>
    /// Joins a directory with a name. An absolute <paramref name="name"/> is returned as-is so
    /// that double-clicking <c>/etc</c> inside a folder does not produce <c>/x//etc</c>.
    /// </summary>
    public static string Combine(string directory, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return directory;
        }
        if (name[0] == Separator)
        {
            return Normalise(name);
        }
        return Normalise((string.IsNullOrEmpty(directory) ? "/" : directory.TrimEnd(Separator))
            + Separator + name);
    }

    public static string Parent(string path)
    {
        var normalised = Normalise(path).TrimEnd(Separator);
        var slash = normalised.LastIndexOf(Separator);
        return slash <= 0 ? "/" : normalised[..slash];
    }

    public static string Name(string path)
    {
        var normalised = Normalise(path).TrimEnd(Separator);
        var slash = normalised.LastIndexOf(Separator);
        return slash < 0 ? normalised : normalised[(slash + 1)..];
    }

    /// <summary>
    /// Collapses repeated separators and guarantees a leading <c>/</c>. Windows separators are
    /// accepted because paths are sometimes typed that way.
    /// </summary>
    public static string Normalise(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        var builder = new StringBuilder(path.Length);
        var previousSeparator = false;
        foreach (var c in path.Replace('\\', Separator))
        {
            if (c == Separator)
            {
                if (!previousSeparator)
                {
                    builder.Append(Separator);
                }
                previousSeparator = true;
            }
            else
            {
                builder.Append(c);
                previousSeparator = false;
            }
        }

        var result = builder.ToString();
        if (result.Length > 1)
        {
            result = result.TrimEnd(Separator);
        }
        return result.StartsWith(Separator) ? result : Separator + result;
    }

    /// <summary>
    /// Removes the characters Windows refuses in a file name, so a remote name dragged onto the
    /// local list yields a usable path. <c>:</c> and <c>\</c> are the usual offenders.
    /// </summary>
    public static string ToSafeLocalName(string remoteName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(remoteName
            .Select(c => c is ':' or '\\' || Array.IndexOf(invalid, c) >= 0 ? '_' : c)
            .ToArray());
        cleaned = cleaned.Trim().Trim('.');
        return cleaned.Length == 0 ? "ficheiro" : cleaned;
    }
}
