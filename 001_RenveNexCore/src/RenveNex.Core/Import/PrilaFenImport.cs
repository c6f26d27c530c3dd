using RenveNex.Core.Model;

namespace RenveNex.Core.Import;

/// <summary>
/// Junta a um cofre o que veio de uma exportação da CYMENEX Connect: as pastas da exportação
/// refeitas debaixo da pasta de destino, sem repetir pastas nem ligações que já lá estão.
/// </summary>
public static class PrilaFenImport
{
    /// <summary>Os nomes das pastas, da raiz para dentro, onde a ligação estava na exportação.</summary>
    public static IReadOnlyList<string> PathOf(ExportedVault export, Guid? groupId)
    {
        var path = new List<string>();
        var seen = new HashSet<Guid>();
        while (groupId is { } id && seen.Add(id)
               && export.Groups.FirstOrDefault(g => g.Id == id) is { } group)
        {
            path.Insert(0, group.Name);
            groupId = group.ParentId;
        }
        return path;
    }

    /// <summary>Se a pasta onde a ligação ia parar já tem uma com o mesmo nome, protocolo e endereço.</summary>
    public static bool IsDuplicate(VaultDocument doc, ExportedVault export, Connection connection, Guid? target)
    {
        var parent = target;
        foreach (var name in PathOf(export, connection.GroupId))
        {
            var group = doc.Groups.FirstOrDefault(g => g.ParentId == parent && g.Name == name);
            if (group is null) return false;
            parent = group.Id;
        }
        return doc.Connections.Any(c => c.GroupId == parent && Same(c, connection));
    }

    /// <returns>Quantas ligações entraram no cofre.</returns>
    public static int Apply(VaultDocument doc, ExportedVault export, IEnumerable<Connection> connections, Guid? target)
    {
        int count = 0;
        foreach (var connection in connections.ToList())
        {
            var parent = target;
            foreach (var name in PathOf(export, connection.GroupId))
            {
                var group = doc.Groups.FirstOrDefault(g => g.ParentId == parent && g.Name == name);
                if (group is null)
                {
                    group = new ConnectionGroup { Name = name, ParentId = parent };
                    doc.Groups.Add(group);
                }
                parent = group.Id;
            }
            // Um duplicado só o é numa pasta que já existia: numa criada agora não há ligações.
            if (doc.Connections.Any(c => c.GroupId == parent && Same(c, connection))) continue;

            // Outro código: a mesma exportação pode entrar duas vezes, em pastas diferentes.
            connection.Id = Guid.NewGuid();
            connection.GroupId = parent;
            doc.Connections.Add(connection);
            count++;
        }
        return count;
    }

    /// <returns>Quantos snippets da exportação o cofre ainda não tinha e ganhou.</returns>
    public static int ApplySnippets(VaultDocument doc, ExportedVault export)
    {
        int count = 0;
        foreach (var snippet in export.Snippets)
        {
            if (doc.Snippets.Any(s => s.Name == snippet.Name && s.Group == snippet.Group && s.Command == snippet.Command))
                continue;
            doc.Snippets.Add(new Snippet { Name = snippet.Name, Group = snippet.Group, Command = snippet.Command });
            count++;
        }
        return count;
    }

    private static bool Same(Connection a, Connection b) =>
        a.Protocol == b.Protocol
        && string.Equals(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)
        && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
}
