namespace RenveNex.Desktop.Connections;

/// <summary>What a host key answered compared with what was already stored.</summary>
public enum KnownHostDecision {
    /// <summary>The key is the one stored for that host.</summary>
    Known,

    /// <summary>A new host.</summary>
    Unknown,

    /// <summary>The stored key has a different fingerprint.</summary>
    Changed,
}
