namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// One file queued to move, with enough to recreate it under a destination.
///
/// <see cref="RelativePath"/> keeps the forward slashes the server used rather than what
/// <see cref="System.IO.Path.Combine(string,string)"/> would produce on the way in, because
/// this value is joined back onto a remote path and never passed to a local file API.
/// </summary>
public sealed record RemoteFileRef(RemoteEntry Entry, string RelativePath);
