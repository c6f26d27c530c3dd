namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// How the queue decides what happens when the destination already has the file.
/// </summary>
public enum CollisionPolicy {
    /// <summary>Saves both, the new one under another name.</summary>
    Rename,

    /// <summary>Replaces what is there.</summary>
    Overwrite,

    /// <summary>Leaves what is there and the new one out.</summary>
    Skip
}

/// <summary>What the person decided when the queue asks how to answer a collision.</summary>
public enum CollisionChoice {
    Rename,
    Overwrite,
    Skip,

    /// <summary>Stops the whole transfer, not just this item.</summary>
    Cancel
}
