using Avalonia;
using Avalonia.Styling;

namespace RenveNex.Desktop.Services;

/// <summary>
/// Aparência da aplicação: Sistema, Claro ou Escuro. Aplica-se a TODAS as janelas porque é a RequestedThemeVariant da aplicação, que herdam.
/// </summary>
public static class ThemeManager
{
    /// <summary>Avisado sempre que uma aparência é aplicada, para as janelas refazerem
    /// o que desenham por código.</summary>
    public static event Action? Changed;

    /// <summary>Tema atual.</summary>
    public static AppTheme Current { get; private set; }

    /// <summary>True se a aparência efetiva for escura.</summary>
    public static bool IsDark
        => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>Lê o nome guardado; desconhecido/vazio → System.</summary>
    public static AppTheme Parse(string? value)
        => Enum.TryParse(value, ignoreCase: true, out AppTheme theme) ? theme : AppTheme.System;

    /// <summary>Callback para persistir a escolha.</summary>
    public static Action<AppTheme>? Persist { get; set; }

    /// <summary>Aplica e troca claro ↔ escuro num clique (o controlo do cabeçalho). Escolher o tema do sistema fica nas Definições, que persistem.</summary>
    public static void Toggle()
    {
        // Decides from the effective variant, not Current, so under System it flips what is shown.
        // The result is always Light or Dark, which leaves System mode.
        var next = IsDark ? AppTheme.Light : AppTheme.Dark;
        Apply(next);
        Persist?.Invoke(next);
    }

    /// <summary>Aplica imediatamente a todas as janelas.</summary>
    public static void Apply(AppTheme theme)
    {
        Current = theme;
        if (Application.Current is { } app)
        {
            // System maps to Default, which follows the OS.
            app.RequestedThemeVariant = theme switch
            {
                AppTheme.Light => ThemeVariant.Light,
                AppTheme.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        }

        // Raised even when there is no Application, and only after the variant is set.
        Changed?.Invoke();
    }
}
