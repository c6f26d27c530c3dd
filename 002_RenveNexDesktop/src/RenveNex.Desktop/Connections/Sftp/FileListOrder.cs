namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Which column a pane is ordered by, and which way.
///
/// Directories keep their place at the top, whatever the order, which is what a file
/// manager does and what makes stepping through a listing predictable.
/// </summary>
public sealed record FileListOrder(FileColumn Column, bool Descending)
{
    /// <summary>
    /// Name, ascending. This is what the code is handed when nobody has arranged anything.
    /// </summary>
    public static FileListOrder ByName { get; } = new(FileColumn.Name, Descending: false);

    /// <summary>
    /// What a click on column header <paramref name="column"/> means: a second click on
    /// the column in force reverses. Any other column is taken descending, except the
    /// name, which is taken ascending.
    /// </summary>
    public FileListOrder Click(FileColumn column) =>
        column == Column ? this with { Descending = !Descending } : new(column, Descending: column != FileColumn.Name);

    /// <summary>
    /// Orders one pane.
    ///
    /// Directories first, then the column in force, with the name behind it always:
    /// a sort on size alone scatters two files of the same size in whatever order the
    /// listing gave them, and a second refresh then looks as though something changed.
    /// </summary>
    public IReadOnlyList<T> Apply<T>(IEnumerable<T> entries, Func<T, bool> isDirectory, Func<T, string> name, Func<T, long> size, Func<T, DateTime> modified)
    {
        var grouped = entries.OrderByDescending(isDirectory);

        var primary = Column switch
        {
            FileColumn.Size => Descending ? grouped.ThenByDescending(size) : grouped.ThenBy(size),
            FileColumn.Modified => Descending ? grouped.ThenByDescending(modified) : grouped.ThenBy(modified),
            _ => Descending ? grouped.ThenByDescending(name, StringComparer.OrdinalIgnoreCase) : grouped.ThenBy(name, StringComparer.OrdinalIgnoreCase)
        };

        return primary.ThenBy(name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
