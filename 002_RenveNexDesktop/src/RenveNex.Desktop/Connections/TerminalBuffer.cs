namespace RenveNex.Desktop.Connections;

public record struct TerminalStyle(int Foreground, int Background, CellFlags Flags)
{
    /// <summary>Sentinel for the terminal's own default foreground/background.</summary>
    public const int DefaultColour = -1;

    public static readonly TerminalStyle Default = new(DefaultColour, DefaultColour, CellFlags.None);

    /// <summary>Flag carried above the 24 colour bits so a 24-bit colour is not mistaken for a palette index.</summary>
    public const int RgbFlag = 0x01000000;

    public static int Rgb(int red, int green, int blue) => RgbFlag | ((red & 255) << 16) | ((green & 255) << 8) | (blue & 255);

    public bool Has(CellFlags flag) => (Flags & flag) != 0;

    public TerminalStyle With(CellFlags flag, bool on) =>
        this with { Flags = on ? Flags | flag : Flags & ~flag };
}

/// <summary>One character cell of the screen, as the emulator stores it.</summary>
public readonly record struct TerminalCell(char Character, TerminalStyle Style)
{
    public static readonly TerminalCell Blank = new(' ', TerminalStyle.Default);
}

/// <summary>A maximal run of consecutive visible cells that share one style.</summary>
public readonly record struct TerminalRun(string Text, TerminalStyle Style);
