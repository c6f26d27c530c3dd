namespace RenveNex.Core.Snippets;

/// <summary>Prepara utilidades para serem metidas numa ligação—as que correm e as que ficam à espera de Enter.</summary>
public static class SnippetInput
{
    /// <summary>O comando, em linhas separadas por carriage return e com um no fim.</summary>
    /// <returns>Vazio quando o comando não tem nada para dizer; caso contrário, termina no Enter.</returns>
    /// <remarks>
    /// O que o utilizador guardou não chega: os fins de linha viram um comando cada um, e o Enter
    /// final é o que o executa.
    /// </remarks>
    public static string ForRun(string command)
    {
        string lines = Lines(command);
        return lines.Length == 0 ? "" : lines + "\r";
    }

    /// <summary>
    /// O comando como vai ser colado—sem Enter nenhum a obrigar o terminal remoto a executá-lo.
    /// </summary>
    public static string ForPaste(string command) => Lines(command);

    /// <summary>O mesmo comando, com todos os fins de linha no que um terminal recebe.</summary>
    private static string Lines(string command)
        => (command ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
            .TrimEnd('\n').Replace('\n', '\r');
}
