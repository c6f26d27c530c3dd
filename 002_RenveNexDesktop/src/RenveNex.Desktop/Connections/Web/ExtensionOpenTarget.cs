namespace RenveNex.Desktop.Connections.Web;

/// <summary>Where a page an extension asks to open ends up.</summary>
public enum ExtensionOpenTarget {
    None,
    Refused,
    Popup,
    QuickTab
}
