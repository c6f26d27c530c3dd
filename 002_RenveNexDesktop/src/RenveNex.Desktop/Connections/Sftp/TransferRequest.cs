namespace RenveNex.Desktop.Connections.Sftp;

using RenveNex.Desktop.Connections;

/// <summary>Which way a file is copied between the local machine and the remote one.</summary>
public enum TransferDirection {
    Download,
    Upload
}

/// <summary>What stage a transfer is at.</summary>
public enum TransferState { Pending, Running, Completed, Failed, Cancelled }
