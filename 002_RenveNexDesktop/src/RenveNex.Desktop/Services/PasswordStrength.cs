namespace RenveNex.Desktop.Services;

/// <summary>Resultado da avaliação: número de barras (0..4) e rótulo pt-PT.</summary>
public sealed record PasswordStrength(int Score, string Label);

/// <summary>
/// Força de uma palavra-passe: 0..4 e rótulo em PT-PT. Função pura.
/// </summary>
public static class PasswordStrengthMeter
{
    /// <summary>Devolve 0..4 e o rótulo: comprimento mínimo mais mistura de classes de carateres.</summary>
    public static PasswordStrength Evaluate(string password)
    {
        // Null or empty gives score 0 with an empty label, the only way to get 0 bars.
        if (string.IsNullOrEmpty(password))
        {
            return new PasswordStrength(0, "");
        }

        int classes = 0;
        if (password.Any(char.IsUpper))
        {
            classes++;
        }

        if (password.Any(char.IsLower))
        {
            classes++;
        }

        if (password.Any(char.IsDigit))
        {
            classes++;
        }

        if (password.Any(c => !char.IsLetterOrDigit(c)))
        {
            classes++;
        }

        // Any non-empty password starts at 1, and the checks below only raise it. For example, 16
        // characters with upper, lower and digit give 3, and 20 such characters give 4.
        int score = 1;
        if (password.Length >= 12 && classes >= 2)
        {
            score = 2;
        }

        if (password.Length >= 16 && classes >= 3)
        {
            score = 3;
        }

        if (password.Length >= 20 && classes >= 3)
        {
            score = 4;
        }

        string label = score switch
        {
            1 => "Fraca",
            2 => "Razoável",
            3 => "Boa",
            _ => "Forte",
        };

        return new PasswordStrength(score, label);
    }
}
