namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// One file or folder on a connected remote.
/// </summary>
public sealed record RemoteEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTimeOffset Modified,
    short Permissions)
{
    /// <summary>
    /// Whether the remote marked this as a symbolic link, which matters to any caller that
    /// would download by this record's <see cref="Size"/>: a link's own size is the length
    /// of its target path, not of what the link points at.
    /// </summary>
    public bool IsSymbolicLink { get; init; }

    /// <summary>
    /// Convenience for display - octal.
    /// </summary>
    public string PermissionsText => Convert.ToString(Permissions & 0x1FF, 8).PadLeft(3, '0');

    /// <summary>
    /// The last change in local time, or empty when the remote gave none.
    /// </summary>
    public string ModifiedText =>
        Modified == DateTimeOffset.MinValue ? "" : Modified.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Nine owner/group/other rwx glyphs from the permission bits.
    /// </summary>
    public string PermissionsGlyphs
    {
        get
        {
            var glyphs = new char[9];
            for (var i = 0; i < 9; i++)
                glyphs[i] = (Permissions & (1 << (8 - i))) != 0
                    ? "rwx"[i % 3]
                    : '-';

            return new string(glyphs);
        }
    }

    /// <summary>
    /// The size in binary units, empty for a folder.
    /// </summary>
    public string SizeText
    {
        get
        {
            if (IsDirectory)
                return "";

            const string units = "B,KB,MB,GB,TB";
            var names = units.Split(',');
            var scaled = (double)Size;
            var unit = 0;
            while (scaled >= 1024 && unit < names.Length - 1)
            {
                scaled /= 1024;
                unit++;
            }

            return unit == 0
                ? Size + " " + names[unit]
                : scaled.ToString("0.#", Portuguese.Numbers) + " " + names[unit];
        }
    }

    /// <summary>
    /// A mode typed as three or four octal digits ("644", "0755"); null when it is not one.
    /// </summary>
    public static short? ParsePermissions(string text)
    {
        text = text.Trim();
        return text.Length is 3 or 4 && text.All(c => c is >= '0' and <= '7') ? Convert.ToInt16(text, 8) : null;
    }

    /// <summary>
    /// Packs nine read/write/execute flags into permission bits.
    /// </summary>
    public static short PackPermissions(
        bool ownerRead, bool ownerWrite, bool ownerExecute,
        bool groupRead, bool groupWrite, bool groupExecute,
        bool othersRead, bool othersWrite, bool othersExecute)
    {
        var permissions = 0;
        if (ownerRead) permissions |= 0b100_000_000;
        if (ownerWrite) permissions |= 0b010_000_000;
        if (ownerExecute) permissions |= 0b001_000_000;
        if (groupRead) permissions |= 0b000_100_000;
        if (groupWrite) permissions |= 0b000_010_000;
        if (groupExecute) permissions |= 0b000_001_000;
        if (othersRead) permissions |= 0b000_000_100;
        if (othersWrite) permissions |= 0b000_000_010;
        if (othersExecute) permissions |= 0b000_000_001;

        return (short)permissions;
    }
}
