using System.Globalization;

namespace RenveNex.Core.Model;

/// <summary>As vistas da barra lateral sobre o cofre: a árvore de pastas, a pesquisa, as recentes e as favoritas.</summary>
public static class ConnectionTree
{
    private static readonly CompareInfo Compare = CultureInfo.GetCultureInfo("pt-PT").CompareInfo;
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>As pastas de topo, cada uma com as suas pastas e ligações, tudo por nome.</summary>
    public static IReadOnlyList<TreeNode> Build(VaultDocument document)
    {
        var ids = document.Groups.Select(g => g.Id).ToHashSet();
        // Uma pasta cujo pai já não existe fica no topo, em vez de se perder.
        return Children(document, g => g.ParentId is not Guid parent || !ids.Contains(parent), []);
    }

    private static List<TreeNode> Children(VaultDocument document, Func<ConnectionGroup, bool> which, HashSet<Guid> path)
        => document.Groups
            .Where(which)
            .Where(g => !path.Contains(g.Id))
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new TreeNode(g,
                Children(document, c => c.ParentId == g.Id, [.. path, g.Id]),
                ByName(document.Connections.Where(c => c.GroupId == g.Id))))
            .ToList();

    /// <summary>As ligações em que o nome, o endereço, o utilizador ou uma etiqueta têm todas as palavras da pesquisa.</summary>
    public static IReadOnlyList<Connection> Search(VaultDocument document, string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ByName(document.Connections.Where(c => words.All(word =>
            new[] { c.Name, c.Host, c.Username }.Concat(c.Tags).Any(field => Compare.IndexOf(field ?? "", word, Loose) >= 0))));
    }

    /// <summary>As <paramref name="count"/> ligações abertas mais recentemente, a última primeiro.</summary>
    public static IReadOnlyList<Connection> Recent(VaultDocument document, int count)
        => document.Connections.Where(c => c.LastConnectedUtc is not null)
            .OrderByDescending(c => c.LastConnectedUtc)
            .Take(count)
            .ToList();

    public static IReadOnlyList<Connection> Favourites(VaultDocument document)
        => ByName(document.Connections.Where(c => c.Favourite));

    /// <summary>Esquece quando cada ligação foi aberta; diz se havia alguma a esquecer.</summary>
    public static bool ClearRecent(VaultDocument document)
    {
        var any = false;
        foreach (var connection in document.Connections.Where(c => c.LastConnectedUtc is not null))
        {
            connection.LastConnectedUtc = null;
            any = true;
        }
        return any;
    }

    private static List<Connection> ByName(IEnumerable<Connection> connections)
        => connections.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
}
