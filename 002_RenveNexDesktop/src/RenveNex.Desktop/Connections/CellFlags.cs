namespace RenveNex.Desktop.Connections;

/// <summary>How one cell of a terminal screen is drawn.</summary>
[Flags]
public enum CellFlags : byte {
    None = 0,
    Bold = 1,
    Underline = 2,
    Inverse = 4,
    Typed = 8,
    Dim = 16,
    Italic = 32,
}
