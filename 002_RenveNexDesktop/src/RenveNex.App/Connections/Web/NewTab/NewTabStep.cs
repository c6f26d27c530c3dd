namespace RenveNex.App.Connections.Web.NewTab;

/// <summary>What is done with a request for a new tab.</summary>
public enum NewTabStep {
    None,
    Go,
    Open,
    Refuse
}
