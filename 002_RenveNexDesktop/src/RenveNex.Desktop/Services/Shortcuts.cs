using Avalonia.Input;

namespace RenveNex.Desktop.Services;

/// <summary>
/// Atalho com modificador de “comando”: <b>⌘</b> no macOS, <b>Ctrl</b> em Windows/Linux. O rótulo na interface segue a mesma convenção.
/// </summary>
public static class Shortcuts
{
    /// <summary>O modificador principal desta plataforma.</summary>
    public static KeyModifiers Command
        => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>Forma para guardar em tabelas (dicionários de atalhos, p.ex.): ⌘1 / Ctrl+1, sem o espaço.</summary>
    public static string Label(string key, bool shift = false, bool alt = false)
        => OperatingSystem.IsMacOS()
            ? (alt ? "⌥" : "") + (shift ? "⇧" : "") + "⌘" + key
            : "Ctrl+" + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + key;

    /// <summary>Cabeçalhos da grelha e a tabela ⌘1..9: “Ctrl 1” em Windows/Linux, “⌘T” no macOS.</summary>
    public static string Cap(string key)
        => OperatingSystem.IsMacOS() ? "⌘" + key : "Ctrl " + key;

    /// <summary>Compara a tecla e o modificador de comando sem tocar no estado global — usar em OnKeyDown.</summary>
    public static bool Is(KeyEventArgs e, Key key, KeyModifiers extra = KeyModifiers.None)
        => e.Key == key && e.KeyModifiers == (Command | extra);
}
