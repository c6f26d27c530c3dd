namespace RenveNex.Desktop.Services;

/// <summary>
/// The options of Tema in Ajustes: the light look, the dark look, or following
/// what Windows is set to.
/// </summary>
public enum AppTheme {
    /// <summary>Follows Windows, light or dark.</summary>
    System,
    Light,
    Dark
}
