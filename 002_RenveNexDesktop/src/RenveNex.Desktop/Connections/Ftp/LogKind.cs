namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>What kind of line a connection log holds.</summary>
public enum LogKind {
    Status,
    Command,
    Response,
    Warning,
    Error
}
