namespace RenveNex.Desktop.Views;

/// <summary>Where connections are imported from.</summary>
public enum ImportSource {
    Terminals,
    PrilaFen
}
