namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>The column a file list is sorted by.</summary>
public enum FileColumn {
    Name,
    Size,
    Modified
}
