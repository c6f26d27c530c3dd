using System.Globalization;
using RenveNex.Core.Model;

namespace RenveNex.Core.Snippets;

/// <summary>Uma divisão das utilidades por grupo, na ordem em que aparecem no cofre.</summary>
/// <param name="Name">Nome do grupo; o grupo das utilidades sem assinalar chama-se <see cref="SnippetCatalog.Ungrouped"/>.</param>
/// <param name="Snippets">As utilidades do grupo, ordenadas pelo nome.</param>
public sealed record SnippetGroup(string Name, IReadOnlyList<Snippet> Snippets);

/// <summary>Ordena as utilidades por grupo e por nome, e encontra as que batem com uma pesquisa.</summary>
public static class SnippetCatalog
{
    /// <summary>Grupo onde vão ficar as utilidades sem grupo nenhum.</summary>
    public const string Ungrouped = "Sem grupo";

    /// <summary>
    /// The search ignores case and accents, so "acao" finds "Ação".
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.GetCultureInfo("pt-PT").CompareInfo;
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>
    /// Grouping and sorting ignore case but not accents, so "Rede" and "rede" merge into one group
    /// while "Ação" and "Acao" stay apart.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.Create(
        CultureInfo.GetCultureInfo("pt-PT"), CompareOptions.IgnoreCase);

    /// <summary>
    /// Divide as utilidades apanhadas numa pesquisa por grupo, com as sem grupo num só, por fim,
    /// e cada grupo por nome.
    /// </summary>
    /// <remarks>
    /// A pesquisa percorre o nome, o grupo e o comando de cada uma; a que falte a qualquer termo
    /// fica de fora.
    /// </remarks>
    public static IReadOnlyList<SnippetGroup> Arrange(IEnumerable<Snippet> snippets, string? query = null)
    {
        // An empty or null query gives no words, and All over no words is true, so every snippet
        // is kept. Only spaces split words; tabs stay inside a word.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A merged group shows the spelling of its first snippet in input order. Ordering by
        // IsUngrouped puts false before true, so the unnamed group comes last.
        return snippets
            .Where(snippet => words.All(word => Matches(snippet, word)))
            .GroupBy(snippet => snippet.Group.Trim(), NameComparer)
            .Select(group => (IsUngrouped: group.Key.Length == 0,
                              Group: new SnippetGroup(
                                  group.Key.Length == 0 ? Ungrouped : group.First().Group.Trim(),
                                  group.OrderBy(snippet => snippet.Name, NameComparer).ToList())))
            .OrderBy(entry => entry.IsUngrouped)
            .ThenBy(entry => entry.Group.Name, NameComparer)
            .Select(entry => entry.Group)
            .ToList();
    }

    /// <summary>Os grupos já usados pelas utilidades, por ordem alfabética e sem repetidos.</summary>
    public static IReadOnlyList<string> GroupNames(IEnumerable<Snippet> snippets)
        => snippets
            .Select(snippet => snippet.Group.Trim())
            .Where(name => name.Length > 0)
            .Distinct(NameComparer)
            .OrderBy(name => name, NameComparer)
            .ToList();

    /// <summary>
    /// Uma só linha com o que o comando faz: a primeira linha que tiver conteúdo, e, se houver
    /// mais do que uma, com um «…» a seguir.
    /// </summary>
    public static string Preview(string command)
    {
        // Blank lines are skipped, so "\n ls \ncd" previews as "ls …".
        var lines = (command ?? "").Replace("\r\n", "\n").Split('\n').Select(line => line.Trim())
            .Where(line => line.Length > 0).ToList();
        return lines.Count switch
        {
            0 => "",
            1 => lines[0],
            _ => lines[0] + " …",
        };
    }

    private static bool Matches(Snippet snippet, string word)
        => Compare.IndexOf(snippet.Name, word, Loose) >= 0
            || Compare.IndexOf(snippet.Group, word, Loose) >= 0
            || Compare.IndexOf(snippet.Command, word, Loose) >= 0;
}
