namespace RenveNex.App.Connections.Web;

/// <summary>Where a page an extension asks to open ends up.</summary>
public enum ExtensionOpenTarget {
    Refused,
    Popup,
    QuickTab
}
