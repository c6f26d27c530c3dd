using System.Globalization;

namespace RenveNex.Core.Updates;

/// <summary>O registo das atualizações: uma linha com a hora por acontecimento.</summary>
public static class UpdateLog
{
    private static readonly object Gate = new();

    /// <summary>O ficheiro do registo; sem ele, nada se escreve.</summary>
    public static string? FilePath { get; set; }

    public static void Write(string line)
    {
        var path = FilePath;
        if (path is null) return;
        try
        {
            lock (Gate)
            {
                File.AppendAllText(path, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz",
                    CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Um registo que não se escreve não pára a atualização.
        }
    }

    public static string Describe(Exception exception) => exception.GetType().Name + ": " + exception.Message;
}
