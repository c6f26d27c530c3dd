namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Reported while walking, because a large tree takes a long time to find out is large
/// and an operation with no sign of life reads as a stall.
/// </summary>
public readonly record struct WalkProgress(int Files, string Folder);
